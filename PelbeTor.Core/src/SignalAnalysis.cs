/*
 * Reruns the diffusion inversion for one spectral column of a DOSY map result. It takes that
 * column's signal across the b-value rows, fits it against the forward model's kernel with
 * SignedSignalInversion.Train, and computes moments and descriptive components on the calibrated D
 * axis. The same statistics are computed for the map's own weights for that column and compared,
 * giving a discrepancy or review flag and a bilingual notice. Results are stored in a lock-guarded
 * cache, keyed by a SHA-256 hash of every input that affects the outcome. LocalSignalResult
 * carries the outcome, and its Describe method renders it as Spanish or English text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Map-side peak and mean (null when the column has no usable map weights), relative differences
/// against the local fit, and a flag that is set when either a distribution discrepancy or a review
/// condition was found.
/// </summary>
public sealed record LocalSignalComparison(double? MapPeakD, double? MapMeanD, int? MapComponents, int? MapUnresolved,
    double? RelativePeakDifference, double? RelativeMeanDifference, bool RequiresReview, string Notice)
{
    /// <summary>
    /// Relative L2 distance between the map shape and the local shape after each is normalized to
    /// unit sum; 0 means the shapes are identical.
    /// </summary>
    public double? NormalizedShapeError { get; init; }
}

public sealed class LocalSignalResult
{
    /// <summary>
    /// Starts as v1 and is always overwritten to v2 by Calculate, after the contract fields are
    /// filled.
    /// </summary>
    public string Schema { get; set; } = "pelbetor.local-signal.v1";
    public string InputHash { get; set; } = "";
    public string Protocol { get; set; } = "shared-signed-maxabs-v1";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportPreflightAudit? SupportPreflight { get; set; }
    public int Column { get; set; }
    public double Ppm { get; set; }
    public double WidthPpm { get; set; }
    public double[] BSi { get; set; } = Array.Empty<double>();
    public double[] Observed { get; set; } = Array.Empty<double>();
    public double[] Prediction { get; set; } = Array.Empty<double>();
    public double[] MeasuredD { get; set; } = Array.Empty<double>();
    public double[] CalibratedD { get; set; } = Array.Empty<double>();
    public double[] Weights { get; set; } = Array.Empty<double>();
    public DistributionMeasure? DistributionContract { get; set; }
    public DistributionMeasure? MolecularDistributionContract { get; set; }
    public ForwardObservationModel? ForwardModel { get; set; }
    public ResidualSupportReview? ForwardDiagnostics { get; set; }
    public double ReferenceFactor { get; set; }
    public double TemperatureFactor { get; set; }
    public double TermFac { get; set; }
    public int MaximumIterations { get; set; }
    public bool Converged { get; set; }
    /// <summary>
    /// Fraction of the maximum amplitude used as the cut for the distribution contract's moments;
    /// 0.01 means 1 %.
    /// </summary>
    public double MomentRelativeThreshold { get; set; } = 0.01;
    public double RelativeResidual { get; set; }
    public SignalDistributionMoments? Moments { get; set; }
    public int Components { get; set; }
    public int Unresolved { get; set; }
    public int BoundaryComponents { get; set; }
    /// <summary>
    /// Placeholder only; Calculate replaces it with the project's MaximumGaussianComponents
    /// setting.
    /// </summary>
    public int MaximumComponents { get; set; } = 3;
    public LocalSignalComparison Comparison { get; set; } = null!;
    public string Status { get; set; } = "";
    // Radius in Å: kB·T/(6π η D) using the harmonic-mean D (×10⁻⁹ m²/s).
    public double? MeanRhAngstrom(double? temperature, double? viscosity) =>
        temperature is > 0 && viscosity is > 0
            ? 1.380649e-23 * temperature!.Value /
              (6 * Math.PI * viscosity!.Value) * 1e19 / Moments!.HarmonicMean
            : null;
    public string Describe(string language = "es") =>
        (language == "es"
            ? $"SEÑAL LOCAL · TRAIn · δ {Ppm:F5} ppm · bin {WidthPpm:G4} ppm\nD pico {Moments!.Peak:G6} · D promedio {Moments.Mean:G6} ×10⁻⁹ m²/s\n{Components} componentes descriptivos; {Unresolved} no resueltos; {BoundaryComponents} de borde. No es un número de especies.\n{Status} · residuo {RelativeResidual:P2}\nMomentos: amplitudes originales de la inversión ≥ {MomentRelativeThreshold:P0} del máximo. No dependen del campo gaussiano ni del umbral visual.\nfRef={ReferenceFactor:G8}; fT={TemperatureFactor:G8}; aplicados una sola vez.\n{Comparison.Notice}"
            : $"LOCAL SIGNAL · TRAIn · δ {Ppm:F5} ppm\nD peak {Moments!.Peak:G6} · mean {Moments.Mean:G6} ×10⁻⁹ m²/s\n{Components} descriptive components; {Unresolved} unresolved; {BoundaryComponents} boundary. Not a species count.\n{Status} · residual {RelativeResidual:P2}\nOriginal inversion amplitudes ≥ {MomentRelativeThreshold:P0} of maximum; independent of display model/threshold.\nfRef={ReferenceFactor:G8}; fT={TemperatureFactor:G8}; applied once.\n{Comparison.Notice}") +
        (DistributionContract is { } d ? "\n" + d.Describe(language) : "") +
        (ForwardDiagnostics is { } f ? "\n" + f.Describe(language) : "") +
        (ForwardModel?.AcquisitionAudit is { } a ? "\n" + a.Describe(language) : "") +
        (SupportPreflight is { } p ? "\n" + p.Describe(language) : "");
}

public sealed class LocalSignalAnalysis
{
    /// <summary>
    /// Memoized results keyed by the hex SHA-256 input hash; it is emptied once it reaches 64
    /// entries, and every access goes through gate.
    /// </summary>
    readonly Dictionary<string, LocalSignalResult> cache = new();
    readonly object gate = new();

    /// <summary>
    /// Throws on an out-of-range column, or when the spectra and b-values disagree in length, there
    /// are fewer than 3 spectra, or there are fewer than 2 D points. Cancellation is checked before
    /// and after the expensive work.
    /// </summary>
    public LocalSignalResult Calculate(DosyMapResult map, int column,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        if (map.Spectra.Length != map.BValuesSi.Length || map.Spectra.Length < 3 ||
            map.MeasuredD.Length < 2)
            throw new ArgumentException("Incomplete local signal.");
        double[] observed = map.Spectra.Select(r => r[column]).ToArray();
        int dCount = map.MeasuredD.Length;
        int maximumComponents = map.Project.Settings.MaximumGaussianComponents;
        GaussianComponentPolicy.Validate(maximumComponents);
        // map.Weights holds one block of dCount values per column, laid out column after column.
        // With dCount 50 and column 3, this slice is elements 150 to 199.
        double[] local = map.Weights.Skip(column * dCount).Take(dCount).ToArray();
        string localOperator = DistributionMeasureAdapters.LocalResponseBasis(map, column);
        string trainGridSpacing = map.Options.IsIndependentTrain && map.Options.TrainGridSpacing == "linear" ? "linear" : "log10";
        // Every input that changes the result is serialized into one JSON object and hashed, so
        // any change in data, settings, solver status or method produces a different key.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new {
                Protocol = "shared-signed-maxabs-v1",
                MeasureSchema = "pelbetor.distribution-measure.v1", localOperator,
                trainGridSpacing, map.InputManifestSha256, Column = column, Ppm = map.Ppm[column],
                WidthPpm = map.WidthPpm[column], map.BValuesSi, map.MeasuredD, Observed = observed,
                ValidWeights = local, map.ForwardModel, map.ReferenceFactor,
                map.TemperatureFactor, map.Options.TermFac, map.Options.MaxIterations, maximumComponents,
                Excluded = map.Excluded[column], map.SolverStatus,
                map.EffectiveMethod
            }, JsonDefaults.Options))));
        // Only an explicit support policy participates in the identity.
        if (map.Options.SupportPolicy is not null)
            key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                key + JsonSerializer.Serialize(map.Options.SupportPolicy, JsonDefaults.Options))));
        // On a cache hit, the stored entry goes through AnalysisRunner.Clone rather than being
        // returned directly; the store step does the same.
        lock (gate) if (cache.TryGetValue(key, out var old)) return AnalysisRunner.Clone(old);
        SupportPreflightAudit? local_support_preflight = null;
        if (map.Options.SupportPolicy is { } localSupportPolicy)
        {
            // Diagnostic-only audit; it never mutates b or local weights.
            InversionSupportPreflight.RequireSupportedMapProtocol(map.Options);
            // The preflight sees only this one signal, at its ppm, bounded by the smallest and
            // largest measured D; Require then rejects a failing audit.
            local_support_preflight = InversionSupportPreflight.EvaluateSignals(
                localSupportPolicy, map.MeasuredD.Min(), map.MeasuredD.Max(),
                map.BValuesSi, new[] { observed }, new[] { map.Ppm[column] }, ct: ct);
            InversionSupportPreflight.Require(local_support_preflight);
        }
        // The independent-TRAIn path uses the configured iteration count unchanged. Otherwise the
        // count is raised to at least 700: 300 becomes 700, and 1000 stays 1000.
        int iterations = map.Options.IsIndependentTrain ? map.Options.MaxIterations : Math.Max(700, map.Options.MaxIterations);
        AnalysisSettings settings = new() { MaxIterations = iterations };
        // The map's forward model is regridded onto the measured D axis converted to m²/s (×1e-9)
        // and given this column's observed signal. Without such a model, one is built from the
        // archived b-values alone.
        ForwardObservationModel forward = map.ForwardModel?.Regrid(map.MeasuredD.Select(d => d * 1e-9).ToArray(), ct)
                .WithObserved(observed)
                ?? ForwardObservationModel.FromMeasured(map.BValuesSi,
                    map.MeasuredD.Select(d => d * 1e-9).ToArray(), observed,
                    null, null,
                    "Archived measured b; unavailable acquisition metadata/noise remain unknown.", ct);
        forward.Validate();
        // The comparison is exact, element by element, so the kernel rows must line up with the
        // same signed b rows the observed vector was read from.
        if (!forward.BDisplaySi.SequenceEqual(map.BValuesSi))
            throw new InvalidDataException("Forward operator does not match the local signed acquisition rows.");
        // Kernel matrix with one row per observation and one column per D grid point, copied from
        // KernelRows.
        var states = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(forward.ObservationCount, map.MeasuredD.Length, (i, j) => forward.KernelRows[i][j]);
        InversionFit fit = SignedSignalInversion.Train(states, observed, settings, map.Options.TermFac, ct);
        // Both correction factors are applied once to each D value. For example, D 2.0 with fRef
        // 1.1 and fT 0.95 gives 2.09.
        double[] calibrated = map.MeasuredD.Select(d => d * map.ReferenceFactor * map.TemperatureFactor).ToArray();
        // Primary local distribution/components: the fully adapted contract.
        // This is input-response, never pure/molecular.
        SignalDistributionMoments moments = SignalDistributionMoments.Calculate(calibrated, fit.Distribution);
        NativeSeparation native = NativeComponents.Separate(fit.Distribution, calibrated, maximumComponents, ct);
        SignalDistributionMoments? map_moments = null; NativeSeparation? map_native = null;
        // A map comparison exists only when the column was not excluded and its map weights sum to
        // a positive value; otherwise every map-side value stays null.
        if (!map.Excluded[column] && local.Sum() > 0.0)
        {
            map_moments = SignalDistributionMoments.Calculate(calibrated, local);
            map_native = NativeComponents.Separate(local, calibrated, maximumComponents, ct);
        }
        int localComponents = native.Components.Count(c => !c.Boundary);
        int? mapComponents = map_native?.Components.Count(c => !c.Boundary);
        // Relative difference of the map against the local fit: a map peak of 2.1 against a local
        // peak of 2.0 gives 0.05.
        double? peak = map_moments is null ? null : map_moments.Peak / moments.Peak - 1;
        double? mean = map_moments is null ? null : map_moments.Mean / moments.Mean - 1;
        double sumMap = local.Sum();
        double sumLocal = fit.Distribution.Sum();
        // Squared differences of the two unit-sum shapes, divided by the squared norm of the local
        // shape, under a square root. A uniform shift of 0.01 per point, against a local norm of
        // 0.1, gives about 0.1 times the square root of the point count.
        double? normalizedShape = map_moments is null ? null :
            Math.Sqrt(local.Select((v, i) =>
                Math.Pow(v / sumMap - fit.Distribution[i] / sumLocal, 2)).Sum() /
                fit.Distribution.Sum(v => Math.Pow(v / sumLocal, 2)));
        // Thresholds: more than 5 % peak difference, more than 2 % mean difference, more than 10 %
        // shape error, a different count of non-boundary components, or any unresolved map
        // component. A peak difference of exactly 0.05 does not trigger.
        bool discrepancy = Math.Abs(peak ?? 0) > .05 || Math.Abs(mean ?? 0) > .02 ||
            normalizedShape is > .1 || (mapComponents is { } mc && mc != localComponents) || map_native?.Unresolved > 0;
        // Review depends only on the local fit and the map's solver status, independent of whether
        // a map comparison exists.
        bool review = !fit.Converged || native.Unresolved > 0 || native.Components.Any(c => c.Boundary) ||
            map.SolverStatus != "converged";
        string notice = map_moments is null
            ? "No hay distribución del mapa incluida para este bin; cálculo local separado, no reincorpora señales omitidas. / No included map distribution."
            : $"Mapa {map.EffectiveMethod}: D pico {map_moments.Peak:G6}; media {map_moments.Mean:G6}; {mapComponents} componentes locales descriptivos. Diferencia de forma normalizada: {normalizedShape:P2}.\n" +
              (discrepancy ? "DISCREPANCIA DE DISTRIBUCIÓN / DISTRIBUTION DISAGREEMENT: revisar máximo, forma y componentes, aunque el promedio o residuo sean similares."
                           : "Sin discrepancia operativa local en media/máximo/recuento; no es validación de especies. / Not species validation.");
        // Appends the exit reason, the map status and the counts that caused the review, so the
        // notice explains the flag.
        if (review) notice += $"\nRevisión pendiente / review required: TRAIn {fit.ExitReason}; mapa/map {map.SolverStatus}; no resueltos/unresolved {native.Unresolved}; bordes/boundaries {native.Components.Count(c => c.Boundary)}.";
        // BSi and MeasuredD are passed through Clone; the other arrays are assigned from the
        // locals that were computed here.
        var result = new LocalSignalResult
        { InputHash = key, Column = column, Ppm = map.Ppm[column], WidthPpm = map.WidthPpm[column],
          BSi = (double[])map.BValuesSi.Clone(), Observed = observed, SupportPreflight = local_support_preflight,
          Prediction = fit.Prediction, MeasuredD = (double[])map.MeasuredD.Clone(),
          CalibratedD = calibrated, Weights = fit.Distribution,
            ReferenceFactor = map.ReferenceFactor, TemperatureFactor = map.TemperatureFactor,
            TermFac = map.Options.TermFac, MaximumIterations = iterations,
            Converged = fit.Converged, Status = fit.ExitReason,
            RelativeResidual = fit.ResidualNorm /
                Math.Sqrt(observed.Sum(v => v * v)), Moments = moments,
            Components = localComponents, MaximumComponents = maximumComponents, Unresolved = native.Unresolved,
            BoundaryComponents = native.Components.Count(c => c.Boundary),
            Comparison = new LocalSignalComparison(map_moments?.Peak, map_moments?.Mean,
                mapComponents, map_native?.Unresolved, peak, mean,
                discrepancy || review, notice) { NormalizedShapeError = normalizedShape } };
        result.Schema = "pelbetor.local-signal.v2";
        // The contract is built on the calibrated D axis, labeled input-response, and uses the
        // result's 1 % moment threshold and the same grid spacing that went into the key.
        result.DistributionContract = DistributionMeasure.FromIntegrated(calibrated, fit.Distribution,
            "D", "1e-9 m2/s", "input-response", localOperator,
            result.MomentRelativeThreshold, trainGridSpacing);
        result.ForwardModel = forward;
        result.ForwardDiagnostics = ForwardModelDiagnostics.Analyze(forward, fit.Distribution, fit.Prediction, fit.Converged, ct);
        ct.ThrowIfCancellationRequested();
        // When the cache holds 64 entries, it is cleared completely before the new entry is added.
        lock (gate) { if (cache.Count >= 64) cache.Clear(); cache[key] = AnalysisRunner.Clone(result); }
        return result;
    }
}
