/*
 * Holds a fixed catalogue of NMR calibration references, silyl standards and residual solvent
 * signals, each with chemical shifts, a search window in ppm, an optional radius in ångström and
 * paired Spanish and English evidence and conditions text. The catalogue is built once into a
 * read-only list when the static class is first used, and its text properties choose a language
 * variant through ReferenceText.Pick whenever they are read. NormalizeSolvent maps free-form
 * solvent names to the canonical spellings stored in each entry's Solvents array, so the two can
 * be compared directly. ReferenceFrame pairs acquisition settings with a spectrum and derives an
 * encoding value from either an explicit b value or the gradient percentage, and
 * ReferenceInputHash pairs a path with its SHA-256 digest.
 */
namespace PelbeTor.Core;

/// <summary>
/// Internal calibration references embedded with the software. They provide
/// distance anchors only; they never claim to identify silicones, water, or a
/// chemical structure.
/// </summary>
public sealed record InternalReferenceDefinition(
    string Id,
    string Name,
    string Identity,
    string[] Solvents,
    double[] ShiftsPpm,
    double SearchRadiusPpm,
    double? RadiusAngstrom,
    string EvidenceEs,
    string EvidenceEn,
    string ConditionsEs,
    string ConditionsEn,
    string[] Sources,
    bool LaboratoryValue = false)
{
    /// <summary>
    /// Both properties resolve on every read rather than at construction, so the text follows
    /// whatever ReferenceText.Pick selects at that moment.
    /// </summary>
    public string Evidence => ReferenceText.Pick(EvidenceEs, EvidenceEn);
    public string Conditions => ReferenceText.Pick(ConditionsEs, ConditionsEn);

    /// <summary>
    /// Only the entry whose Id is exactly "ttms-lab" gets a localized name; the comparison is
    /// ordinal and case-sensitive, and every other entry shows Name unchanged.
    /// </summary>
    public string DisplayName => Id == "ttms-lab"
        ? ReferenceText.Pick("TTMS · laboratorio", "TTMS · laboratory")
        : Name;
    /// <summary>
    /// For "ttms-lab" the second Pick argument is the stored Identity, which already holds the
    /// English confirmation request, so only the Spanish wording is supplied here.
    /// </summary>
    public string IdentityDisplay => Id == "ttms-lab"
        ? ReferenceText.Pick("TTMS: confirme nombre químico completo / frasco / CAS", Identity)
        : Identity;
    /// <summary>
    /// A null radius shows a dash; otherwise at most two decimals are printed in UiText.Culture, so
    /// 3.65 appears as 3.65 or 3,65 depending on that culture, and 2.5 appears as 2.5.
    /// </summary>
    public string RadiusDisplay => RadiusAngstrom ==
        null ? "—" : RadiusAngstrom.Value.ToString("0.##", UiText.Culture);
    /// <summary>
    /// Solvents are joined with a comma and a space in stored order, for example the TMS entry
    /// lists all seven of its solvents.
    /// </summary>
    public string SolventDisplay => string.Join(", ", Solvents);
    /// <summary>
    /// Both TTMS entries replace their single stored shift with a fixed window label: the shift
    /// 0.175 plus or minus the 0.225 search radius spans −0.05 to 0.40, which matches the label.
    /// Every other entry formats each shift with up to two decimals and joins them with " / ", so
    /// THF-d8 shows "3.58 / 1.73".
    /// </summary>
    public string ShiftDisplay => Id is "ttms-lab" or "ttms-si"
        ? ReferenceText.Pick("−0,05…0,40 (buscar)", "−0.05…0.40 (search)")
        : string.Join(" / ", ShiftsPpm.Select(
            static x => x.ToString("0.##", UiText.Culture)));
}

/// <summary>Versioned literature-backed references selected internally.</summary>
public static class InternalReferenceCatalogue
{
    public const string Version = "references-2026-09-17.v1";
    /// <summary>
    /// These source constants are shared by several entries' Sources arrays, so editing one changes
    /// the citation for every entry that uses it; CilSource backs the residual-solvent entries as
    /// well as TSP-d4, DSS and the chloroform entry.
    /// </summary>
    public const string CilSource =
        "https://www.ukisotope.com/wp-content/uploads/2022/11/TPI-NMR-Solvent-Data-Chart.pdf";
    public const string TtmsOSource =
        "https://doi.org/10.1039/D1SC02940A";
    public const string TtmsSiSource =
        "https://doi.org/10.3390/inorganics5020039";
    public const string TmsSource =
        "https://doi.org/10.1016/j.scp.2025.102070";
    public const string TspSource =
        "https://doi.org/10.1021/ac980989w";

