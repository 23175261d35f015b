/*
 * Turns a free-text solvent header and a temperature in kelvin into a SolventViscosityEstimate
 * whose viscosity is either a model value or null, always with an evidence string. Estimate
 * normalises the header to an uppercase key and switches on known aliases. Heavy water returns
 * early through HeavyWaterViscosity. Every other known solvent goes to one curve in a shared JSON
 * catalog, read from an embedded resource and parsed once on first use. Unknown headers and
 * temperatures outside a curve's range give a null viscosity rather than an extrapolated one.
 */
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core.Analysis;

/// <summary>Temperature-dependent viscosity of a solvent, with its evidence.
/// This is a model of the solvent — not a measurement of the solution and not an
/// apparent viscosity of an unknown sample.</summary>
public sealed record SolventViscosityEstimate(
    string SolventHeader,
    string? ModelId,
    double TemperatureKelvin,
    double? MilliPascalSeconds,
    bool DeuteratedAnalogue,
    string Evidence)
{
    /// <summary>
    /// Density and pressure are set only on the heavy-water branch that returns a value; every
    /// other path leaves them null and PressureAssumed false.
    /// </summary>
    public double? DensityKgPerCubicMeter { get; init; }
    public double? PressureMegaPascal { get; init; }
    public bool PressureAssumed { get; init; }
}

public static partial class SolventViscosity
{
    /// <summary>
    /// Lazy defers parsing until the first catalog lookup, and every later call reuses the same
    /// parsed document.
    /// </summary>
    static readonly Lazy<JsonDocument> Catalog = new(() => JsonDocument.Parse(
        Assembly.GetExecutingAssembly().GetManifestResourceStream("PelbeTor.SolventViscosity.json")!));

