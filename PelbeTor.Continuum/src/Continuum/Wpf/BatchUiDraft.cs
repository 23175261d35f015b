/*
 * Parses and formats the text a user types for spectral regions and row selections, with no WPF
 * dependency. ParseWindows turns one "id; centre; half-width" line per region into records and
 * checks the region count, the numbers and that ids are unique. ParseRows expands one-based
 * numbers and ranges into sorted, de-duplicated zero-based indexes, and FormatRows writes them
 * back as one-based text. TryNumber is the number reader ParseWindows uses, and it accepts a comma
 * or a dot as the decimal separator.
 */
using System.Globalization;
namespace PelbeTor.Continuum.Wpf
{
    /// <summary>True Continuum's region/row editor semantics without WPF references or persistence.</summary>
    public static class BatchUiDraft
    {
        public sealed record WindowInput(string Id, double CentrePpm, double HalfWidthPpm);
        public static WindowInput[] ParseWindows(string text)
        {
            var rows = text.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Blank lines are dropped before the count is checked, so a trailing newline does not
            // add a region.
            if (rows.Length is < 1 or > 16) throw new FormatException("Declare 1–16 regions: id; centre ppm; half-width ppm.");
            var values = new List<WindowInput>();
            foreach (var row in rows)
            {
                var f = row.Split(';', StringSplitOptions.TrimEntries);
                // A half-width must lie in (0, 10]; the centre only has to be finite.
                if (f.Length != 3 || string.IsNullOrWhiteSpace(f[0]) || f[0].Length > 100 || !TryNumber(f[1], out var centre) || !TryNumber(f[2], out var half) || half <= 0 || half > 10) throw new FormatException("Invalid region: id; finite centre ppm; positive half-width ppm (≤10).");
                values.Add(new WindowInput(f[0], centre, half));
            }
            // Ids are compared ordinally, so "A" and "a" count as distinct regions.
            if (values.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != values.Count) throw new FormatException("Region IDs must be unique.");
            return values.ToArray();
        }
        public static int[] ParseRows(string text, int count)
        {
            if (count is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(count));
            var selected=new SortedSet<int>();
            foreach(var token in text.Split([',',';',' '],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
            {
                var part=token.Split('-',StringSplitOptions.TrimEntries);
                // NumberStyles.None rejects signs, so "-3" splits into an empty first part and
                // fails, and "1-2-3" fails on its part count.
                if(part.Length is <1 or >2||!int.TryParse(part[0],NumberStyles.None,CultureInfo.InvariantCulture,out var first)||first is <1||first>count)throw new FormatException("Use original row numbers, e.g. 1-15, within the acquisition count.");
                var last=first;
                if(part.Length==2&&(!int.TryParse(part[1],NumberStyles.None,CultureInfo.InvariantCulture,out last)||last<first||last>count))throw new FormatException("Invalid row interval.");
                // Example: "1-3, 3" with count 5 gives {0,1,2}, because the set collapses the
                // repeated row.
                for(int i=first;i<=last;i++)selected.Add(i-1);
            }
            return selected.Count==0?throw new FormatException("Select at least one original observation."):selected.ToArray();
        }
        public static string FormatRows(IEnumerable<int> zeroBased)=>string.Join(",",zeroBased.Select(i=>(i+1).ToString(CultureInfo.InvariantCulture)));
        public static bool TryNumber(string text,out double value)
        {
            var invariant=text.Trim();
            // "1,234.5" has both separators and is refused rather than guessed.
            if(invariant.Contains(',')&&invariant.Contains('.')){value=0;return false;}
            return double.TryParse(invariant.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&double.IsFinite(value);
        }
    }
}
