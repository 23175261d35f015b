/*
 * Describe builds the kinetic review as a list of Spanish or English lines, adding the optional
 * lines (D, k, correlation, failed controls, review notice) only when their value is present or
 * their flag is set, and joins the lines with newlines.
 */
using System.Globalization;

namespace PelbeTor.Core;

public static partial class SampleKinetics
{
    /// <summary>Plain-text account of a kinetic review: fit status, D and k with their meaning, and the open controls.</summary>
    public static string Describe(SampleKineticResult result, string language)
    {
        ArgumentNullException.ThrowIfNull(result);
        bool es = language == "es";
        // Invariant culture keeps a point as the decimal separator whatever the user's locale, so
        // the text reads the same everywhere.
        var c = CultureInfo.InvariantCulture;
        var m = result.LogModel;
        var lines = new List<string>
        {
            (es ? "Cinética de muestra (" : "Sample kinetics (") + result.Engine + ")" + (result.SyntheticQaOnly ? " · SYNTHETIC QA" : ""),
            (es ? "Ajuste: " : "Fit: ") + m.Status + (result.NumericalConverged is bool converged ? (converged ? (es ? " · convergido" : " · converged") : (es ? " · sin convergencia" : " · not converged")) : ""),
            m.Equation
        };
        // With G4, a D of 2.345678e-10 prints as "2.346E-10 m²/s". G format switches to exponent
        // notation for values this small.
        if (m.MeasuredDiffusionM2PerSecond is double d) lines.Add((es ? "D medido: " : "Measured D: ") + d.ToString("G4", c) + " m²/s");
        if (m.ApparentResponseDecayPerSecond is double k) lines.Add((es ? "k aparente de respuesta: " : "Apparent response k: ") + k.ToString("G4", c) + " s⁻¹");
        lines.Add((es ? "Estacionariedad: " : "Stationarity: ") + result.StationarityStatus + " · " + (es ? "confusión b–t: " : "b–t confounding: ") + result.BTimeConfoundingStatus
            + (result.BTimeCorrelation is double r ? " (r = " + r.ToString("G3", c) + ")" : ""));
        lines.Add((es ? "Ruido: " : "Noise: ") + m.NoiseCompatibilityStatus);
        // Failed control names are joined as they are stored and are not translated.
        if (m.FailedControls.Length > 0) lines.Add((es ? "Controles no superados: " : "Failed controls: ") + string.Join(", ", m.FailedControls));
        if (result.RequiresReview) lines.Add(es ? "Requiere revisión; no es validación experimental ni atribución química." : "Requires review; not experimental validation or chemical attribution.");
        // Warnings are appended verbatim, each on its own line and in whatever language they were
        // written in.
        lines.AddRange(result.Warnings);
        // The lines are joined with a bare "\n", not Environment.NewLine, so the output is
        // identical on every platform.
        return string.Join("\n", lines);
    }
}