    /// <summary>Map a bracketed DOSY header component (e.g. "CDCl3", "<D2O>",
    /// "<CHLOROFORM-d>") to a known solvent viscosity. Returns a null Milli-Pascal
    /// second value with an evidence string when no verified model covers the
    /// header and temperature; never returns a fabricated viscosity.</summary>
    public static SolventViscosityEstimate Estimate(string header, double temperature)
    {
        // FormKC folds compatibility forms such as subscript digits, so "CDCl₃" becomes "CDCl3"
        // before matching.
        var key = header.Normalize(NormalizationForm.FormKC).Trim();
        // Only one outer pair is removed, and only when both brackets are present: "<D2O>" becomes
        // "D2O", while "<D2O" stays unchanged.
        if (key.StartsWith("<", StringComparison.Ordinal) && key.EndsWith(">", StringComparison.Ordinal))
            key = key[1..^1];
        // Drops whitespace, underscores and three dash characters, then uppercases: "chloroform-d"
        // becomes "CHLOROFORMD". Accented letters survive, which is why accented aliases appear in
        // the cases.
        key = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_' && c != '–' && c != '−').ToArray())
            .ToUpperInvariant();
        bool deuterated;
        string? id;
        // Each alias maps to a catalog curve id plus a flag saying whether the header named a
        // deuterated form of that solvent.
        switch (key)
        {
            case "CDCL3" or "CHLOROFORMD": (id, deuterated) = ("Chloroform", true); break;
            case "CHCL3" or "CHLOROFORM" or "CLOROFORMO": (id, deuterated) = ("Chloroform", false); break;
            case "CD3CN" or "ACETONITRILED3": (id, deuterated) = ("Acetonitrile", true); break;
            case "CH3CN" or "ACETONITRILE" or "ACETONITRILO" or "MECN": (id, deuterated) = ("Acetonitrile", false); break;
            case "C6D6" or "BENZENED6": (id, deuterated) = ("Benzene", true); break;
            case "C6H6" or "BENZENE" or "BENCENO": (id, deuterated) = ("Benzene", false); break;
            case "CD2CL2" or "DICHLOROMETHANED2": (id, deuterated) = ("Dichloromethane", true); break;
            case "CH2CL2" or "DICHLOROMETHANE" or "DICLOROMETANO" or "DCM": (id, deuterated) = ("Dichloromethane", false); break;
            case "ET2OD10" or "DIETHYLETHERD10": (id, deuterated) = ("DiethylEther", true); break;
            case "DIETHYLETHER" or "DIETHYLOXIDE" or "ET2O" or "ÉTERDIETÍLICO" or "ETERDIETILICO": (id, deuterated) = ("DiethylEther", false); break;
            case "DMFD7": (id, deuterated) = ("DMF", true); break;
            case "DIMETHYLFORMAMIDE" or "DMF": (id, deuterated) = ("DMF", false); break;
            case "DMSOD6": (id, deuterated) = ("DMSO", true); break;
            case "DMSO" or "DIMETHYLSULFOXIDE": (id, deuterated) = ("DMSO", false); break;
            case "CD3OD" or "CD3OH" or "METHANOLD4" or "MEOD": (id, deuterated) = ("Methanol", true); break;
            case "CH3OH" or "MEOH" or "METANOL" or "METHANOL": (id, deuterated) = ("Methanol", false); break;
            case "THFD8": (id, deuterated) = ("THF", true); break;
            case "TETRAHYDROFURAN" or "THF": (id, deuterated) = ("THF", false); break;
            case "C7D8" or "TOLUENED8": (id, deuterated) = ("Toluene", true); break;
            case "C7H8" or "TOLUENE" or "TOLUENO": (id, deuterated) = ("Toluene", false); break;
            case "D2O" or "HEAVYWATER" or "DEUTERATEDWATER" or "AGUADEUTERADA" or "DEUTERIUMOXIDE":
                var heavyEvidence = "D₂O puro · IAPWS R17-20; densidad IAPWS R16-17(2018) · presión ambiental supuesta: " +
                                    0.101325.ToString(CultureInfo.InvariantCulture) +
                                    " MPa · intervalo 277–373 K. Estimación del disolvente, no medida de la solución. No se sustituye por H₂O. Fuentes: https://iapws.org/technical-guidance/release/D2Ovisc; https://iapws.org/technical-guidance/release/Heavy";
                // Heavy water has a dedicated model instead of a curve from the catalog, so it
                // returns here with DeuteratedAnalogue false and never reaches the catalog lookup.
                var heavy = HeavyWaterViscosity.Estimate(temperature);
                // A null predicted value says the temperature is outside the validated
                // window or no liquid D2O root exists; do not rewrite it as a cap, the
                // nearest neighbouring solvent or normal water.
                return heavy is null
                    ? new SolventViscosityEstimate(header, "IAPWS-D2O-ambient-2020", temperature, null,
                        false,
                        "Fuera del intervalo 277–373 K o sin raíz líquida verificable; no se extrapola. " + heavyEvidence)
                    : new SolventViscosityEstimate(header, "IAPWS-D2O-ambient-2020", temperature,
                        heavy.MilliPascalSeconds, false, heavyEvidence)
                    {
                        DensityKgPerCubicMeter = heavy.DensityKgPerCubicMeter,
                        PressureMegaPascal = heavy.PressureMegaPascal,
                        PressureAssumed = true
                    };
            default: (id, deuterated) = (null, false); break;
        }
        // An unrecognised header returns with both ModelId and viscosity null.
        if (id is null)
            return new SolventViscosityEstimate(header, null, temperature, null, false,
                "No hay curva verificada para este disolvente/mezcla. Introduzca η medida o una aproximación documentada; no se sustituye un isótopo o una mezcla por otro líquido.");
        // One correlation per analogue: a deuterated solvent is approximated by its
        // non-deuterated analogue and flagged as such.
        var curve = Catalog.Value.RootElement.GetProperty("curves").EnumerateArray()
            .Single(c => c.GetProperty("id").GetString() == id);
        // The Single call above throws unless the catalog holds exactly one curve with this id.
        // The evidence is built before the range check so that out-of-range results still cite
        // their curve.
        var evidence = $"Chemical Properties Handbook (1999), registro {curve.GetProperty("record")}; PDF SHA-256 {curve.GetProperty("pdfSha256").GetString()}. " +
            "log10(η/cP)=A+B/T+CT+DT²; T en K. " +
            (deuterated ? "Aproximación con el análogo puro NO deuterado; " : "Disolvente puro; ") +
            "no es una medida de la solución ni incluye concentración.";
        // GetProperty and GetDouble throw if a coefficient or bound is missing or is not a number.
        double Value(string name) => curve.GetProperty(name).GetDouble();
        // The IsFinite test is needed because comparisons with NaN are false, so NaN would
        // otherwise pass the range check. Both bounds are inclusive.
        if (!double.IsFinite(temperature) || temperature < Value("minimumKelvin") || temperature > Value("maximumKelvin"))
            return new SolventViscosityEstimate(header, id, temperature, null, deuterated,
                $"Fuera del intervalo {Value("minimumKelvin")}–{Value("maximumKelvin")} K; no se extrapola. {evidence}");
        // The curve gives log10 of viscosity in centipoise, and 1 cP equals 1 mPa·s, so no unit
        // conversion is needed. For example, with A=−1, B=300 and C=D=0 at T=300 K, the exponent
        // is −1+1=0, giving 1 cP.
        var centipoise = Math.Pow(10.0, Value("a") + Value("b") / temperature + Value("c") * temperature + Value("d") * temperature * temperature);
        return new SolventViscosityEstimate(header, id, temperature, centipoise, deuterated, evidence);
    }
}
