/*
 * Holds a diffusion coefficient estimated from one control measurement, along with the values and
 * warnings that came with it, and renders it as English or Spanish text. A link record pairs a
 * result with a folder. A revision record pairs a result with one FlowAudit for the source and one
 * for the control.
 */
using System.Globalization;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Diffusion estimated from one control measurement extracted with a coefficient obtained elsewhere.</summary>
public sealed record ControlDiffusionResult(string Schema, DateTimeOffset CreatedUtc,
    string SourceKey, string SourceRoot, string ControlRoot, string Signal, double SourcePpm, double ControlPpm, string Confirmation,
    double HalfWidthPpm, double ReferenceTemperatureK, double DMeasured, double DAtReference,
    double Rmse, double LeaveOutMinimum, double LeaveOutMaximum, double ExtractionSensitivity,
    ControlDiffusionRow[] Ramps, string[] Warnings)
{
    /// <summary>
    /// Schema identifier string for this record. Nothing here compares it with the Schema property.
    /// </summary>
    public const string CurrentSchema = "resinatonce.control-d.v1";
    /// <summary>
    /// These four flags are computed as false for every instance, and the constructor cannot set
    /// them. They match the disclaimer in Text that no reference factor, distribution or mass
    /// change is applied.
    /// </summary>
    public bool ReferenceFactorApplied => false;
    public bool DistributionReconstructed => false;
    public bool MassRecalculated => false;
    public bool IndependentRecoveryFromConvection => false;
    /// <summary>Concise text for the D-value area.</summary>
    public string ValueText(string language)
    {
        // Any value other than exactly "es" selects English, including "ES" or an empty string,
        // because the comparison is case-sensitive.
        var en = language != "es";
        // The es-ES culture writes a decimal comma, so 1.2345 renders as "1,2345".
        var c = CultureInfo.GetCultureInfo(en ? "en-US" : "es-ES");
        // D values are printed in units of 10⁻⁹ m²/s with five significant digits, so 0.123456
        // becomes "0.12346".
        return $"{Signal} · D = {DMeasured.ToString("G5", c)} ×10⁻⁹ m²/s\n" +
               $"D({ReferenceTemperatureK.ToString("G5", c)} K) ≈ {DAtReference.ToString("G5", c)} ×10⁻⁹ m²/s";
    }
    /// <summary>
    /// Builds the longer report, using six significant digits for D and up to four decimals for ppm
    /// (4.70001 prints as "4.7"). Warnings go last, one per line; an empty array leaves a trailing
    /// newline.
    /// </summary>
    public string Text(string language)
    {
        var en = language != "es"; var c = CultureInfo.GetCultureInfo(en ? "en-US" : "es-ES");
        return (en
            ? "CONTROL-BASED D · provisional estimate, not correction of the convection signal"
            : "D BASADO EN MEDIDA CONTROL · estimación provisional, no corrección de la señal con convección") +
            $"\n{Signal} · {SourcePpm.ToString("0.####", c)} ppm → {ControlPpm.ToString("0.####", c)} ppm" +
            $"\nD = {DMeasured.ToString("G6", c)} ×10⁻⁹ m²/s; D({ReferenceTemperatureK.ToString("G6", c)} K) ≈ {DAtReference.ToString("G6", c)} ×10⁻⁹ m²/s" +
            (en ? "\nCoefficient source: " : "\nOrigen del coeficiente: ") + ControlRoot +
            (en ? "\nReviewed measurement: " : "\nMedida evaluada: ") + SourceRoot +
            (en ? "\nHeld-out ramp (sensitivity, NOT CI): " : "\nRampa retirada (sensibilidad, NO IC): ") +
            LeaveOutMinimum.ToString("G6", c) + "–" + LeaveOutMaximum.ToString("G6", c) + " ×10⁻⁹ m²/s" +
            (en
                ? "\nJoint Re + Im fit; independent complex amplitude per ramp. Approximate Tref/T normalization, without viscosity temperature dependence. No internal-reference factor. Does not modify Rh, Mw, Mn, Đ, components or distributions. Molecular tables retain their original provenance; they are not corrected results using this D."
                : "\nAjuste conjunto Re + Im; amplitud compleja independiente por rampa. Normalización Tref/T aproximada, sin dependencia térmica de viscosidad. Sin factor de referencia interna. No modifica Rh, Mw, Mn, Đ, componentes ni distribuciones. Las tablas moleculares conservan su procedencia original; no son resultados corregidos con este D.") +
            "\n" + string.Join("\n", Warnings);
    }
}
/// <summary>Incorporated control result with its own folder.</summary>
public sealed record ControlDiffusionLink(string Folder, ControlDiffusionResult Result);

public sealed record ControlDiffusionRevision(ControlDiffusionResult Result, FlowAudit Source, FlowAudit Control);
