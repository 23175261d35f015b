namespace PelbeTor.Core;

/// <summary>Hashes of report inputs: the SHA-256 of the scientific content as Prime saves it.</summary>
public static class PrimeZentetixReportFigures
{
    public static string ScientificHash(object? value) => PrimeJson.Hash(value);
}

/// <summary>Checks a session before it is archived or reopened from an archive.</summary>
public static class PrimeArchiveValidation
{
    /// <summary>The session must be consistent with its study, and every reference archive it cites
    /// must still hash as recorded.</summary>
    public static void ValidateArchive(PrimeSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        SharedReferenceAttenuation.VerifyInputs(session.ReferenceSourceArchives);
    }
}

/// <summary>
/// A named algorithm preset: the inversion, projection and field settings of a map, without what
/// belongs to the sample (ppm range, exclusions, support review, references, temperature, mass model).
/// </summary>
public sealed class AlgorithmPreset
{
    public string Schema { get; set; } = "pelbetor.prime.algorithm-preset.v1";
    public string Name { get; set; } = "";
    public DosyOptions Solver { get; set; } = new();
    public DosyProjectionOptions Projection { get; set; } = new();
    public DosyFieldOptions Field { get; set; } = new();
    public bool ModelField { get; set; }
    public bool UseDiffusionInversionLibrary { get; set; }

    public static AlgorithmPreset Capture(string name, PrimeMapOptions options)
    {
        var solver = PrimeJson.Clone(options.Solver);
        solver.MinimumPpm = new DosyOptions().MinimumPpm; solver.MaximumPpm = new DosyOptions().MaximumPpm; solver.Exclusions = []; solver.SupportPolicy = null;
        return new AlgorithmPreset
        {
            Name = string.IsNullOrWhiteSpace(name) ? "preset" : name.Trim(), Solver = solver, Projection = PrimeJson.Clone(options.Projection),
            Field = PrimeJson.Clone(options.Field), ModelField = options.ModelField, UseDiffusionInversionLibrary = options.UseDiffusionInversionLibrary
        };
    }

    /// <summary>A copy of <paramref name="options"/> with this preset's algorithm settings, keeping
    /// the sample's ppm range, exclusions and support review; the result is validated.</summary>
    public PrimeMapOptions Apply(PrimeMapOptions options)
    {
        if (Schema != "pelbetor.prime.algorithm-preset.v1") throw new InvalidDataException($"Ajuste de algoritmo no compatible: {Schema}.");
        var result = PrimeJson.Clone(options);
        var solver = PrimeJson.Clone(Solver);
        solver.MinimumPpm = options.Solver.MinimumPpm; solver.MaximumPpm = options.Solver.MaximumPpm; solver.Exclusions = options.Solver.Exclusions.ToArray();
        solver.SupportPolicy = result.Solver.SupportPolicy;
        result.Solver = solver; result.Projection = PrimeJson.Clone(Projection); result.Field = PrimeJson.Clone(Field);
        result.ModelField = ModelField; result.UseDiffusionInversionLibrary = UseDiffusionInversionLibrary;
        result.Validate();
        return result;
    }
}

/// <summary>How a gradient calibration changes a study's encoding.</summary>
public enum GradientCalibrationMode { None, CurrentOnly, RescaleExisting, RectangularPgse, Solute, EncodingAndDisplay }

public sealed class GradientCalibrationRequest
{
    public GradientCalibrationMode Mode { get; set; } = GradientCalibrationMode.None;
    public bool Reviewed { get; set; }
    public string Evidence { get; set; } = "";
    /// <summary>New (measured) and previous maximum gradient, in <see cref="GradientUnit"/>; for
    /// rectangular PGSE, Gmax in T/m.</summary>
    public double Gmax { get; set; }
    public double PreviousGmax { get; set; }
    public string GradientUnit { get; set; } = "T/m";
    /// <summary>Rectangular PGSE pulse length δ and separation Δ, ms.</summary>
    public double SmallDeltaMs { get; set; }
    public double DeltaMs { get; set; }
    /// <summary>Solute window and its documented D (10⁻⁹ m²/s) at <see cref="ReferenceTemperatureK"/>.</summary>
    public double Ppm { get; set; }
    public double HalfWidthPpm { get; set; }
    public double ExpectedD { get; set; }
    public double ReferenceTemperatureK { get; set; }
}

