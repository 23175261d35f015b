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
/// belongs to the sample (ppm range, exclusions, references, temperature, mass model).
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
        solver.MinimumPpm = new DosyOptions().MinimumPpm; solver.MaximumPpm = new DosyOptions().MaximumPpm; solver.Exclusions = [];
        return new AlgorithmPreset
        {
            Name = string.IsNullOrWhiteSpace(name) ? "preset" : name.Trim(), Solver = solver, Projection = PrimeJson.Clone(options.Projection),
            Field = PrimeJson.Clone(options.Field), ModelField = options.ModelField, UseDiffusionInversionLibrary = options.UseDiffusionInversionLibrary
        };
    }

    /// <summary>A copy of <paramref name="options"/> with this preset's algorithm settings, keeping
    /// the sample's ppm range and exclusions; the result is validated.</summary>
    public PrimeMapOptions Apply(PrimeMapOptions options)
    {
        if (Schema != "pelbetor.prime.algorithm-preset.v1") throw new InvalidDataException($"Ajuste de algoritmo no compatible: {Schema}.");
        var result = PrimeJson.Clone(options);
        var solver = PrimeJson.Clone(Solver);
        solver.MinimumPpm = options.Solver.MinimumPpm; solver.MaximumPpm = options.Solver.MaximumPpm; solver.Exclusions = options.Solver.Exclusions.ToArray();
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
    /// The ramps of a Bruker folder: runs of consecutive diffusion experiments with processed
    /// spectra that share pulse program, Δ and temperature (±0.05 K). A run needs at least four
    /// distinct gradient levels to count as a complete ramp.
    /// </summary>
    public static PrimeBatchItem[] Discover(string? root, int processNumber)
    {
        if (string.IsNullOrWhiteSpace(root)) return [];
        var experiments = new BrukerSpectrumService().Discover(root, processNumber).Where(e => e.RegisteredDiffusion && e.HasProcessedSpectrum).OrderBy(e => e.Number).ToArray();
        var items = new List<PrimeBatchItem>(); var run = new List<NumericExperimentInfo>();
        void Close()
        {
            if (run.Select(e => e.GradientPercent).Where(g => g is not null).Distinct().Count() >= 4)
            {
                var first = run[0];
                items.Add(new PrimeBatchItem(string.IsNullOrWhiteSpace(first.Title) ? Path.GetFileName(Path.GetFullPath(root!).TrimEnd(Path.DirectorySeparatorChar)) : first.Title.Split('\n')[0].Trim(),
                    root!, PrimeBatchDocuments.FormatExperiments(run.Select(e => e.Number)), processNumber, 1, first.BigDeltaSeconds * 1000,
                    run.Average(e => e.TemperatureK ?? double.NaN), first.PulseProgram));
            }
            run.Clear();
        }
        foreach (var e in experiments)
        {
            if (run.Count > 0)
            {
                var last = run[^1];
                bool same = e.Number == last.Number + 1 && e.PulseProgram == last.PulseProgram && Math.Abs(e.BigDeltaSeconds - last.BigDeltaSeconds) < 1e-9
                    && e.TemperatureK is double t && last.TemperatureK is double u && Math.Abs(t - u) <= 0.05;
                if (!same) Close();
            }
            run.Add(e);
        }
        Close();
        return items.ToArray();
    }
}
