/*
 * Records the receipt for an automatically chosen diffusion-coefficient grid: the requested,
 * initial and effective D ranges and bin counts, the sample and monitored columns, and the
 * inversion attempts. Describe and DescribeGridStages render the receipt as Spanish or English
 * text. Digest hashes the receipt so Validate can compare it with EvidenceSha256 and with the
 * linear review it came from. BindMap stores a hash of a finished map, and ValidateMap recomputes
 * that hash and checks the map's grid, b-values and spectrum columns against the review's signed
 * sample signals.
 */
using System.Security.Cryptography;

namespace PelbeTor.Core;

public sealed class AdaptiveDiffusionSupportReview
{
    /// <summary>
    /// Validate rejects any other value.
    /// </summary>
    public string Protocol { get; set; } = "measured-D-adaptive-TRAIn-v1";
    public string Scope { get; set; } = "";
    public string AcquisitionFingerprint { get; set; } = "";
    public string InputSha256 { get; set; } = "";
    public SampleDiffusionLinearReview LinearReview { get; set; } = new();
    public int[] SampleColumns { get; set; } = Array.Empty<int>();
    public int[] MonitoredColumns { get; set; } = Array.Empty<int>();
    public string? EvidenceSha256 { get; set; }
    /// <summary>
    /// Starts as "planned", which Validate rejects, so a receipt only validates once Status is set
    /// to an outcome.
    /// </summary>
    public string Status { get; set; } = "planned";
    /// <summary>
    /// Stays null until BindMap; ValidateMap requires it to equal a fresh MapBinding of the map.
    /// </summary>
    public string? MapBindingSha256 { get; set; }
    public int EligibleSampleSignals { get; set; }
    public double RequestedMinimumD { get; set; }
    public double RequestedMaximumD { get; set; }
    public int RequestedBins { get; set; }
    public double InitialMinimumD { get; set; }
    public double InitialMaximumD { get; set; }
    public int InitialBins { get; set; }
    public double EffectiveMinimumD { get; set; }
    public double EffectiveMaximumD { get; set; }
    public int EffectiveBins { get; set; }
    public int BinCapacity { get; set; }
    public double SlowSensitivityD { get; set; }
    public double FastVisibilityD { get; set; }
    public List<AdaptiveDiffusionAttempt> Iterations { get; set; } = new();
    /// <summary>
    /// Any language other than "es" gives English text with en-GB formatting; unknown statuses,
    /// "planned" included, fall to the initial-proposal wording.
    /// </summary>
    public string Describe(string language = "es")
    {
        var es = language == "es";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        // Five significant digits with the culture's separator, e.g. 0.123456 gives "0,12346" in
        // es-ES and "0.12346" in en-GB.
        static string N(double x, System.Globalization.CultureInfo c) => x.ToString("G5", c);
        var edge = Status switch
        {
            "operationally-closed" => es ? "extremos por debajo del criterio operativo" : "endpoints below the operational criterion",
            "visibility-limit-review" => es ? "borde pendiente: sin sensibilidad suficiente para ampliar" : "unresolved endpoint: insufficient sensitivity to expand",
            "resource-limit-review" => es ? "borde pendiente: límite de resolución/recursos" : "unresolved endpoint: resolution/resource limit",
            "iteration-limit-review" => es ? "borde pendiente después de dos ampliaciones" : "unresolved endpoint after two expansions",
            "solver-review" => es ? "inversión pendiente de revisión" : "inversion requires review",
            "no-signal-review" => es ? "sin amplitud positiva de analito" : "no positive analyte amplitude",
            _ => es ? "propuesta inicial; no es un resultado" : "initial proposal; not a result"
        };
        return (es ? "D medida automática: " : "Automatic measured D: ") +
            N(EffectiveMinimumD, culture) + "–" + N(EffectiveMaximumD, culture) +
            " ×10⁻⁹ m²/s · " + EffectiveBins + (es ? " nodos · " : " nodes · ") +
            EligibleSampleSignals + (es ? " señales de muestra admisibles · " : " admissible sample signals · ") +
            Iterations.Count + (es ? " inversiones · " : " inversion(s) · ") + edge + (es ? ". No demuestra resolución ni masa absoluta." : ". Does not establish resolution or absolute mass.");
    }
    /// <summary>
    /// Prints the three grids with six significant digits, then either a summary of the last
    /// iteration plus Describe, or a preview note when Iterations is empty.
    /// </summary>
    public string DescribeGridStages(string language = "es")
    {
        var es = language == "es";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        static string Grid(double lo, double hi, int n, System.Globalization.CultureInfo c, bool es) =>
            lo.ToString("G6", c) + "–" + hi.ToString("G6", c) + " ×10⁻⁹ m²/s · " + n + (es ? " nodos" : " nodes");
        var text = (es ? "Solicitado: " : "Requested: ") + Grid(RequestedMinimumD, RequestedMaximumD, RequestedBins, culture, es) + "\n" +
                   (es ? "Propuesta inicial: " : "Initial proposal: ") + Grid(InitialMinimumD, InitialMaximumD, InitialBins, culture, es) + "\n" +
                   (es ? "Usado en esta revisión: " : "Used in this revision: ") + Grid(EffectiveMinimumD, EffectiveMaximumD, EffectiveBins, culture, es);
        var last = Iterations.LastOrDefault();
        if (last is not null)
        {
            // Only the last attempt is summarised; earlier attempts appear only in Describe's
            // inversion count.
            bool closed = last.Edge.Status == "closed-support";
            int lowerClipped = last.LowerClippedSampleColumns.Length;
            int upperClipped = last.UpperClippedSampleColumns.Length;
            text += "\n" + (es
                ? "Proyección total: " + (closed ? "extremos operativos cerrados" : "extremos sin cerrar o sin señal suficiente") +
                  ". Canales muestreados con corte D mínimo/máximo: " + lowerClipped + " / " + upperClipped + "."
                : "Total projection: " + (closed ? "operational endpoints closed" : "endpoints open or insufficient signal") +
                  ". Sampled channels clipped at minimum/maximum D: " + lowerClipped + " / " + upperClipped + ".");
            text += "\n" + Describe(language);
        }
        else
        {
            text += "\n" + (es ? "Estimación previa: todavía no se ha invertido. No cambia ningún resultado."
                               : "Preview only: not inverted yet. No result is changed.");
        }
        return text;
    }
    /// <summary>
    /// Covers every receipt field except its own EvidenceSha256 and MapBindingSha256; the
    /// EvidenceSha256 slot carries the linear review's hash, so the digest also binds that review's
    /// evidence.
    /// </summary>
    internal string Digest() => ScientificReliability.Hash(new
    {
        Protocol, Scope, AcquisitionFingerprint, InputSha256, EvidenceSha256 = LinearReview.EvidenceSha256,
        SampleColumns, MonitoredColumns, EligibleSampleSignals, RequestedMinimumD, RequestedMaximumD, RequestedBins,
        InitialMinimumD, InitialMaximumD, InitialBins, EffectiveMinimumD, EffectiveMaximumD, EffectiveBins,
        BinCapacity, SlowSensitivityD, FastVisibilityD, Status, Iterations
    });
    public void Validate()
    {
        // The linear review must be valid before its hash and signals are compared here.
        LinearReview.Validate();
        // The count test runs before Iterations[^1] in this short-circuit chain, so an empty list
        // fails the count test instead of indexing out of range; the effective grid is compared
        // with exact equality, so it must be copied from the last attempt, not recomputed.
        if (Protocol != "measured-D-adaptive-TRAIn-v1" ||
            Iterations.Count is < 1 or > 3 || Status == "planned" ||
            EvidenceSha256 != Digest() ||
            InputSha256 != LinearReview.InputSha256 ||
            EligibleSampleSignals != LinearReview.Signals.Count(s => s.IsAdmissible) ||
            EffectiveBins != Iterations[^1].Bins || EffectiveMinimumD != Iterations[^1].MinimumD || EffectiveMaximumD != Iterations[^1].MaximumD)
            throw new InvalidDataException("Automatic-D receipt or effective grid is inconsistent.");
    }
    internal void ValidateMap(DosyMapResult m)
    {
        // A map can only be bound to a receipt that itself validates.
        Validate();
        if (MapBindingSha256 != MapBinding(m) || m.InputManifestSha256 != AcquisitionFingerprint ||
            EffectiveBins != m.Options.Bins || EffectiveMinimumD != m.Options.MinimumD || EffectiveMaximumD != m.Options.MaximumD || Scope != "screened-analyte-map" || SampleColumns.Length != LinearReview.Signals.Length ||
            !m.MeasuredD.AsSpan().SequenceEqual(m.Options.DiffusionAxis()) ||
            !m.BValuesSi.AsSpan().SequenceEqual(LinearReview.Signals[0].BSi) ||
            SampleColumns.Where((j,i)=>!(j>=0&&j<m.Ppm.Length&&m.Ppm[j]==LinearReview.Signals[i].Ppm&&
                m.Spectra.Select(row=>row[j]).SequenceEqual(LinearReview.Signals[i].SignedSignal))).Any() )
            throw new InvalidDataException("The automatic grid is not bound to these signed sample observations.");
    }
    static string MapBinding(DosyMapResult m)
    {
        // Arrays are appended as raw in-memory double bytes in a fixed order, so any bit
        // difference, such as 0.0 versus -0.0, changes the byte hash.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(double[] v)=>h.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(v.AsSpan()));
        Add(m.Ppm);Add(m.WidthPpm);Add(m.BValuesSi);foreach(var s in m.Spectra)Add(s);Add(m.MeasuredD);Add(m.Weights);
        // The binding is computed with the review's current EvidenceSha256, so the receipt's
        // evidence must be final before BindMap.
        return ScientificReliability.Hash(new{m.InputManifestSha256,m.Options,m.Excluded,m.ReferenceFactor,m.TemperatureFactor,m.OutputTemperatureK,m.SolverStatus,BytesSha256=Convert.ToHexString(h.GetHashAndReset()),AutoD=m.AutomaticSupportReview.EvidenceSha256});
    }
    public void BindMap(DosyMapResult m)
    {
        // A reference comparison: the map must hold this very receipt, and the receipt must
        // already carry its evidence hash.
        if (m.AutomaticSupportReview != this || EvidenceSha256 is null) throw new InvalidDataException("Incomplete automatic map.");
        MapBindingSha256 = MapBinding(m);
    }
}