/// <summary>How a saved 1D projection's amplitude is read in a report: not at all, as number or as mass response.</summary>
public enum PrimeProjectionResponseMode { None, AssumeNumber, AssumeMass }

/// <summary>Why a map calculation stopped before inverting: its screening report, the columns it
/// rejected grouped by reason, and the original attenuations for review.</summary>
public sealed class MapScreeningFailure
{
    public MapScreeningFailure(string studyFingerprint, string algorithm, double minimumPpm, double maximumPpm, int distinctB,
        DosyAttenuationReport report, double[]? bValuesSi, double[][]? observedByExperiment)
    {
        StudyFingerprint = studyFingerprint; Algorithm = algorithm; MinimumPpm = minimumPpm; MaximumPpm = maximumPpm; DistinctB = distinctB;
        Report = report; BValuesSi = bValuesSi; ObservedByExperiment = observedByExperiment;
        Reasons = report.Columns.GroupBy(c => c.Reason).OrderByDescending(g => g.Count())
            .Select(g => new MapScreeningReason(g.Key, g.Count(), DosyAttenuationScreen.Explain(g.Key), NextStep(g.Key))).ToArray();
    }

    public string StudyFingerprint { get; }
    public string Algorithm { get; }
    public double MinimumPpm { get; }
    public double MaximumPpm { get; }
    public int DistinctB { get; }
    public DosyAttenuationReport Report { get; }
    public double[]? BValuesSi { get; }
    public double[][]? ObservedByExperiment { get; }
    public MapScreeningReason[] Reasons { get; }

    static string NextStep(string code) => code switch
    {
        "noise_unavailable" => "Indique σ manual o amplíe la región sin señal usada para estimar el ruido.",
        "low_snr" => "Aumente el número de barridos o la concentración, o agrupe más puntos por columna.",
        "few_points" or "few_transitions" or "discrete_b_coverage" => "Adquiera más valores b distintos que cubran la atenuación.",
        "little_decay" or "late_start" => "Ajuste Δ, δ o el gradiente máximo para que la señal decaiga dentro de la rampa.",
        "signed_or_nonmonotone" => "Revise fase, línea base y convección antes de calcular.",
        "user_mask" => "Revise las exclusiones de la región.",
        _ => "Revise la atenuación original de las columnas rechazadas."
    };
}

public sealed record MapScreeningReason(string Code, int Columns, string Description, string NextStep);

/// <summary>Raised when map screening accepts no column; carries the failure for review.</summary>
public sealed class MapScreeningException(MapScreeningFailure diagnostic) : InvalidOperationException(
    $"0 de {diagnostic.Report.Columns.Length} columnas aceptadas entre {diagnostic.MinimumPpm:G5} y {diagnostic.MaximumPpm:G5} ppm.")
{
    public MapScreeningFailure? Diagnostic { get; } = diagnostic;
}

