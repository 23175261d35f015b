/*
 * Loads a saved peak summary and a diffusion calibration from a folder, hashing each file before
 * and after parsing so that a file changed mid-read is reported instead of used. Failures come
 * back as a Source carrying an error code rather than as exceptions. Invariant-culture helpers
 * parse and compare row values, and Describe formats a mean ± sample standard deviation.
 * QualitySelection bundles the data root, experiments, process number and job references for a
 * selection.
 */
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core;

public static class SavedMonoexponentialResults
{
    public static readonly string[] SummaryColumns =
    [
        "Resina","Rampas","Ajustes guardados","D medido mono (10⁻⁹ m²/s)",
        "D corregido mono (10⁻⁹ m²/s)","M(D central), no Mn/Mw (Da)",
        "R² mínimo","R² máximo","No disponibles","Protocolo","Condiciones"
    ];
    private static readonly string[] RequiredFields = ["GlobalMonoexponentialD_1e9m2s","GlobalMonoexponentialR2","WholeSignalMeasuredDiffusion_1e9m2s"];
    private static readonly string[] ExplicitFields = ["GlobalMonoexponentialD_1e9m2s","GlobalMonoexponentialMWDa","GlobalMonoexponentialR2","WholeSignalMeasuredDiffusion_1e9m2s"];

    /// <summary>
    /// An empty Error means the read succeeded; on failure the tables are empty, the calibration is
    /// null and both hashes are empty.
    /// </summary>
    private sealed record Source(CsvTable Summary, IReadOnlyDictionary<string,string>? Calibration, string SummaryHash, string CalibrationHash, string Error);
    private static Source ReadSource(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new(CsvTable.Empty, null, "", "", "saved-source-unavailable");
        try
        {
            var s=Path.Combine(folder,"resumen_picos.csv"); var c=Path.Combine(folder,"calibracion_difusion.csv");
            if (!File.Exists(s) || !File.Exists(c))
                return new(CsvTable.Empty, null, "", "", "saved-source-unavailable");
            // Hashes are taken before parsing and recomputed after it, so a write during
            // CsvTable.Read shows up as a mismatch.
            string hs=TraceabilityService.ComputeFileSha256(s), hc=TraceabilityService.ComputeFileSha256(c);
            var summary=CsvTable.Read(s); var cal=CsvTable.Read(c);
            // Check both hashes together with the used content
            if (hs!=TraceabilityService.ComputeFileSha256(s) || hc!=TraceabilityService.ComputeFileSha256(c))
                return new(CsvTable.Empty, null, "", "", "saved-source-changed-during-read");
            // Only a calibration with exactly one row is kept; otherwise the summary and hashes
            // are still returned, with an error code and a null calibration.
            return new(summary, cal.Rows.Count==1?cal.Rows[0]:null, hs, hc,
                cal.Rows.Count==1?"":"saved-block-correction-unverified");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Only these exception types become an error code; any other exception propagates to
            // the caller.
            return new(CsvTable.Empty, null, "", "", "saved-source-unavailable");
        }
    }
    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, so "-3" or " 5" yields 0, the same as a
    /// missing key.
    /// </summary>
    private static int Int(IReadOnlyDictionary<string,string> row,string key)=>int.TryParse(row.GetValueOrDefault(key),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:0;
    /// <summary>
    /// Values that parse but are not finite, such as "NaN", give null.
    /// </summary>
    private static double? Finite(IReadOnlyDictionary<string,string> row,string key)=>double.TryParse(row.GetValueOrDefault(key),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:null;  
    private static double? Positive(IReadOnlyDictionary<string,string> row,string key)=>Finite(row,key) is {} v&&v>0?v:null;
    /// <summary>
    /// The relative tolerance is 1e-10 of the larger magnitude, and the 1e-14 absolute term lets
    /// zero match tiny values.
    /// </summary>
    private static bool Near(double a,double b)=>Math.Abs(a-b)<=1e-10*Math.Max(Math.Abs(a),Math.Abs(b))+1e-14;
    private static bool SameNumber(IReadOnlyDictionary<string,string> a,IReadOnlyDictionary<string,string> b,string key)
    {
        var x=Finite(a,key); var y=Finite(b,key);
        if(x.HasValue&&y.HasValue)return Near(x.Value,y.Value);
        // Two missing or unparsable values count as equal only when both rows contain the key.
        return !x.HasValue&&!y.HasValue&&a.ContainsKey(key)&&b.ContainsKey(key);
    }
    private static string Describe(double[] values,int decimals)
    {
        if(values.Length==0)return"—"; var mean=values.Average();
        string F(double v)=>v.ToString("F"+decimals,System.Globalization.CultureInfo.InvariantCulture);
        if(values.Length==1)return F(mean);
        // This is the sample deviation, dividing by n−1.
        double sd=Math.Sqrt(values.Sum(v=>Math.Pow(v-mean,2))/(values.Length-1));
        // This adds decimals when the deviation would print as zero, up to 8: values 2.000 and
        // 2.002 at 2 decimals give sd≈0.00141, ceil(2.85)=3, so the result is "2.001 ± 0.001".
        if(sd>0&&Math.Round(sd,decimals)==0)decimals=Math.Min(8,Math.Max(decimals,(int)Math.Ceiling(-Math.Log10(sd))));
        return F(mean)+" ± "+F(sd);
    }
}

public sealed record QualitySelection(string DataRoot,int[] Experiments,int ProcessNumber,AnalysisJobReference[] References,string CombinationMode="primary");
