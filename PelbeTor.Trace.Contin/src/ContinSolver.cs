/*
 * Fits a decay trace to a distribution over a positive grid by writing CONTIN input cards, running
 * a solver, and parsing the chosen solution. Solve passes the cards to ContinModule.Run.
 * SolveLegacyReference instead runs an external executable whose SHA-256 must match a fixed
 * digest. Both share validation, card writing, output parsing and the forward fit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelbeTor.Trace.Contin;

public static class ContinSolver
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private const string ExpectedHash = "37F1854F543D832B0ECBBB7EA81F855C61F05192B99CF55E77A79879E8F36E5C";

    /// <summary>
    /// Reports false only when running in a browser.
    /// </summary>
    public static bool IsAvailable => !OperatingSystem.IsBrowser();

    public static (double[] D, double[] F, double[] Fit) Solve(
        double[] b, double[] y, double minD, double maxD, int bins) =>
        SolveWith(b, y, minD, maxD, bins, ContinModule.Run);

    public static (double[] D, double[] F, double[] Fit) SolveLegacyReference(
        double[] b, double[] y, double minD, double maxD, int bins)
    {
        // Throws when no candidate passes ResolveExecutable, which is always the case off Windows.
        var executable = ResolveExecutable()
            ?? throw new InvalidOperationException(
                "Para este control histórico se necesita el ejecutable CONTIN de Varela en PELBETOR_CONTIN_EXE.");
        return SolveWith(b, y, minD, maxD, bins, input => Run(executable, input));
    }

    /// <summary>
    /// The run delegate receives the whole card text and must return the solver's printed output.
    /// </summary>
    private static (double[] D, double[] F, double[] Fit) SolveWith(
        double[] b, double[] y, double minD, double maxD, int bins,
        Func<string, string> run)
    {
        if (b.Length != y.Length ||
            b.Any(x => !double.IsFinite(x) || x < 0) ||
            y.Any(x => !double.IsFinite(x)))
            throw new ArgumentException("CONTIN requiere intensidades y valores b finitos y emparejados, con b ≥ 0.");
        // The negated comparisons also reject NaN bounds.
        if (!(minD > 0) || !(maxD > minD) || !double.IsFinite(maxD) || bins is < 8 or > 500)
            throw new ArgumentException("CONTIN requiere una malla positiva de 8 a 500 nodos.");

        // Repeated b values form one group, and groups are ordered by ascending b, so each
        // distinct b becomes one data point.
        var groups = Enumerable.Range(0, b.Length).GroupBy(i => b[i])
            .OrderBy(g => g.Key).ToArray();
        if (groups.Length is < 5 or > 8192)
            throw new ArgumentException("CONTIN requiere entre 5 y 8192 valores b distintos.");

        // Picks a power of ten near the geometric middle of the grid. For minD = 0.001 and maxD =
        // 10: (−3 + 1)/2 + 0.5 = −0.5, floor gives −1, so unit = 0.1 and the cards carry 0.01 to
        // 100.
        var unit = Math.Pow(10, Math.Floor((Math.Log10(minD) + Math.Log10(maxD)) / 2 + 0.5));
        if (!double.IsFinite(unit) || unit <= 0)
            throw new ArgumentException("Intervalo fuera de la precisión de CONTIN.");
        var cards = WriteCards(groups, y, minD, maxD, bins, unit);
        var (d, f) = ReadChosenSolution(run(cards), minD, maxD, bins, unit);
        // The fit is evaluated at every original b, duplicates included, as the sum over nodes of
        // f·exp(−b·d), with d already scaled back by unit.
        var fit = new double[b.Length];
        for (var i = 0; i < b.Length; i++)
            for (var j = 0; j < f.Length; j++)
                fit[i] += f[j] * Math.Exp(-b[i] * d[j]);
        return (d, f, fit);
    }

    private static string? ResolveExecutable()
    {
        // On other platforms no candidate is searched, so the legacy path is unavailable.
        if (!OperatingSystem.IsWindows()) return null;
        string[] candidates =
        [
            Environment.GetEnvironmentVariable("PELBETOR_CONTIN_EXE") ?? string.Empty,
            Path.Combine(AppContext.BaseDirectory, "engines", "contin", "contin.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelbeTor", "Engines", "CONTIN", "contin.exe")
        ];
        // Candidates are tried in order: environment variable, application folder, then local
        // application data. The first existing, fully qualified path whose digest matches wins.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate) || !Path.IsPathFullyQualified(candidate) || !File.Exists(candidate)) continue;
            try
            {
                using var stream = File.OpenRead(candidate);
                if (Convert.ToHexString(SHA256.HashData(stream)) == ExpectedHash) return candidate;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    private static string WriteCards(IGrouping<double, int>[] groups, double[] y,
        double minD, double maxD, int bins, double unit)
    {
        var output = new StringBuilder()
            .AppendLine(" PelbeTor Legacy / CONTIN / single resonance");
        void AppendCard(string key, double value, string index = "")
        {
            output.Append(' ').Append(key.PadRight(6)).Append(index.PadLeft(5)).AppendLine(FormatNumber(value));
        }
        void AppendFlagCard(string key) => output.Append(' ').AppendLine(key).AppendLine(" (1E15)");
        // Grid bounds are divided by unit, so b values are multiplied by it to keep each product
        // b·d unchanged.
        AppendCard("LAST", 1); AppendCard("NG", bins); AppendCard("GMNMX", maxD / unit, "1"); AppendCard("GMNMX", minD / unit, "2");
        AppendCard("IWT", 4); AppendCard("NERFIT", 10); AppendCard("NINTT", 0); AppendCard("NLINF", 0); AppendCard("IQUAD", 1); AppendCard("IGRID", 2);
        AppendFlagCard("IFORMT"); AppendFlagCard("IFORMY"); AppendFlagCard("IFORMW");
        AppendCard("DOUSNQ", 1); AppendCard("IUSER", -1, "3"); AppendCard("IUSER", 4, "10");
        AppendCard("RUSER", 1, "21"); AppendCard("RUSER", 1, "22"); AppendCard("RUSER", 0, "23"); AppendCard("LUSER", -1, "3");
        output.AppendLine(" END");
        output.Append(" NY    ").AppendLine(groups.Length.ToString(Invariant).PadLeft(5));
        // Three blocks follow NY, in the same ascending-b order: scaled b values, the mean
        // intensity of each group, and each group's replicate count.
        foreach (var g in groups) output.AppendLine(FormatNumber(g.Key * unit));
        foreach (var g in groups) output.AppendLine(FormatNumber(g.Average(i => y[i])));
        foreach (var g in groups) output.AppendLine(FormatNumber(g.Count()));
        return output.ToString();
    }

    private static string Run(string executable, string cards)
    {
        using var process = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Encoding.ASCII,
            StandardOutputEncoding = Encoding.ASCII,
            StandardErrorEncoding = Encoding.ASCII
        }) ?? throw new InvalidOperationException("No se pudo iniciar CONTIN.");
        // Both output streams are drained asynchronously before input is written, so a full pipe
        // cannot stall the child while it waits on stdin.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            process.StandardInput.Write(cards);
            // Closing stdin signals end of input; without it the solver could wait forever.
            process.StandardInput.Close();
            if (!process.WaitForExit(60_000)) throw new TimeoutException("CONTIN superó el límite de 60 segundos para la resonancia.");
            if (process.ExitCode != 0) throw new InvalidOperationException($"CONTIN terminó con código {process.ExitCode}. {error.GetAwaiter().GetResult().Trim()}");
            return output.GetAwaiter().GetResult();
        }
        finally
        {
            // Reached after a timeout or an exception, so no solver process outlives the call.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
        }
    }

    private static (double[] D, double[] F) ReadChosenSolution(string text,
        double minD, double maxD, int bins, double unit)
    {
        // The last "CHOSEN SOLUTION" is used. The distribution markers must follow it, or finish
        // stays −1 and the call throws.
        var block = text.LastIndexOf("CHOSEN SOLUTION", StringComparison.Ordinal);
        var start = block < 0 ? -1 : text.IndexOf("##### DISTR START #####", block, StringComparison.Ordinal);
        var finish = start < 0 ? -1 : text.IndexOf("##### END #####", start + "##### DISTR START #####".Length, StringComparison.Ordinal);
        if (finish < 0) throw new InvalidOperationException("CONTIN no devolvió una distribución seleccionada para esta traza.");
        var rows = text[(start + "##### DISTR START #####".Length)..finish]
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty lines are dropped first, so the row count must equal the requested node count
        // exactly.
        if (rows.Length != bins) throw new InvalidDataException("Malla incompleta en la salida de CONTIN.");
        var d = new double[bins];
        var f = new double[bins];
        for (var i = 0; i < bins; i++)
        {
            // Rows are read from last to first, and the checks below require d to ascend. Column 0
            // is mass and column 2 is position.
            var parts = rows[bins - i - 1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !double.TryParse(parts[0], NumberStyles.Float, Invariant, out f[i]) ||
                !double.TryParse(parts[2], NumberStyles.Float, Invariant, out d[i]) || !double.IsFinite(f[i]) ||
                f[i] < -1e-10 || !double.IsFinite(d[i]) || d[i] <= 0)
                throw new InvalidDataException("CONTIN devolvió una masa o posición no física.");
            // Tiny negative masses down to −1e-10 are accepted and clamped to zero; anything lower
            // was rejected above.
            f[i] = Math.Max(f[i], 0);
            d[i] *= unit;
            if (i > 0 && d[i] <= d[i - 1]) throw new InvalidDataException("Malla de CONTIN no ordenada.");
        }
        // Endpoints must match the requested bounds within a relative 1e-4. For maxD = 10, a
        // returned 10.002 fails.
        if (Math.Abs(d[0] / minD - 1) > 1.0e-4 || Math.Abs(d[^1] / maxD - 1) > 1.0e-4)
            throw new InvalidDataException("El soporte exportado por CONTIN difiere del solicitado.");
        return (d, f);
    }

    internal static string FormatNumber(double x)
    {
        // Produces scientific notation with eight significant digits, such as 1.0000000E+00 for 1,
        // right-aligned in a 15-character field.
        var text = x.ToString("0.0000000E+00", Invariant);
        if (text.Length > 15 || !double.IsFinite(x)) throw new ArgumentException("Valor fuera del formato numérico de CONTIN.");
        return text.PadLeft(15);
    }
}
