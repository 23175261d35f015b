namespace PelbeTor.Desktop;

/// <summary>
/// Messages of the diffusion-correction step (WorkspaceViewModel.ApplyDiffusionCorrections) in
/// the interface language, looked up by key; an unknown key is returned as it is.
/// </summary>
internal static class L
{
    /// <summary>
    /// Keys compare ordinally, so a lookup must match case and spelling exactly. Each entry holds
    /// the Spanish text first and the English text second. Only the InsufficientData entry has
    /// placeholders, and it must be read through Format.
    /// </summary>
    private static readonly Dictionary<string, (string Es, string En)> Texts = new(StringComparer.Ordinal)
    {
        ["ChooseRampForCorrections"] = ("Elige una sola rampa antes de aplicar correcciones de temperatura o patrón interno.", "Choose a single ramp before applying temperature or internal-standard corrections."),
        ["ChooseInternalStandard"] = ("Elige la resonancia del patrón interno.", "Choose the internal-standard resonance."),
        ["InternalStandardScopeChanged"] = ("El patrón interno debe pertenecer a la misma rampa que la resonancia analizada.", "The internal standard must belong to the same ramp as the analysed resonance."),
        ["InternalStandardUnknown"] = ("La definición del patrón interno no está en el catálogo.", "The internal-standard definition is not in the catalogue."),
        ["InternalStandardIncompatible"] = ("El patrón interno no es compatible con el núcleo o el disolvente declarados.", "The internal standard is not compatible with the declared nucleus or solvent."),
        ["InternalStandardInsufficientData"] = ("El patrón interno no tiene datos suficientes: {0} puntos, R² = {1}. Se necesitan al menos 4 gradientes distintos y R² ≥ 0.98.", "The internal standard has insufficient data: {0} points, R² = {1}. At least 4 distinct gradients and R² ≥ 0.98 are required."),
        ["InternalStandardShiftLabel"] = ("señal a", "signal at"),
        ["InternalStandardDForStandard"] = ("; D del patrón =", "; standard D ="),
        ["InternalStandardDForStandardSuffix"] = (" m²/s", " m²/s"),
        ["InternalStandardNote"] = ("D corregido con el patrón interno medido en la misma rampa.", "D corrected with the internal standard measured in the same ramp."),
        ["InternalStandardMethod"] = ("Corrección por patrón interno", "Internal-standard correction"),
        ["TemperatureSuffix"] = (" · corrección de temperatura", " · temperature correction"),
    };

    /// <summary>
    /// Only the language "en" selects English; any other value, including an empty one, gets
    /// Spanish. An unknown key comes back as the key itself, so a misspelt key shows up on screen
    /// instead of throwing.
    /// </summary>
    public static string Get(string key) =>
        Texts.TryGetValue(key, out var text) ? (PelbeTor.Core.UiText.Language == "en" ? text.En : text.Es) : key;

    /// <summary>
    /// Formatting uses UiText.Culture, so the R² value follows the interface's decimal separator.
    /// string.Format throws if a placeholder index has no argument. For an unknown key, the key
    /// itself becomes the format string.
    /// </summary>
    public static string Format(string key, params object?[] arguments) =>
        string.Format(PelbeTor.Core.UiText.Culture, Get(key), arguments);
}

/// <summary>Diffusion protocols whose attenuation components are linked to a physical D.</summary>
internal static class DiffusionProtocolRegistry
{
    /// <summary>The protocol of the legacy engine: Stejskal–Tanner attenuation of a pulsed-gradient echo.</summary>
    public const string CanonicalId = "stejskal-tanner-pgse";

    /// <summary>
    /// Both languages get the same label. Any id other than CanonicalId is returned unchanged as
    /// its own label.
    /// </summary>
    public static string Label(string id, string language) => id == CanonicalId
        ? (language == "en" ? "Stejskal–Tanner (PGSE)" : "Stejskal–Tanner (PGSE)")
        : id;
}
