/*
 * Holds a set of mass calibration lines with their cited sources and identifies the set by a
 * SHA-256 hash of its JSON form. The built-in set is built once from MolecularCalibration's
 * coefficients and mass domains, with three profiles that each cite one source by id. Profile
 * picks a line by method and curve, and SourcesFor turns a line's source ids into source records.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// Calibration lines the mass engine may use, with their sources. The built-in catalogue holds the
/// PS and PPG high-dilution lines and the common PS-derived concentration model that
/// MolecularCalibration.Coefficients and Domain define; its hash identifies the catalogue a result
/// was computed with.
/// </summary>
public sealed class MolecularMassCatalog
{
    public IReadOnlyList<MolecularMassCalibration> Profiles { get; }
    public IReadOnlyList<MolecularMassSource> Sources { get; }
    public string CatalogSha256 { get; }

    public MolecularMassCatalog(IReadOnlyList<MolecularMassCalibration> profiles, IReadOnlyList<MolecularMassSource> sources)
    {
        Profiles = profiles; Sources = sources;
        // The hash covers both lists serialized together with JsonDefaults.Options, so any change
        // to a profile, a source or the list order gives a different hash.
        CatalogSha256 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { profiles, sources }, JsonDefaults.Options)));
    }

    /// <summary>
    /// Built once, when the type is initialized.
    /// </summary>
    public static MolecularMassCatalog BuiltIn { get; } = CreateBuiltIn();

    public MolecularMassCalibration Profile(MolecularMassMethod method, MolecularMassCurve curve)
    {
        // A high-dilution lookup needs a concrete curve, so Unspecified is rejected with its own
        // message instead of being reported as a missing calibration.
        if (method == MolecularMassMethod.HighDilution && curve == MolecularMassCurve.Unspecified)
            throw new ArgumentException("Selecciona la curva de alta dilución (PS o PPG).");
        // The curve only matters for high dilution. Any other method is looked up under
        // Unspecified, so ConcentrationEmpirical with Polystyrene still finds the empirical line.
        var key = method == MolecularMassMethod.HighDilution ? curve : MolecularMassCurve.Unspecified;
        // The first match wins if two profiles share a key, and no match throws.
        return Profiles.FirstOrDefault(p => p.Method == method && p.Curve == key)
            ?? throw new ArgumentException($"El catálogo no contiene una calibración para {method}/{curve}.");
    }

    /// <summary>
    /// The result follows the order of Sources, not of SourceIds, and ids with no matching source
    /// are left out.
    /// </summary>
    public List<MolecularMassSource> SourcesFor(MolecularMassCalibration profile) =>
        Sources.Where(s => profile.SourceIds.Contains(s.Id)).ToList();

    private static MolecularMassCatalog CreateBuiltIn()
    {
        // Slope, intercept and numerical mass range come from MolecularCalibration for the model
        // key and concentration flag, so the catalogue and that class use the same numbers.
        MolecularMassCalibration Line(MolecularMassMethod method, MolecularMassCurve curve, string model, bool concentration, string label, string conditions, string source)
        {
            var (slope, intercept) = MolecularCalibration.Coefficients(model, concentration);
            var (min, max) = MolecularCalibration.Domain(model, concentration);
            return new(method, curve, label, slope, intercept, min, max, conditions, [source]);
        }
        var profiles = new[]
        {
            Line(MolecularMassMethod.HighDilution, MolecularMassCurve.Polystyrene, "ps", false, "PS alta dilución",
                "Curva PS de alta dilución: log10(Dη)=−0,5682 log10(M)−1,775. Sólo para dilución alta; M aparente.", "builtin-ps-high-dilution"),
            Line(MolecularMassMethod.HighDilution, MolecularMassCurve.PolypropyleneGlycol, "ppg", false, "PPG alta dilución",
                "Curva PPG de alta dilución: log10(Dη)=−0,546 log10(M)−1,8882. Sólo para dilución alta; M aparente.", "builtin-ppg-high-dilution"),
            Line(MolecularMassMethod.ConcentrationEmpirical, MolecularMassCurve.Unspecified, "empirical", false, "Modelo empírico común de concentración (PS)",
                "ln(Dη∞)=−1,2606 log10(M)−4,3142; Dη(c)=Dη∞ exp[k(M) C^ν], C=m_soluto/m_disolvente. Desarrollado con PS; su transferencia a otras familias no está validada.", "builtin-concentration-empirical")
        };
        // Each source copies Conditions from the profile at the same index, so this order must
        // match the profiles array.
        var sources = new[]
        {
            new MolecularMassSource { Id = "builtin-ps-high-dilution", Title = "PS high-dilution calibration line (built-in)", Conditions = profiles[0].Conditions, Verification = "Built-in coefficients of MolecularCalibration; no local source file." },
            new MolecularMassSource { Id = "builtin-ppg-high-dilution", Title = "PPG high-dilution calibration line (built-in)", Conditions = profiles[1].Conditions, Verification = "Built-in coefficients of MolecularCalibration; no local source file." },
            new MolecularMassSource { Id = "builtin-concentration-empirical", Title = "Common PS-derived concentration model (built-in)", Conditions = profiles[2].Conditions, Verification = "Built-in coefficients of MolecularCalibration; no local source file." }
        };
        return new MolecularMassCatalog(profiles, sources);
    }
}
