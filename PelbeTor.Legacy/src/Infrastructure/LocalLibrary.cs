using System.Globalization;
using System.Text.RegularExpressions;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Infrastructure;

/// <summary>
/// The user's local catalogue (nuclei, diffusion standards, solvent viscosities, sequences) stored
/// as JSON at DefaultPath, %LOCALAPPDATA%/PelbeTor-Legacy/library.json, plus the two calculations
/// its records carry: solvent viscosity laws and sequence timing expressions.
/// </summary>
public static partial class LocalLibrary
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor-Legacy", "library.json");

    /// <summary>The stored library, or the defaults when none was saved yet.</summary>
    public static CatalogDocument Load() => File.Exists(DefaultPath) ? Load(DefaultPath) : CreateDefaults();

    public static CatalogDocument Load(string path) => JsonFileStore.Load<CatalogDocument>(path);

    public static void Save(CatalogDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        JsonFileStore.Save(DefaultPath, document, keepBackups: 1);
    }

    /// <summary>Reads another library file; every record needs a name.</summary>
    public static CatalogDocument Import(string path)
    {
        var document = Load(path);
        if (document.Entries.Any(entry => string.IsNullOrWhiteSpace(entry.Name)))
            throw new InvalidDataException("La biblioteca importada tiene registros sin nombre.");
        return document;
    }

    public static void Export(string path, CatalogDocument document) => JsonFileStore.Save(path, document);

    /// <summary>A new library holds the gyromagnetic ratios of the usual diffusion nuclei (rad s⁻¹ T⁻¹).</summary>
    public static CatalogDocument CreateDefaults() => new()
    {
        Entries =
        [
            new CatalogEntry { Kind = CatalogKind.Nucleus, Name = "¹H", Gamma = 267.52218744e6 },
            new CatalogEntry { Kind = CatalogKind.Nucleus, Name = "²H", Gamma = 41.065e6 },
            new CatalogEntry { Kind = CatalogKind.Nucleus, Name = "¹³C", Gamma = 67.2828e6 },
            new CatalogEntry { Kind = CatalogKind.Nucleus, Name = "¹⁹F", Gamma = 251.815e6 },
            new CatalogEntry { Kind = CatalogKind.Nucleus, Name = "³¹P", Gamma = 108.394e6 },
        ]
    };

    /// <summary>
    /// Viscosity in Pa·s at <paramref name="temperatureKelvin"/>. Equation 0 is the entered value;
    /// with L = ln η (or log₁₀ η for a decimal record): 1 is L = A + B/T, 2 is
    /// L = A + B/T + C·T + D·T², and 3 is L = A + B/(T − C). A temperature outside the record's
    /// range (when one is given) is refused.
    /// </summary>
    public static double CalculateViscosity(CatalogEntry entry, double temperatureKelvin)
    {
        if (entry.ViscosityEquation == 0) return entry.ViscosityPas;
        if (!double.IsFinite(temperatureKelvin) || temperatureKelvin <= 0)
            throw new ArgumentException("La temperatura debe ser positiva para evaluar la viscosidad.");
        if (entry.MaximumTemperatureKelvin > 0 && (temperatureKelvin < entry.MinimumTemperatureKelvin || temperatureKelvin > entry.MaximumTemperatureKelvin))
            throw new ArgumentException($"{entry.Name}: la ley de viscosidad sólo es válida entre {entry.MinimumTemperatureKelvin:G6} y {entry.MaximumTemperatureKelvin:G6} K.");
        double t = temperatureKelvin;
        double logarithm = entry.ViscosityEquation switch
        {
            1 => entry.A + entry.B / t,
            2 => entry.A + entry.B / t + entry.C * t + entry.D * t * t,
            3 when t != entry.C => entry.A + entry.B / (t - entry.C),
            _ => throw new ArgumentException($"{entry.Name}: ecuación de viscosidad {entry.ViscosityEquation} no válida (0 manual, 1, 2 o 3).")
        };
        var viscosity = entry.DecimalLogarithm ? Math.Pow(10, logarithm) : Math.Exp(logarithm);
        if (!double.IsFinite(viscosity) || viscosity <= 0)
            throw new ArgumentException($"{entry.Name}: la ley de viscosidad no da un valor positivo a {t:G6} K.");
        return viscosity;
    }

    /// <summary>
    /// Timings (ms) of a sequence record: each expression is a sum or difference of Bruker
    /// delays Dn (s) and pulses Pn (µs) read from the acquisition, or of plain numbers in ms; an
    /// empty expression uses the record's fixed time.
    /// </summary>
    public static (double DeltaMilliseconds, double BigDeltaMilliseconds, double BppGapMilliseconds) ResolveSequence(
        CatalogEntry entry, IReadOnlyDictionary<string, string> metadata)
    {
        var parameters = JcampParameters.FromValues(metadata);
        double Resolve(string expression, double fixedSeconds, string label)
        {
            if (string.IsNullOrWhiteSpace(expression)) return fixedSeconds * 1000;
            var compact = expression.Replace(" ", "");
            if (!Expression().IsMatch(compact))
                throw new ArgumentException($"{label}: usa sumas o restas de D, P o números, por ejemplo D20-P30+D16.");
            double total = 0;
            foreach (Match term in Term().Matches(compact))
            {
                double sign = term.Groups["sign"].Value == "-" ? -1 : 1;
                double value;
                if (term.Groups["kind"].Success)
                {
                    var kind = term.Groups["kind"].Value.ToUpperInvariant();
                    var index = int.Parse(term.Groups["index"].Value, CultureInfo.InvariantCulture);
                    var raw = parameters.ArrayValue(kind, index)
                        ?? throw new ArgumentException($"{label}: falta {kind}{index} en los acqus importados.");
                    value = kind == "D" ? raw * 1000 : raw / 1000;
                }
                else value = double.Parse(term.Groups["number"].Value, CultureInfo.InvariantCulture);
                total += sign * value;
            }
            return total;
        }
        return (Resolve(entry.SmallDeltaExpression, entry.SmallDelta, "δ por lóbulo"),
            Resolve(entry.DeltaExpression, entry.Delta, "Δ efectiva"),
            Resolve(entry.GapExpression, entry.Tau, "Separación BPP"));
    }

    [GeneratedRegex(@"^[+-]?(?:[DdPp]\d+|\d+(?:\.\d+)?)(?:[+-](?:[DdPp]\d+|\d+(?:\.\d+)?))*$")]
    private static partial Regex Expression();

    [GeneratedRegex(@"(?<sign>[+-]?)(?:(?<kind>[DdPp])(?<index>\d+)|(?<number>\d+(?:\.\d+)?))")]
    private static partial Regex Term();
}