/// <summary>Commit points of long Prime operations: the work runs first, and its result is only
/// handed back to be committed if the operation was not cancelled meanwhile.</summary>
public static class PrimeOperation
{
    public static async Task<T> ReadyToCommitAsync<T>(Task<T> work, CancellationToken ct = default)
    {
        var result = await work.ConfigureAwait(true);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    public static async Task FinishCommitAsync(Task commit) => await commit.ConfigureAwait(true);
    /// <summary>Runs a commit that is plain UI work (no awaiting), on the caller's thread.</summary>
    public static Task FinishCommitAsync(Action commit) { commit(); return Task.CompletedTask; }
}

/// <summary>The D of a region taken from a separate control acquisition (for example one without
/// convection), shown in place of the region's own fit while active.</summary>
public sealed class PrimeControlResult
{
    public bool Active { get; set; } = true;
    public double AffectedPpm { get; set; }
    public PeakResult Result { get; set; } = new();
    public PrimeStudy ControlStudy { get; set; } = new();
    public string Notice { get; set; } = "";
}

/// <summary>One complete diffusion ramp found in a Bruker data folder.</summary>
public sealed record PrimeBatchItem(string Sample, string Root, string Experiments, int ProcessNumber, int BinPoints, double DeltaMs, double TemperatureK, string Sequence)
{
    public bool Selected { get; init; } = true;
}

public static partial class PrimeBatch
{
    /// <summary>
    /// The ramps of a Bruker folder, as the import finds them (<see cref="RampDetector"/>): runs of
    /// consecutive diffusion experiments with processed spectra and one acquisition, each with at
    /// least three distinct gradient magnitudes.
    /// </summary>
    public static PrimeBatchItem[] Discover(string? root, int processNumber)
    {
        if (string.IsNullOrWhiteSpace(root)) return [];
        return RampDetector.Split(new BrukerSpectrumService().Discover(root, processNumber)).Where(RampDetector.IsComplete).Select(run =>
        {
            var first = run[0];
            return new PrimeBatchItem(string.IsNullOrWhiteSpace(first.Title) ? Path.GetFileName(Path.GetFullPath(root!).TrimEnd(Path.DirectorySeparatorChar)) : first.Title.Split('\n')[0].Trim(),
                root!, PrimeBatchDocuments.FormatExperiments(run.Select(e => e.Number)), processNumber, 1, first.BigDeltaSeconds * 1000,
                run.Average(e => e.TemperatureK ?? double.NaN), first.PulseProgram);
        }).ToArray();
    }
}

/// <summary>A reviewed b-value encoding for the experiments of one study (the template is saved
/// unreviewed; the user fills b and evidence and confirms it).</summary>
public sealed class EncodingManifest
{
    public string StudyFingerprint { get; set; } = "";
    public int[] Experiments { get; set; } = [];
    /// <summary>b per experiment, s/m².</summary>
    public double[] B { get; set; } = [];
    public string Evidence { get; set; } = "";
    public bool Reviewed { get; set; }

