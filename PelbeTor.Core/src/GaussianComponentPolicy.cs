/*
 * Enforces the bounds for the Gaussian component maximum: IsValid checks an inclusive 1–64 range,
 * Validate throws when that check fails, and Describe returns fixed summary text.
 */
namespace PelbeTor.Core;

/// <summary>
/// Product decision record: the automatic maximum is 10 and advanced configuration reaches 64.
/// User input is never silently trimmed, normalized, or replaced.
/// </summary>
public static class GaussianComponentPolicy
{
    public const int DefaultMaximum = 10;
    public const int SupportedMaximum = 64;

    /// <summary>
    /// Both ends are inclusive, so 1 and 64 pass while 0, negatives and 65 fail.
    /// </summary>
    public static bool IsValid(int maximum) => maximum >= 1 && maximum <= SupportedMaximum;

    public static void Validate(int maximum)
    {
        if (!IsValid(maximum))
        {
            // The exception carries the rejected value itself, so out-of-range input is reported
            // to the caller rather than clamped.
            throw new ArgumentOutOfRangeException(nameof(maximum), maximum,
                ReferenceText.Pick(
                    $"El máximo de gaussianas debe estar entre 1 y {SupportedMaximum}; la selección automática usa sólo modos respaldados por los datos, sin forzar el máximo.",
                    $"Gaussian component maximum must be 1–{SupportedMaximum}; automatic selection uses only supported modes, not the requested maximum."));
        }
    }

    /// <summary>
    /// Only the exact string "es" selects Spanish; any other value, including null or "ES", yields
    /// English.
    /// </summary>
    public static string Describe(string language)
        => language == "es"
            ? $"Selección automática hasta {DefaultMaximum} gaussianas por defecto; máximo configurable de 1 a {SupportedMaximum} en avanzado. Sólo se separan modos con soporte en los datos; no se fuerza el máximo ni se identifica el número de especies. Los valores guardados se conservan."
            : $"Automatic selection up to {DefaultMaximum} Gaussians by default; advanced maximum configurable from 1 to {SupportedMaximum}. Only data-supported modes are separated; the maximum is not forced and is not a species count. Stored values are preserved.";
}
