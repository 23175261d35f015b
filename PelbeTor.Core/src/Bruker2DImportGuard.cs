/*
 * Checks each requested experiment's processed-data folder for signs of a 2D or pseudo-2D
 * acquisition before a 1r-series import goes on. A folder counts as 2D when a 2rr file is present
 * or, if it is not, when proc2s gives an SI above 1. Every offending experiment is collected
 * first, and all of them are reported in one bilingual exception.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// Rejects Bruker experiments whose pdata/*/2rr file or proc2s SI value identifies
/// a 2D or pseudo-2D acquisition, so rows are never imported as experiment numbers
/// on the 1r-series route.
/// </summary>
public static class Bruker2DImportGuard
{
    public static void RequireOneDimensionalSeries(string sampleRoot, IEnumerable<int> experiments, int process)
    {
        var offending = new List<string>();
        foreach (int experiment in experiments)
        {
            string processDirectory = Path.Combine(
                sampleRoot,
                experiment.ToString(CultureInfo.InvariantCulture),
                "pdata",
                process.ToString(CultureInfo.InvariantCulture));
            string rr = Path.Combine(processDirectory, "2rr");
            bool twoDimensional = File.Exists(rr);
            string proc2 = Path.Combine(processDirectory, "proc2s");
            // proc2s is parsed only when no 2rr was found, so a present 2rr settles the case
            // without reading parameters.
            if (!twoDimensional && File.Exists(proc2))
            {
                double? dimension = BrukerJcampReader.Read(proc2).GetDouble("SI");
                // A missing SI (null) or an SI of exactly 1 leaves the experiment as 1D, while an
                // SI of 2 or more flags it.
                twoDimensional = dimension is > 1.0;
            }
            // The reported path is the 2rr location even when only proc2s flagged the experiment.
            if (twoDimensional)
                offending.Add(rr);
        }

        // An empty experiments sequence, or one with no offenders, returns without throwing.
        if (offending.Count > 0)
        {
            throw new InvalidOperationException(
                "Adquisición 2D/pseudo-2D: no se calcula con la ruta de series 1r ni se sustituyen filas por números de experimento. " +
                "Abra «DOSY 2rr · comprobar entrada» y revise procs, proc2s, acqus, acqu2s y difflist. / " +
                "2D/pseudo-2D acquisition: use the guarded DOSY 2rr workspace, not the 1r-series route. Rows must not impersonate experiment numbers.\n" +
                string.Join("\n", offending));
        }
    }
}