    /// <summary>Gives the study the reviewed b values and their evidence, and a new fingerprint.</summary>
    public void Apply(PrimeStudy study)
    {
        if (!Reviewed || string.IsNullOrWhiteSpace(Evidence)) throw new InvalidOperationException("La codificación debe estar revisada (Reviewed=true) y documentada (Evidence).");
        if (StudyFingerprint != study.Fingerprint) throw new InvalidOperationException("La codificación se preparó para otro estudio.");
        if (!Experiments.SequenceEqual(study.Rows.Select(r => r.Experiment))) throw new InvalidOperationException("Los experimentos de la codificación no coinciden con los del estudio.");
        if (B.Length != study.Spectra.Length || B.Any(b => !double.IsFinite(b) || b < 0) || B.Distinct().Count() < 3)
            throw new InvalidOperationException("Indique un valor b finito y no negativo por espectro, con al menos tres valores distintos.");
        study.BSi = B.ToArray();
        study.EncodingEvidence = Evidence.Trim();
        study.Seal();
    }
}

/// <summary>One quality control of a session: what was checked, its state and the detail.</summary>
public sealed record PrimeQualityCheck(string Control, string State, string Detail);

/// <summary>Quality review of a Prime session: acquisition, encoding, alignment, calibration,
/// convection and results checked against the study. A review of controls, not a certification.</summary>
public static class PrimeQuality
{
    public static PrimeQualityCheck[] Inspect(PrimeSession session)
    {
        var checks = new List<PrimeQualityCheck>();
        void Add(string control, bool ok, string detail, bool warning = false) => checks.Add(new(control, ok ? "correcto" : warning ? "revisar" : "falla", detail));
        if (session.Study is not { } study) { Add("Estudio", false, "No hay adquisición abierta."); return checks.ToArray(); }
        try { study.Validate(true); Add("Integridad del estudio", true, "Contenido y huella coinciden."); }
        catch (InvalidDataException e) { Add("Integridad del estudio", false, e.Message); }
        Add("Origen", !study.Synthetic, study.Synthetic ? "Estudio sintético: no corresponde a una muestra real." : study.Root ?? "", warning: true);
        int distinct = study.BSi.Distinct().Count();
        Add("Valores b", distinct >= 6, $"{distinct} valores b distintos ({study.BSi.Length} espectros).", warning: distinct >= 3);
        Add("Codificación", study.EncodingEvidence.Length > 0, study.EncodingEvidence.Length > 0 ? study.EncodingEvidence : "Sin evidencia de la codificación b.", warning: true);
        if (study.Spectra.Length > 0)
        {
            int row = study.BSi.Length == study.Spectra.Length && study.BSi.Length > 0 ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
            double noise = Signals.Noise(study.Spectra[row]), snr = noise > 0 ? study.Spectra[row].Max() / noise : double.PositiveInfinity;
            Add("Señal/ruido", snr >= 50, $"S/R máxima {snr:G3} en el espectro menos atenuado.", warning: snr >= 10);
        }
        var alignment = session.AlignmentAudit;
        Add("Desalineamiento", study.Alignment is not null || alignment is { Proposed: 0 } && alignment.SourceFingerprint == study.Fingerprint,
            study.Alignment?.Summary ?? alignment?.Summary ?? "Sin revisar.", warning: true);
        var calibration = session.Options.Calibration;
        bool referenced = calibration.UseInternalReferences && calibration.References.Any(r => r.Enabled && r.Reviewed) || calibration.ReferenceFactorTransfer is not null || calibration.ReferenceFreeDecision is not null;
        Add("Referencia de D", referenced, referenced ? "Patrón interno revisado, factor transferido o decisión sin patrón registrada." : "D sin patrón interno ni decisión registrada.", warning: true);
        Add("Temperatura", !calibration.CorrectTemperature || calibration.ViscosityReviewed, calibration.CorrectTemperature ? calibration.ViscosityEvidence : "Sin corrección de temperatura.", warning: true);
        Add("Convección", session.Flow is not null, session.Flow is null ? "Convección no evaluada." : $"{session.Flow.Diagnoses.Length} señal(es) evaluadas.", warning: true);
        int foreign = session.Peaks.Count(p => p.StudyFingerprint != study.Fingerprint) + session.Distributions.Count(d => d.StudyFingerprint != study.Fingerprint)
            + (session.Map is { } map && map.StudyFingerprint != study.Fingerprint ? 1 : 0);
        Add("Resultados", foreign == 0, foreign == 0 ? $"{session.Peaks.Count} ajuste(s), {session.Distributions.Count} distribución(es){(session.Map is null ? "" : ", mapa")} del estudio abierto." : $"{foreign} resultado(s) de otro estudio.");
        foreach (var peak in session.Peaks.Where(p => p.R2 < 0.99))
            Add($"Ajuste {peak.CenterPpm:G6} ppm", false, $"R² {peak.R2:0.0000}: la atenuación no es monoexponencial o la ventana mezcla señales.", warning: true);
        return checks.ToArray();
    }
}

/// <summary>Hash of the original acquisition files behind a study, used to tie scientific reviews to their source.</summary>
public static class PrimeScientificReviewSource
{
    public static string? OriginalContentHash(PrimeStudy? study) =>
        study is null || study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root) ? null
            : PrimeStudy.OriginalsHash(study.Root, study.Rows.Select(r => r.Experiment), study.SourceProcessNumber);
}