    /// <summary>
    /// Initialized once with the class, so every caller receives the same list and the same entry
    /// instances; entries appear in Build order, silyl standards first and residual solvents last.
    /// </summary>
    public static IReadOnlyList<InternalReferenceDefinition> All { get; } = Build();

    /// <summary>
    /// A null radius means no radius is asserted for that reference, and LaboratoryValue marks the
    /// two entries whose radius comes from the user, "ttms-lab" and "cdcl3". The two TTMS entries
    /// share shift and window but differ in solvent and radius, 3.65 in CDCl3 versus 3.5 in C6D12.
    /// Residual solvents go through the Solvent helper, which fills in a null radius, the shared
    /// evidence text and the single solvent source.
    /// </summary>
    static InternalReferenceDefinition[] Build() => [
        new(
            "ttms-lab", "TTMS · laboratory",
            "TTMS: confirm full chemical name / bottle / CAS",
            ["CDCl3"], [0.175], 0.225, 3.65,
            "Protocolo de laboratorio; identidad pendiente",
            "Laboratory protocol; identity not specified",
            "Rh aportado por el usuario. Ventana exploratoria −0,05 a 0,40 " +
                "ppm, no asignación química. TTMS puede designar silanos y " +
                "siloxanos distintos. Confirme el frasco y descarte señales " +
                "de la resina.",
            "User-supplied Rh. Exploratory −0.05 to 0.40 ppm window, not a " +
                "chemical assignment. TTMS can mean different silanes and " +
                "siloxanes. Confirm the bottle and exclude resin signals.",
            [TtmsSiSource, TtmsOSource], LaboratoryValue: true),
        new(
            // Peer-reviewed aproximación (Inorganics 2017), distinta de TTMS-O.
            "ttms-si", "TTMS-Si", "Tetrakis(trimethylsilyl)silane · Si[Si(CH3)3]4",
            ["C6D12"], [0.175], 0.225, 3.5,
            "Rh aproximado publicado; no universal",
            "Published approximate Rh; not universal",
            "Inorganics 2017, tabla 3: aproximadamente 3,5 Å en C6D12 a 21 °C, " +
                "dependiente de la muestra. No sustituye al protocolo 3,65 Å en " +
                "CDCl3. Ventana de búsqueda exploratoria, no ppm certificado.",
            "Inorganics 2017, Table 3: about 3.5 Å in C6D12 at 21 °C, " +
                "sample-dependent. Does not replace the 3.65 Å CDCl3 protocol. " +
                "Exploratory search window, not certified ppm.",
            [TtmsSiSource]),
        new(
            // TTMS-O (Si[OSi(CH3)3]4). Referencia distinta; su D solo es aplicable
            // en DMSO-d6 a 298 K. No se infiere ningún Rh de él.
            "ttms-o", "TTMS-O", "Tetrakis(trimethylsilyloxy)silane · Si[OSi(CH3)3]4",
            ["DMSO-d6"], [0.09], 0.05, null,
            "D publicado; sin Rh transferible",
            "Published D; no transferable Rh",
            "Kleks et al. 2021: singlete 0,09 ppm; D = 0,3157 × 10⁻⁹ m²/s en " +
                "DMSO a 298 K (blanco, 350 µM). No es TTMS-Si. No se convierte " +
                "ese D en un radio universal ni se aplica a CDCl3.",
            "Kleks et al. 2021: 0.09 ppm singlet; D = 0.3157 × 10⁻⁹ m²/s in " +
                "DMSO at 298 K (350 µM blank). Not TTMS-Si. This D is not " +
                "converted to a universal radius or applied to CDCl3.",
            [TtmsOSource]),
        new(
            "tms", "TMS", "Tetramethylsilane · Si(CH3)4",
            ["CDCl3", "DMSO-d6", "C6D6", "CD2Cl2", "THF-d8", "acetone-d6", "toluene-d8"], [0],
            0.05, 2.5,
            "Rh aproximado asumido en bibliografía", "Approximate Rh assumed in literature",
            "Esfahani et al. 2025, ecuaciones 25–26: 2,5 Å como supuesto operativo " +
                "en su estudio de mezclas con TMS. No es un radio certificado para " +
                "cualquier matriz. El pico de 0 ppm no distingue TMS, TSP, DSS o " +
                "siliconas.",
            "Esfahani et al. 2025, equations 25–26: 2.5 Å is an operational " +
                "assumption in their TMS mixture study. Not a certified radius for " +
                "every matrix. A 0 ppm peak cannot distinguish TMS, TSP, DSS or " +
                "silicones.",
            [TmsSource, "https://doi.org/10.1016/j.molliq.2015.11.029"]),
        new(
            "tsp", "TSP-d4", "Sodium 3-(trimethylsilyl)propionate-2,2,3,3-d4",
            ["D2O"], [0], 0.05, null,
            "Rh sin validar en este catálogo",
            "Rh not validated in this catalogue",
            "Patrón de desplazamiento químico acuoso; no implica patrón de " +
                "difusión. Puede unirse a solutos: Jayawickrama y Larive 1999. " +
                "Calibre Rh o D en la matriz y temperatura de trabajo; no se " +
                "inventa un radio.",
            "Aqueous chemical-shift reference, not automatically a diffusion " +
                "standard. Solute binding was reported by Jayawickrama and Larive " +
                "(1999). Calibrate Rh or D in the working matrix and temperature; " +
                "no radius is invented.",
            [TspSource, CilSource]),
        new(
            "dss", "DSS", "Sodium 2,2-dimethyl-2-silapentane-5-sulfonate",
            ["D2O"], [0], 0.05, null,
            "Rh sin validar en este catálogo",
            "Rh not validated in this catalogue",
            "Señal próxima a 0 ppm indistinguible de otros sililos por posición. " +
                "Interacciones y concentración pueden modificar D (Morash et al. " +
                "2018). Necesita calibración en la matriz.",
            "Near-zero signal cannot be distinguished from other silyl standards " +
                "by position. Interactions and concentration can alter D (Morash et " +
                "al. 2018). Matrix-specific calibration is required.",
            ["https://doi.org/10.1007/s10858-018-0194-1", CilSource]),
        new(
            "cdcl3", "CDCl3 · CHCl3 residual",
            "Residual protonated chloroform (1H signal)",
            ["CDCl3"], [7.24], 0.1, 1.6,
            "Rh de laboratorio; ppm bibliográfico",
            "Laboratory Rh; literature ppm",
            "Rh = 1,60 Å aportado por el usuario, no certificado por CIL. CIL: 7,24 " +
                "ppm a 295 K; puede desplazarse con la muestra. Se observa CHCl3 " +
                "residual, no el CDCl3 completamente deuterado. Solapamiento aromático " +
                "y atenuación rápida requieren revisión.",
            "Rh = 1.60 Å supplied by the user, not certified by CIL. CIL: 7.24 ppm " +
                "at 295 K; sample-dependent shift. The signal is residual CHCl3, not " +
                "fully deuterated CDCl3. Review aromatic overlap and rapid attenuation.",
            [CilSource], LaboratoryValue: true),
        Solvent("d2o", "D2O · HDO", "HDO (exchangeable water proton)", "D2O",
            [4.80], 0.35),
        Solvent("dmso", "DMSO-d6", "Residual protonated DMSO", "DMSO-d6", [2.50], 0.07),
        Solvent("methanol", "CD3OD", "Residual methyl proton of methanol-d4",
            "CD3OD", [3.31], 0.07),
        Solvent("acetone", "Acetone-d6", "Residual protonated acetone", "acetone-d6",
            [2.05], 0.07),
        Solvent("acetonitrile", "CD3CN", "Residual protonated acetonitrile", "CD3CN",
            [1.94], 0.07),
        Solvent("benzene", "C6D6", "Residual protonated benzene", "C6D6", [7.16],
            0.07),
        Solvent("cyclohexane", "C6D12", "Residual protonated cyclohexane", "C6D12",
            [1.38], 0.07),
        Solvent("dichloromethane", "CD2Cl2", "Residual protonated dichloromethane",
            "CD2Cl2", [5.32], 0.07),
        Solvent("thf", "THF-d8", "Residual protonated THF", "THF-d8",
            [3.58, 1.73], 0.07),
        Solvent("dmf", "DMF-d7", "Residual protonated DMF", "DMF-d7",
            [8.03, 2.92, 2.75], 0.07),
        Solvent("toluene", "Toluene-d8", "Residual protonated toluene", "toluene-d8",
            [2.09, 7.09, 7.00, 6.98], 0.05)
    ];

