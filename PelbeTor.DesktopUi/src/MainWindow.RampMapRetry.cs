/*
 * Screens a reference attenuation series and turns the result into bilingual diagnostic text. It
 * also declares the RampMapJob record. FromWindow validates the review data and converts its b
 * values and noise proxies. It then hands them to FromSeries, which checks the inputs, normalizes
 * the signals and labels each row with the first screening check it fails. The private constructor
 * copies the policy and counts sign changes once. Describe and ExplainReason read the stored rows
 * and policy to build English or Spanish text; nothing here fits data or drops rows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Pairs an identifier, label and selection flag with a required calculation delegate; the
/// init-only properties add optional variants that take an algorithm string or DosyOptions, plus an
/// optional acquisition identity.
/// </summary>
public sealed record RampMapJob(
    string Id, string Label, bool Selected,
    Func<CancellationToken, IProgress<string>, Task<RampMapSource>> Calculate)
{
    public Func<string, CancellationToken, IProgress<string>, Task<RampMapSource>>? CalculateWithAlgorithm { get; init; }
    public Func<DosyOptions, CancellationToken, IProgress<string>, Task<RampMapSource>>? CalculateWithOptions { get; init; }
    public ProcessingAcquisitionIdentity? AcquisitionIdentity { get; init; }
}

public sealed record ReferenceDiagnosticObservation(
    int Experiment, double X, double Signal,
    double NormalizedSignal, double SigmaProxy, bool Usable, string Reason);

public sealed class ReferenceDiagnosticSnapshot
{
    /// <summary>
    /// Kept private because Observations hands out a fresh array on each read, so callers cannot
    /// change the rows behind the counts.
    /// </summary>
    private readonly ReferenceDiagnosticObservation[] observations;

    public ReferenceDiagnosticObservation[] Observations => observations.ToArray();
    public string XAxisTitle { get; }
    public string ProtocolLabel { get; }
    public ReferencePointSelectionPolicy Policy { get; }

    public int Total => observations.Length;
    public int NegativeCount => observations.Count(p => p.Signal < 0);
    public int ZeroCount => observations.Count(p => p.Signal == 0);
    public int UsableRows => observations.Count(p => p.Usable);

    // Screening level count, not a fit result.
    public int UsableDistinctLevels => observations.Where(p => p.Usable).Select(p => p.X).Distinct().Count();

    /// <summary>
    /// Computed once in the constructor from the row order it was given, not recomputed from
    /// Observations.
    /// </summary>
    public int SignChanges { get; }

    public double NormalizationScale { get; }

    private ReferenceDiagnosticSnapshot(
        ReferenceDiagnosticObservation[] rows, string xTitle, string protocol,
        ReferencePointSelectionPolicy policy, double scale)
    {
        observations = rows;
        XAxisTitle = xTitle;
        ProtocolLabel = protocol;
        // The empty with-expression stores a separate policy instance rather than the caller's
        // reference.
        Policy = policy with { };
        NormalizationScale = scale;

        // Zero signals are skipped without resetting lastSign, so a sign flip across zeros still
        // counts: signals 5, 0, -2, 3 give signs +, -, + and two changes.
        int lastSign = 0;
        int changes = 0;
        foreach (var row in rows)
        {
            int sign = Math.Sign(row.Signal);
            if (sign == 0) continue;
            if (lastSign != 0 && sign != lastSign) changes++;
            lastSign = sign;
        }
        SignChanges = changes;
    }

    /// <summary>Build diagnostics from the exact displayed raw reference window.  Rows remain
    /// visible even when unusable; Usable only gates the already-established ln-anchor checks.</summary>
    public static ReferenceDiagnosticSnapshot FromWindow(ReferenceAttenuationReviewData data)
    {
        data.Validate();
        // Multiplying by 1e-6 converts s/m² to s/mm², for example 2e9 becomes 2000.
        var B = data.BSi.Select(value => value * 1e-6).ToArray(); // s/mm²
        string protocol = $"{data.Spec.Protocol} · δ {data.Spec.CenterPpm.ToString("G7", UiText.Culture)} ± " +
                          $"{data.Spec.HalfWidthPpm.ToString("G4", UiText.Culture)} ppm";
        // The noise proxies are multiplied by data.NormalizationScale before FromSeries compares
        // them with data.Signal in the S/N check.
        return FromSeries(data.Experiments, B, data.Signal,
            data.RowSigmaProxy.Select(s => s * data.NormalizationScale).ToArray(),
            "b · s/mm²", protocol, data.Policy);
    }

    public static ReferenceDiagnosticSnapshot FromSeries(
        int[] experiments, double[] x, double[] signal, double[] sigmaProxy,
        string xAxisTitle, string protocolLabel, ReferencePointSelectionPolicy? policy = null)
    {
        // A null policy falls back to a default instance, and every policy is validated before its
        // thresholds are read.
        policy ??= new ReferencePointSelectionPolicy();
        policy.Validate();
        int n = experiments.Length;
        // No hidden imputation or row deletion: incomplete/nonphysical display inputs are rejected.
        if (x.Length != n || signal.Length != n || sigmaProxy.Length != n ||
            experiments.Any(i => i < 1) || experiments.Distinct().Count() != n ||
            x.Any(v => !double.IsFinite(v) || v < 0) || signal.Any(v => !double.IsFinite(v)) ||
            sigmaProxy.Any(v => !double.IsFinite(v) || v < 0))
            throw new ArgumentException(
                "Diagnostic observations must be complete, finite and identified; invalid values are not silently removed.");

        // Display-only normalization guards zero/all-zero/all-negative/one-point analytic domains.
        double scale = n == 0 ? 1 : Math.Max(double.Epsilon, signal.Max(Math.Abs));
        // The anchor is the row with the smallest x, taking the first one on ties; with no rows
        // the index is -1 and the anchor 0.
        int anchorIndex = n == 0 ? -1 : Enumerable.Range(0, n).MinBy(i => x[i]);
        double anchor = anchorIndex < 0 ? 0 : signal[anchorIndex];
        var rows = Enumerable.Range(0, n).Select(i =>
        {
            // Checks run in order and the first failure names the reason, so a nonpositive anchor
            // marks every row unusable. With anchor 100 and a floor fraction of 0.05, a signal of
            // 5 is below-signal-floor. A signal of 6 with sigma 2 and a minimum S/N of 3 is
            // below-snr-floor.
            string reason = anchor <= 0 ? "nonpositive-anchor"
                : signal[i] <= 0 ? "nonpositive-signal"
                : signal[i] <= policy.SignalFloorFraction * anchor ? "below-signal-floor"
                : sigmaProxy[i] <= 0 ? "noise-unavailable"
                : signal[i] <= policy.MinimumSignalToNoise * sigmaProxy[i] ? "below-snr-floor"
                : "signal-checks-only";
            // Usable is true only for rows that passed every check.
            return new ReferenceDiagnosticObservation(
                experiments[i], x[i], signal[i], signal[i] / scale, sigmaProxy[i],
                reason == "signal-checks-only", reason);
        }).ToArray();
        return new ReferenceDiagnosticSnapshot(rows, xAxisTitle, protocolLabel, policy, scale);
    }

    /// <summary>
    /// Any language other than "en" gets the Spanish text, and an unknown reason falls through to
    /// the signal-checks-only wording.
    /// </summary>
    public static string ExplainReason(string reason, string language)
    {
        if (language == "en") return reason switch
        {
            "nonpositive-anchor" => "Initial level is not positive",
            "nonpositive-signal" => "Non-positive signal; no real ln(I/I₀)",
            "below-signal-floor" => "At/below the reviewed initial-signal threshold",
            "noise-unavailable" => "Operational noise proxy unavailable",
            "below-snr-floor" => "S/N at/below the fixed limit",
            _ => "Signal checks only; not fit acceptance"
        };
        return reason switch
        {
            "nonpositive-anchor" => "El nivel inicial no es positivo",
            "nonpositive-signal" => "Señal no positiva; sin ln(I/I₀) real",
            "below-signal-floor" => "En/debajo del umbral revisado de señal inicial",
            "noise-unavailable" => "Proxy operativo de ruido no disponible",
            "below-snr-floor" => "S/R en/debajo del límite fijo",
            _ => "Sólo cribado de señal; no aceptación del ajuste"
        };
    }

    public string Describe(string language)
    {
        bool en = language == "en";
        // An empty snapshot returns a fixed message, so the counts and policy below are never
        // described for zero rows.
        if (Total == 0)
        {
            return en
                ? "No original observations available. No fit or calibration is possible from this empty view."
                : "No hay observaciones originales disponibles. Esta vista vacía no permite ajuste ni calibración.";
        }
        string zeroClause = en
            ? $"All {Total} acquired observations retained · {NegativeCount} negative · {ZeroCount} zero · {SignChanges} sign changes. "
            : $"Se conservan las {Total} observaciones adquiridas · {NegativeCount} negativas · {ZeroCount} cero · {SignChanges} cambios de signo. ";
        // The fraction is shown as a percentage, so 0.05 prints as 5. The culture is chosen by
        // language here rather than taken from UiText.Culture.
        string pct = (100 * Policy.SignalFloorFraction).ToString("G4", CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES"));
        string stn = Policy.MinimumSignalToNoise.ToString("G4", CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES"));
        string policyClause = en
            ? $"Signal screening only (positive, >{pct}% of the initial signal and S/N>{stn}): {UsableRows}/{Total} observations, {UsableDistinctLevels} distinct levels; at least {Policy.MinimumDistinctB} useful b levels are required. "
            : $"Sólo cribado de señal (positiva, >{pct} % de la señal inicial y S/R>{stn}): {UsableRows}/{Total} observaciones, {UsableDistinctLevels} niveles distintos; se requieren al menos {Policy.MinimumDistinctB} niveles b útiles. ";
        // Warns of insufficient support when too few distinct usable levels remain. Otherwise it
        // still says that passing the screening is not fit acceptance.
        string supportClause = UsableDistinctLevels < Policy.MinimumDistinctB
            ? (en ? "INSUFFICIENT SIGNAL SUPPORT: a reliable reference fit cannot be accepted on these levels. "
                  : "SOPORTE DE SEÑAL INSUFICIENTE: no se puede aceptar un ajuste fiable de referencia con estos niveles. ")
            : (en ? "Passing this screening does not establish a valid fit: inspect R², precision, coverage and residuals separately. "
                  : "Superar este cribado no demuestra un ajuste válido: revise R², precisión, cobertura y residuos por separado. ");
        // Added only when at least one signal is negative or zero.
        string negClause = NegativeCount + ZeroCount > 0
            ? (en ? "Non-positive observations cannot be shown in ln(I/I₀); they remain visible here with their original sign. "
                  : "Las observaciones no positivas no tienen ln(I/I₀) real; aquí siguen visibles con su signo original. ")
            : "";
        // The clauses are joined in a fixed order, and the closing disclaimer is always appended.
        return zeroClause + policyClause + supportClause + negClause +
               (en ? "No observations are deleted. No fit is run or factor applied by this display; identity and noise compatibility remain unverified."
                   : "No se elimina ninguna observación. Esta vista no ajusta ni aplica factores; identidad y compatibilidad con ruido siguen sin verificar.");
    }
}
