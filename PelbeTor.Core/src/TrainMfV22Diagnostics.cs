/*
 * Holds a fixed set of diagnostic values and defines how System.Text.Json writes and reads them.
 * Each value sits in a private readonly field, exposed by a public init property under an explicit
 * snake_case key. The parameterless constructor seeds defaults, so any value left out by an object
 * initializer, a with expression or a JSON document keeps its default. The private copy
 * constructor backs with expressions by copying every field. A few get-only properties derive
 * their value from Success or return constants, so they are always written but never read back.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core
{
    /// <summary>
    /// Record equality compares every field in turn, and arrays compare by reference. Two instances
    /// whose arrays hold equal elements in distinct array objects are therefore unequal, while a
    /// with copy that keeps its arrays stays equal on those fields.
    /// </summary>
    public sealed record TrainMfV22Diagnostics
    {
        /// <summary>
        /// All fields are readonly and are assigned only in the two constructors and the init
        /// accessors, so an instance cannot be reassigned after initialization. The array fields
        /// hold references, though, so whoever holds one of those arrays can still change its
        /// elements.
        /// </summary>
        private readonly string _protocol;
        private readonly string _implementation;
        private readonly string _upstreamCommit;
        private readonly string _upstreamSoftwareVersion;
        private readonly string _status;
        private readonly bool _success;
        private readonly bool _numericalConverged;
        /// <summary>
        /// Nullable so that "unknown" (null) stays distinct from false; the property's ignore
        /// condition makes sure a null is written to JSON rather than dropped.
        /// </summary>
        private readonly bool? _modelCompatible;
        private readonly int _selectedRank;
        private readonly int _activeRank;
        private readonly bool _rankSelectionApplicable;
        private readonly bool _rankSelectionResolved;
        private readonly string _selectionMode;
        private readonly int _searchLimit;
        private readonly bool _searchLimitReached;
        private readonly TrainMfV22RankTrial[] _rankTrials;
        private readonly bool[] _candidateNumericalConverged;
        private readonly bool[] _candidateSignalSupported;
        private readonly double _candidateFitScale;
        private readonly double _candidateResidualTarget;
        private readonly int[] _validationRows;
        private readonly int[] _trainingRows;
        /// <summary>
        /// Jagged array: the outer array and each inner array are separate objects, and inner
        /// arrays may differ in length. The default is an empty outer array, so there are no inner
        /// rows until one is set.
        /// </summary>
        private readonly double?[][] _validationLossByGradient;
        private readonly double?[] _validationMeanLoss;
        private readonly double _validationScoringScale;
        private readonly double?[] _validationSignalZ;
        private readonly double? _validationSignalThreshold;
        private readonly double _signalScale;
        private readonly double _nnlsResidual;
        private readonly double _residualTarget;
        private readonly double _roundoffTolerance;
        private readonly double _residual;
        private readonly double _relativeResidual;
        private readonly double[] _residualHistory;
        private readonly int _iterations;
        private readonly string _exitReason;
        private readonly int _seedFailures;
        private readonly int _subproblemFailures;
        private readonly TrainMfV22InnerDiagnostics[] _subproblemFailureDetails;
        private readonly int[] _seedColumns;
        private readonly int[] _inactiveFactors;
        private readonly int _inputNegativeCount;
        private readonly double?[] _meanDiffusionSi;
        private readonly double?[] _modalDiffusionSi;
        private readonly bool[] _boundaryHit;
        private readonly double?[] _boundaryMass;
        private readonly bool[] _componentBoundaryHit;
        private readonly double?[] _componentBoundaryMass;
        /// <summary>
        /// Both chi-square values default to null, and their properties are always serialized, so a
        /// report without them still carries explicit null keys.
        /// </summary>
        private readonly double? _noiseChiSquare;
        private readonly double? _noiseChiSquareUpper;
        /// <summary>
        /// Options is the only nested object that the default constructor creates itself. Each new
        /// instance gets its own TrainMfV22Options, while with copies keep the same reference.
        /// </summary>
        private readonly TrainMfV22Options _options;
        private readonly double _elapsedSeconds;
        /// <summary>
        /// Sets defaults for the fields a report must not leave null. Each array field gets an
        /// empty array, and each string field gets a fixed text. Fields not named here keep their
        /// language defaults: 0, false or null. For example, new TrainMfV22Diagnostics() yields
        /// Success false, so RequiresReview is true, Status "train_mf_requires_review", Iterations
        /// 0, ExitReason "maximum_iterations" and SelectionMode "fixed rank".
        /// </summary>
        public TrainMfV22Diagnostics()
        {
            // These identity strings are only defaults. An initializer, a with expression or a
            // JSON document containing the matching keys replaces them.
            _protocol = "signed-v2.2";
            _implementation = "native-csharp-trainmf-v22-1.0.0";
            _upstreamCommit = "2f85657b50b752ca6ab3c122026b11288651fe8d";
            _upstreamSoftwareVersion = "0.2.1";
            _status = "train_mf_requires_review";
            _selectionMode = "fixed rank";
            // Array.Empty returns one shared zero-length instance per element type, so these
            // defaults allocate nothing and, having no elements, cannot be altered through the
            // shared reference.
            _rankTrials = System.Array.Empty<TrainMfV22RankTrial>();
            _candidateNumericalConverged = System.Array.Empty<bool>();
            _candidateSignalSupported = System.Array.Empty<bool>();
            _validationRows = System.Array.Empty<int>();
            _trainingRows = System.Array.Empty<int>();
            _validationLossByGradient = System.Array.Empty<double?[]>();
            _validationMeanLoss = System.Array.Empty<double?>();
            _validationSignalZ = System.Array.Empty<double?>();
            _residualHistory = System.Array.Empty<double>();
            _exitReason = "maximum_iterations";
            _subproblemFailureDetails = System.Array.Empty<TrainMfV22InnerDiagnostics>();
            _seedColumns = System.Array.Empty<int>();
            _inactiveFactors = System.Array.Empty<int>();
            _meanDiffusionSi = System.Array.Empty<double?>();
            _modalDiffusionSi = System.Array.Empty<double?>();
            _boundaryHit = System.Array.Empty<bool>();
            _boundaryMass = System.Array.Empty<double?>();
            _componentBoundaryHit = System.Array.Empty<bool>();
            _componentBoundaryMass = System.Array.Empty<double?>();
            _options = new TrainMfV22Options();
        }

        /// <summary>
        /// Because the record declares its own copy constructor, the compiler uses it for with
        /// expressions. Copying every field means a with expression changes only the properties its
        /// initializer names. A field added to the record must also be copied here, or with copies
        /// will silently reset it to 0, false or null.
        /// </summary>
        private TrainMfV22Diagnostics(TrainMfV22Diagnostics original)
        {
            _protocol = original._protocol;
            _implementation = original._implementation;
            _upstreamCommit = original._upstreamCommit;
            _upstreamSoftwareVersion = original._upstreamSoftwareVersion;
            _status = original._status;
            _success = original._success;
            _numericalConverged = original._numericalConverged;
            _modelCompatible = original._modelCompatible;
            _selectedRank = original._selectedRank;
            _activeRank = original._activeRank;
            _rankSelectionApplicable = original._rankSelectionApplicable;
            _rankSelectionResolved = original._rankSelectionResolved;
            _selectionMode = original._selectionMode;
            _searchLimit = original._searchLimit;
            _searchLimitReached = original._searchLimitReached;
            // Array fields are copied by reference, not cloned. Writing an element of RankTrials
            // or any other array on a with copy also changes the original instance.
            _rankTrials = original._rankTrials;
            _candidateNumericalConverged = original._candidateNumericalConverged;
            _candidateSignalSupported = original._candidateSignalSupported;
            _candidateFitScale = original._candidateFitScale;
            _candidateResidualTarget = original._candidateResidualTarget;
            _validationRows = original._validationRows;
            _trainingRows = original._trainingRows;
            _validationLossByGradient = original._validationLossByGradient;
            _validationMeanLoss = original._validationMeanLoss;
            _validationScoringScale = original._validationScoringScale;
            _validationSignalZ = original._validationSignalZ;
            _validationSignalThreshold = original._validationSignalThreshold;
            _signalScale = original._signalScale;
            _nnlsResidual = original._nnlsResidual;
            _residualTarget = original._residualTarget;
            _roundoffTolerance = original._roundoffTolerance;
            _residual = original._residual;
            _relativeResidual = original._relativeResidual;
            _residualHistory = original._residualHistory;
            _iterations = original._iterations;
            _exitReason = original._exitReason;
            _seedFailures = original._seedFailures;
            _subproblemFailures = original._subproblemFailures;
            _subproblemFailureDetails = original._subproblemFailureDetails;
            _seedColumns = original._seedColumns;
            _inactiveFactors = original._inactiveFactors;
            _inputNegativeCount = original._inputNegativeCount;
            _meanDiffusionSi = original._meanDiffusionSi;
            _modalDiffusionSi = original._modalDiffusionSi;
            _boundaryHit = original._boundaryHit;
            _boundaryMass = original._boundaryMass;
            _componentBoundaryHit = original._componentBoundaryHit;
            _componentBoundaryMass = original._componentBoundaryMass;
            _noiseChiSquare = original._noiseChiSquare;
            _noiseChiSquareUpper = original._noiseChiSquareUpper;
            // Options is copied as the same reference, so mutable state inside it, if any, is
            // shared between the original and the copy.
            _options = original._options;
            _elapsedSeconds = original._elapsedSeconds;
        }

        /// <summary>
        /// Every property follows one pattern: the getter returns the backing field, and the init
        /// accessor writes it during an initializer, a with expression or deserialization. The JSON
        /// key comes from the attribute, not the property name, so renaming a property keeps the
        /// wire format while editing the attribute changes it.
        /// </summary>
        [JsonPropertyName("protocol")] public string Protocol { get => _protocol; init => _protocol = value; }
        [JsonPropertyName("implementation")] public string Implementation { get => _implementation; init => _implementation = value; }
        [JsonPropertyName("upstream_commit")] public string UpstreamCommit { get => _upstreamCommit; init => _upstreamCommit = value; }
        [JsonPropertyName("upstream_software_version")] public string UpstreamSoftwareVersion { get => _upstreamSoftwareVersion; init => _upstreamSoftwareVersion = value; }
        [JsonPropertyName("status")] public string Status { get => _status; init => _status = value; }
        [JsonPropertyName("success")] public bool Success { get => _success; init => _success = value; }
        /// <summary>
        /// Derived rather than stored, so it can never disagree with Success. It is written to
        /// JSON, but on read it has no setter and is skipped. A document with success true and
        /// requires_review true yields RequiresReview false.
        /// </summary>
        [JsonPropertyName("requires_review")] public bool RequiresReview => !Success;
        [JsonPropertyName("numerical_converged")] public bool NumericalConverged { get => _numericalConverged; init => _numericalConverged = value; }
        /// <summary>
        /// Condition Never overrides any serializer-wide setting that drops null values, so
        /// "model_compatible": null is written whenever the value is unknown.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        [JsonPropertyName("model_compatible")] public bool? ModelCompatible { get => _modelCompatible; init => _modelCompatible = value; }
        [JsonPropertyName("selected_rank")] public int SelectedRank { get => _selectedRank; init => _selectedRank = value; }
        [JsonPropertyName("active_rank")] public int ActiveRank { get => _activeRank; init => _activeRank = value; }
        [JsonPropertyName("rank_selection_applicable")] public bool RankSelectionApplicable { get => _rankSelectionApplicable; init => _rankSelectionApplicable = value; }
        [JsonPropertyName("rank_selection_resolved")] public bool RankSelectionResolved { get => _rankSelectionResolved; init => _rankSelectionResolved = value; }
        [JsonPropertyName("selection_mode")] public string SelectionMode { get => _selectionMode; init => _selectionMode = value; }
        [JsonPropertyName("search_limit")] public int SearchLimit { get => _searchLimit; init => _searchLimit = value; }
        [JsonPropertyName("search_limit_reached")] public bool SearchLimitReached { get => _searchLimitReached; init => _searchLimitReached = value; }
        [JsonPropertyName("rank_trials")] public TrainMfV22RankTrial[] RankTrials { get => _rankTrials; init => _rankTrials = value; }
        [JsonPropertyName("candidate_numerical_converged")] public bool[] CandidateNumericalConverged { get => _candidateNumericalConverged; init => _candidateNumericalConverged = value; }
        [JsonPropertyName("candidate_signal_supported")] public bool[] CandidateSignalSupported { get => _candidateSignalSupported; init => _candidateSignalSupported = value; }
        [JsonPropertyName("candidate_fit_scale")] public double CandidateFitScale { get => _candidateFitScale; init => _candidateFitScale = value; }
        [JsonPropertyName("candidate_residual_target")] public double CandidateResidualTarget { get => _candidateResidualTarget; init => _candidateResidualTarget = value; }
        [JsonPropertyName("validation_rows")] public int[] ValidationRows { get => _validationRows; init => _validationRows = value; }
        [JsonPropertyName("training_rows")] public int[] TrainingRows { get => _trainingRows; init => _trainingRows = value; }
        /// <summary>
        /// Serialized as nested JSON arrays whose elements may be null, and deserialized back into
        /// the same jagged shape, whatever row lengths the document holds.
        /// </summary>
        [JsonPropertyName("validation_loss_by_gradient")] public double?[][] ValidationLossByGradient { get => _validationLossByGradient; init => _validationLossByGradient = value; }
        [JsonPropertyName("validation_mean_loss")] public double?[] ValidationMeanLoss { get => _validationMeanLoss; init => _validationMeanLoss = value; }
        [JsonPropertyName("validation_scoring_scale")] public double ValidationScoringScale { get => _validationScoringScale; init => _validationScoringScale = value; }
        [JsonPropertyName("validation_signal_z")] public double?[] ValidationSignalZ { get => _validationSignalZ; init => _validationSignalZ = value; }
        /// <summary>
        /// Unlike ModelCompatible and the chi-square values, this nullable property carries no
        /// Never condition. Whether a null threshold appears in the output therefore depends on the
        /// serializer options in use.
        /// </summary>
        [JsonPropertyName("validation_signal_threshold")] public double? ValidationSignalThreshold { get => _validationSignalThreshold; init => _validationSignalThreshold = value; }
        [JsonPropertyName("signal_scale")] public double SignalScale { get => _signalScale; init => _signalScale = value; }
        [JsonPropertyName("nnls_residual")] public double NnlsResidual { get => _nnlsResidual; init => _nnlsResidual = value; }
        [JsonPropertyName("residual_target")] public double ResidualTarget { get => _residualTarget; init => _residualTarget = value; }
        [JsonPropertyName("roundoff_tolerance")] public double RoundoffTolerance { get => _roundoffTolerance; init => _roundoffTolerance = value; }
        [JsonPropertyName("residual")] public double Residual { get => _residual; init => _residual = value; }
        [JsonPropertyName("relative_residual")] public double RelativeResidual { get => _relativeResidual; init => _relativeResidual = value; }
        /// <summary>
        /// Written as a plain JSON number array in stored order. The default is empty, as for the
        /// other array properties.
        /// </summary>
        [JsonPropertyName("residual_history")] public double[] ResidualHistory { get => _residualHistory; init => _residualHistory = value; }
        [JsonPropertyName("iterations")] public int Iterations { get => _iterations; init => _iterations = value; }
        [JsonPropertyName("exit_reason")] public string ExitReason { get => _exitReason; init => _exitReason = value; }
        [JsonPropertyName("seed_failures")] public int SeedFailures { get => _seedFailures; init => _seedFailures = value; }
        [JsonPropertyName("subproblem_failures")] public int SubproblemFailures { get => _subproblemFailures; init => _subproblemFailures = value; }
        /// <summary>
        /// Each element is serialized according to TrainMfV22InnerDiagnostics' own members and
        /// attributes. The array defaults to empty, independent of the SubproblemFailures count,
        /// which nothing here keeps in step with it.
        /// </summary>
        [JsonPropertyName("subproblem_failure_details")] public TrainMfV22InnerDiagnostics[] SubproblemFailureDetails { get => _subproblemFailureDetails; init => _subproblemFailureDetails = value; }
        [JsonPropertyName("seed_columns")] public int[] SeedColumns { get => _seedColumns; init => _seedColumns = value; }
        [JsonPropertyName("inactive_factors")] public int[] InactiveFactors { get => _inactiveFactors; init => _inactiveFactors = value; }
        [JsonPropertyName("input_negative_count")] public int InputNegativeCount { get => _inputNegativeCount; init => _inputNegativeCount = value; }
        /// <summary>
        /// The JSON keys d_mean and d_mode differ from the property names, and readers of the
        /// output must use these keys.
        /// </summary>
        [JsonPropertyName("d_mean")] public double?[] MeanDiffusionSi { get => _meanDiffusionSi; init => _meanDiffusionSi = value; }
        [JsonPropertyName("d_mode")] public double?[] ModalDiffusionSi { get => _modalDiffusionSi; init => _modalDiffusionSi = value; }
        [JsonPropertyName("boundary_hit")] public bool[] BoundaryHit { get => _boundaryHit; init => _boundaryHit = value; }
        [JsonPropertyName("boundary_mass")] public double?[] BoundaryMass { get => _boundaryMass; init => _boundaryMass = value; }
        [JsonPropertyName("component_boundary_hit")] public bool[] ComponentBoundaryHit { get => _componentBoundaryHit; init => _componentBoundaryHit = value; }
        [JsonPropertyName("component_boundary_mass")] public double?[] ComponentBoundaryMass { get => _componentBoundaryMass; init => _componentBoundaryMass = value; }
        /// <summary>
        /// As with model_compatible, the Never condition keeps a null value in the output instead
        /// of dropping the key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        [JsonPropertyName("noise_chi_square")] public double? NoiseChiSquare { get => _noiseChiSquare; init => _noiseChiSquare = value; }
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        [JsonPropertyName("noise_chi_square_upper")] public double? NoiseChiSquareUpper { get => _noiseChiSquareUpper; init => _noiseChiSquareUpper = value; }
        [JsonPropertyName("options")] public TrainMfV22Options Options { get => _options; init => _options = value; }
        /// <summary>
        /// Serialized under time_total rather than a name matching the property, so the property's
        /// name is not the JSON contract.
        /// </summary>
        [JsonPropertyName("time_total")] public double ElapsedSeconds { get => _elapsedSeconds; init => _elapsedSeconds = value; }
        /// <summary>
        /// Always false: a constant with no backing field, which no initializer, with expression or
        /// JSON input can change.
        /// </summary>
        [JsonPropertyName("chemical_species_identified")] public bool ChemicalSpeciesIdentified => false;
        /// <summary>
        /// Always null, typed object?. The Never condition makes the output carry an explicit
        /// "kkt": null key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        [JsonPropertyName("kkt")] public object? Kkt => null;
        /// <summary>
        /// This property and the four below return fixed texts rather than fields. Every serialized
        /// report therefore carries the same criterion, preprocessing, representation, noise
        /// assumption and scope text, and values for these keys in a JSON document are ignored on
        /// read.
        /// </summary>
        [JsonPropertyName("criterion")] public string Criterion => "Numerical NNLS residual proxy; independent iid sigma required for the separate model check.";
        [JsonPropertyName("preprocessing")] public string Preprocessing => "Signed observations; restored RMS scale per training split; no minimum subtraction, clipping, column normalization or penalties.";
        [JsonPropertyName("representation")] public string Representation => "signal mass per diffusion node";
        [JsonPropertyName("noise_assumption")] public string NoiseAssumption => "Independent zero-mean Gaussian errors with a known common sigma in every observed cell.";
        [JsonPropertyName("diagnostic_scope")] public string DiagnosticScope => "Predictive shared rank and numerical checks; neither chemical species count nor physical validation.";
    }
}
