/*
 * Carries a log-attenuation fit result for JSON output: per-point records, I₀ and B0Si, baseline
 * and selected statistics, and the selection settings. Notice is computed from NoiseSelection, so
 * attaching a noise selection switches the caveat text as well as adding a block to the JSON.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class LogFitResult
{
    public string Version { get; set; } = "log-attenuation-ols-selection-v1";
    /// <summary>
    /// When null, the property is left out of the JSON and Notice gives the R²-selection text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LogNoiseSelection? NoiseSelection { get; set; }
    public LogFitPoint[] Points { get; set; } = [];
    public double? I0 { get; set; }
    public double? B0Si { get; set; }
    public LogFitStatistics? Baseline { get; set; }

    public LogFitStatistics? Selected { get; set; }

    public string Mode { get; set; } = "all-valid";
    public int Candidates { get; set; }
    public string Search { get; set; } = "Sin eliminación adicional";
    public string Notice => NoiseSelection is null
        ? "OLS de ln(I/I₀) con intercepto libre. I₀ es la primera intensidad positiva a b mínimo, no una medida extrapolada a b=0. D=-pendiente. La selección por R² es exploratoria y sesga el ajuste; el error OLS no incluye esa selección, calibración ni convección. Los originales y las inversiones conservan todos los puntos."
        : "OLS de ln(I/I₀) sobre intensidades originales: el fondo espectral sólo interviene en S/R. Selección por ruido independiente de R². El error estándar OLS condicional no incluye incertidumbre de selección, calibración ni convección. La inversión no cambia.";
    /// <summary>
    /// Same values as the LogSelectionPolicy defaults, so Validate accepts them.
    /// </summary>
    public LogSelectionPolicy Policy { get; set; } = new(6, .2, .8, 50_000);
}