    // A residual-solvent entry with documented shifts and no validated radius.
    static InternalReferenceDefinition Solvent(
        string id, string name, string identity, string solvent,
        double[] shifts, double window) => new(
            id, name, identity, [solvent], shifts, window, null,
            "Solo desplazamientos documentados; Rh pendiente",
            "Documented shifts only; Rh not established",
            "CIL, tabla de protones residuales (295 K). Ppm dependiente de " +
                "temperatura, matriz y pH. No confundir el disolvente residual " +
                "con agua u OH intercambiable. Sin Rh validado: identificación " +
                "orientativa, no corrección automática.",
            "CIL residual-proton table (295 K). Shifts depend on temperature, " +
                "matrix and pH. Do not confuse residual solvent with water or " +
                "exchangeable OH. No validated Rh: tentative identification, not " +
                "automatic correction.",
            [CilSource]);

    /// <summary>
    /// The input is trimmed, upper-cased with the invariant culture, and stripped of spaces,
    /// underscores and hyphens before matching, so " dmso-d6 " becomes "DMSOD6" and maps to
    /// "DMSO-d6", and "Chloroform-d" becomes "CHLOROFORMD" and maps to "CDCl3". Bare names such as
    /// "METHANOL" or "BENZENE" map to the deuterated solvent. Unrecognized input returns an empty
    /// string, while a null argument throws at Trim. The canonical results use the same mixed-case
    /// spellings as the catalogue entries, such as "acetone-d6" and "toluene-d8".
    /// </summary>
    public static string NormalizeSolvent(string value) => value.Trim()
        .ToUpperInvariant().Replace(" ", "").Replace("_", "").Replace("-", "") switch
    {
        "CDCL3" or "CHLOROFORM" or "CHLOROFORMD" => "CDCl3",
        "D2O" or "DEUTERIUMOXIDE" => "D2O",
        "DMSO" or "DMSOD6" => "DMSO-d6",
        "CD3OD" or "METHANOLD4" or "MEOD" or "METHANOL" => "CD3OD",
        "ACETONE" or "ACETONED6" => "acetone-d6",
        "CD3CN" or "ACETONITRILED3" or "ACETONITRILE" => "CD3CN",
        "C6D6" or "BENZENE" or "BENZENED6" => "C6D6",
        "C6D12" or "CYCLOHEXANE" or "CYCLOHEXANED12" => "C6D12",
        "CD2CL2" or "DICHLOROMETHANE" or "METHYLENECHLORIDE" => "CD2Cl2",
        "THFD8" or "THF" => "THF-d8",
        "DMFD7" or "DMF" => "DMF-d7",
        "TOLUENE" or "TOLUENED8" => "toluene-d8",
        _ => ""
    };
}

/// <summary>
/// Binds one acquisition's settings to its spectrum, with an optional explicit b value that
/// overrides the gradient-derived encoding.
/// </summary>
public sealed record ReferenceFrame(
    NumericExperimentInfo Acquisition,
    SpectrumData Spectrum)
{
    /// <summary>
    /// Explicit b value in s/mm²; when set, EncodingX returns it directly and the gradient
    /// percentage is ignored.
    /// </summary>
    public double? BSecondsPerSquareMillimeter { get; init; }
    /// <summary>
    /// Without a b value the gradient percentage is turned into a fraction and squared, so 50 %
    /// gives 0.25 and 100 % gives 1. A missing gradient is replaced by positive infinity, so the
    /// result is infinite rather than zero. The two branches give numbers on different scales,
    /// seconds per square millimetre versus a dimensionless squared fraction.
    /// </summary>
    public double EncodingX =>
        BSecondsPerSquareMillimeter ?? Math.Pow(
            (Acquisition.GradientPercent ?? double.PositiveInfinity) / 100.0, 2);
}

/// <summary>
/// Record equality compares both the path and the digest string, so the same file under another
/// path counts as a different input.
/// </summary>
public sealed record ReferenceInputHash(string Path, string Sha256);
