/*
 * Reads spectra and attenuation series from CSV and writes attenuation series back. ImportSpectrum
 * takes a "ppm" header, points and an optional gradient comment line. ImportDecaySeries requires
 * the exact five-column header and groups rows by series name. ExportDecaySeries writes that
 * header with quoted names and round-trip numbers, so ImportDecaySeries can read the file back
 * through Split. Every number passes through Number, which throws with file and line on any
 * non-finite or unparseable text.
 */
using System.Globalization;
using System.Text;

namespace PelbeTor.Core.IO;

/// <summary>Attenuation series read from CSV, with the file it came from.</summary>
public sealed record CsvDecayImport(Dictionary<string, List<DataPoint>> Series, List<SourceFile> Provenance);

/// <summary>
/// Plain CSV exchange of spectra and attenuation series. Numbers use the invariant culture;
/// a malformed row is refused with its line number, never skipped.
/// </summary>
public static class CsvImporter
{
    const string DecayHeader = "series,index,gradient_percent,intensity,included";

    /// <summary>
    /// A spectrum CSV: a "ppm,intensity" header and one row per point; an optional
    /// "# gradient_percent=…" line declares its gradient, which otherwise stays pending (NaN).
    /// </summary>
    public static Spectrum ImportSpectrum(string path)
    {
        var ppm = new List<double>(); var intensity = new List<double>(); double gradient = double.NaN; bool header = false; int line = 0;
        foreach (var raw in File.ReadLines(path))
        {
            line++;
            // A leading byte-order mark is removed so the first header is still recognised.
            var text = raw.TrimStart('\uFEFF').Trim();
            if (text.Length == 0) continue;
            if (text.StartsWith('#'))
            {
                var declared = text.TrimStart('#').Trim();
                // The declaration may appear anywhere, and a later one replaces an earlier one;
                // other comment lines are ignored.
                if (declared.StartsWith("gradient_percent=", StringComparison.OrdinalIgnoreCase))
                    gradient = Number(declared["gradient_percent=".Length..], path, line);
                continue;
            }
            if (!header)
            {
                // Only the "ppm" prefix of the header is checked.
                if (!text.StartsWith("ppm", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{path}: the first row must be the header ppm,intensity.");
                header = true; continue;
            }
            // This is a plain comma split with no quoting, and columns after the second are
            // ignored.
            var cells = text.Split(',');
            if (cells.Length < 2) throw new InvalidDataException($"{path}:{line}: ppm and intensity are required.");
            ppm.Add(Number(cells[0], path, line)); intensity.Add(Number(cells[1], path, line));
        }
        if (ppm.Count < 2) throw new InvalidDataException($"{path}: a spectrum needs at least two points.");
        return new Spectrum { Name = Path.GetFileNameWithoutExtension(path), SourcePath = Path.GetFullPath(path), Ppm = ppm.ToArray(), Intensity = intensity.ToArray(), GradientPercent = gradient };
    }

    public static CsvDecayImport ImportDecaySeries(string path)
    {
        var series = new Dictionary<string, List<DataPoint>>(StringComparer.Ordinal);
        int line = 0; bool header = false;
        foreach (var raw in File.ReadLines(path))
        {
            line++;
            var text = raw.TrimStart('\uFEFF').Trim();
            if (text.Length == 0 || text.StartsWith('#')) continue;
            if (!header)
            {
                if (!string.Equals(text, DecayHeader, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{path}: the header must be {DecayHeader}.");
                header = true; continue;
            }
            // Split honours quotes, so series names containing commas survive the round trip
            // through ExportDecaySeries.
            var cells = Split(text);
            if (cells.Count != 5) throw new InvalidDataException($"{path}:{line}: five columns are required.");
            // bool.TryParse accepts "true" and "false" in any letter case.
            if (!bool.TryParse(cells[4], out var included)) throw new InvalidDataException($"{path}:{line}: included must be true or false.");
            // The first row of an unseen name creates its list; rows keep their file order within
            // each series.
            var points = series.TryGetValue(cells[0], out var list) ? list : series[cells[0]] = [];
            // The cast to int truncates a fractional index, so "3.7" becomes 3.
            points.Add(new DataPoint
            {
                Index = (int)Number(cells[1], path, line), GradientPercent = Number(cells[2], path, line),
                Intensity = Number(cells[3], path, line), Included = included
            });
        }
        if (series.Count == 0) throw new InvalidDataException($"{path}: no attenuation rows.");
        return new(series, [BrukerImporter.Fingerprint(path)]);
    }

    public static void ExportDecaySeries(string path, Dictionary<string, List<DataPoint>> series)
    {
        var text = new StringBuilder(DecayHeader).Append('\n');
        // "R" formatting keeps every double exactly recoverable when it is read back.
        foreach (var (name, points) in series)
            foreach (var p in points)
                text.Append(Quote(name)).Append(',').Append(p.Index.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(p.GradientPercent.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(p.Intensity.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(p.Included ? "true" : "false").Append('\n');
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }

    static double Number(string text, string path, int line) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : throw new InvalidDataException($"{path}:{line}: '{text.Trim()}' is not a finite number.");

    /// <summary>
    /// For example, a"b becomes "a""b" and a,b becomes "a,b"; other names are written as they are.
    /// </summary>
    static string Quote(string value) => value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// Inside quotes, a doubled quote yields one quote and commas are kept. For example, "a,b",1
    /// splits into a,b and 1, and a trailing comma yields an empty last cell.
    /// </summary>
    static List<string> Split(string line)
    {
        var cells = new List<string>(); var cell = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted) { if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else if (c == '"') quoted = false; else cell.Append(c); }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }
}
