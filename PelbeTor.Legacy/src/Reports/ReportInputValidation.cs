/*
 * Computes a SHA-256 fingerprint of a trace's points and normalization, and checks before export
 * that a saved fit or diffusion result still matches the trace's current data. ResolveCalculation
 * picks the saved calculation for a diffusion result, first by reference, then by value and
 * conditions, then by the molecular-mass source scope. It hands the chosen calculation to
 * Verified, which compares signatures or falls back to ValidateTraceFit. ValidateTraceFit prefers
 * the stored signatures and only refits the points when no saved calculation is signed. Every
 * mismatch is reported as an InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PelbeTor.Core;

namespace PelbeTor.Desktop.Reports;

/// <summary>Provenance checks for immutable professional exports.</summary>
public static class ReportInputValidation
{
    private const string FitProvenanceLabel = "PelbeTor-fit-input-v2";

    /// <summary>
    /// The byte stream has a fixed order: the label, the point count, the normalization flag and
    /// its value, then per point the index, gradient, intensity, inclusion flag, optional b value
    /// and fingerprint. Doubles go in as raw bits, so any bit change alters the hash, even 0.0
    /// against -0.0. The result is 64 lowercase hex characters.
    /// </summary>
    public static string PointInputSignature(IReadOnlyList<DataPoint> points, double? normalizationIntensity)
    {
        ArgumentNullException.ThrowIfNull(points);
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
        {
            // The label is hashed first, so changing it changes every signature.
            writer.Write(FitProvenanceLabel);
            writer.Write(points.Count);
            // The presence flag comes before the optional value, so a missing normalization and a
            // present one never produce the same bytes.
            writer.Write(normalizationIntensity.HasValue);
            if (normalizationIntensity.HasValue) writer.Write(BitConverter.DoubleToInt64Bits(normalizationIntensity.Value));
            foreach (DataPoint point in points)
            {
                writer.Write(point.Index);
                writer.Write(BitConverter.DoubleToInt64Bits(point.GradientPercent));
                writer.Write(BitConverter.DoubleToInt64Bits(point.Intensity));
                writer.Write(point.Included);
                writer.Write(point.BValueSi.HasValue);
                if (point.BValueSi.HasValue) writer.Write(BitConverter.DoubleToInt64Bits(point.BValueSi.Value));
                // A null fingerprint is written as an empty string, so null and "" hash the same.
                writer.Write(point.BReviewFingerprint ?? "");
            }
        }
        // The writer's using block ends before ToArray, so buffered bytes are flushed; leaveOpen
        // keeps the stream readable here.
        return Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
    }

    public static void ValidateTraceFit(TraceState trace, FitResult fit)
    {
        ArgumentNullException.ThrowIfNull(trace);
        ArgumentNullException.ThrowIfNull(fit);
        // Only signed calculations count, matched to the fit by reference or by exact field
        // equality through SameFit.
        ResonanceCalculation[] provenanceRows = trace.Calculations.Values
            .Where(c => c.Fit is not null && !string.IsNullOrEmpty(c.FitInputSignature) &&
                (ReferenceEquals(c.Fit, fit) || SameFit(c.Fit, fit)))
            .ToArray();
        if (provenanceRows.Length > 0)
        {
            string currentSignature = PointInputSignature(trace.Points, trace.NormalizationIntensity);
            // One matching row whose signature equals the current one is enough to pass.
            if (provenanceRows.Any(c => string.Equals(c.FitInputSignature, currentSignature, StringComparison.Ordinal))) return;
            throw new InvalidDataException("Los datos actuales no corresponden a la firma del ajuste guardado. Revisa y calcula de nuevo antes de exportar.");
        }
        // If other calculations are signed but none carries this fit, the fit is rejected rather
        // than recomputed.
        if (trace.Calculations.Values.Any(c => !string.IsNullOrEmpty(c.FitInputSignature)))
            throw new InvalidDataException("El ajuste suministrado no corresponde a los resultados archivados con firma de entrada.");
        FitResult current;
        try
        {
            // Only unsigned traces reach this point; the points are refitted and compared field by
            // field.
            current = ScientificEngine.Fit(trace.Points, trace.NormalizationIntensity);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("Los puntos actuales no permiten verificar el ajuste del informe. Revisa y calcula de nuevo.", ex);
        }
        // Count must match exactly and the rest within Near's tolerance; CoordinateMode and BScale
        // are not compared here.
        if (current.Count != fit.Count || !Near(current.Slope, fit.Slope) || !Near(current.Intercept, fit.Intercept) ||
            !Near(current.RSquared, fit.RSquared) || !Near(current.Correlation, fit.Correlation) || !Near(current.StandardError, fit.StandardError) ||
            current.Residuals.Length != fit.Residuals.Length || !current.Residuals.Zip(fit.Residuals).All(pair => Near(pair.First, pair.Second)))
            throw new InvalidDataException("Las intensidades, gradientes, normalización o selección actuales no corresponden al ajuste guardado. Calcula de nuevo antes de exportar.");
    }

    /// <summary>
    /// Returns null only when no calculation has both a diffusion result and a fit; otherwise it
    /// returns a verified calculation or throws.
    /// </summary>
    public static ResonanceCalculation? ResolveCalculation(TraceState trace, DiffusionResult diffusion)
    {
        ArgumentNullException.ThrowIfNull(trace);
        ArgumentNullException.ThrowIfNull(diffusion);
        ResonanceCalculation[] matches = trace.Calculations.Values
            .Where(c => c.Diffusion is not null && c.Fit is not null)
            .ToArray();
        ResonanceCalculation[] exact = matches.Where(c => ReferenceEquals(c.Diffusion, diffusion)).ToArray();
        if (exact.Length == 1) return Verified(trace, exact[0]);
        // With several reference matches those are kept. Otherwise D must be equal, and
        // temperature and viscosity are compared only when the request gives them. The
        // calculation's effective value is used, or its settings when that is null; a null
        // effective temperature with settings 298.15 matches a request of 298.15.
        ResonanceCalculation[] payload = exact.Length > 0 ? exact : matches.Where(c => c.Diffusion.Diffusion == diffusion.Diffusion &&
            (!diffusion.EffectiveTemperatureKelvin.HasValue ||
                (c.Diffusion.EffectiveTemperatureKelvin ?? c.Settings.TemperatureKelvin) == diffusion.EffectiveTemperatureKelvin.Value) &&
            (!diffusion.EffectiveViscosityMilliPascalSeconds.HasValue ||
                (c.Diffusion.EffectiveViscosityMilliPascalSeconds ?? c.Settings.ViscosityMilliPascalSeconds) == diffusion.EffectiveViscosityMilliPascalSeconds.Value)).ToArray();
        if (payload.Length == 1) return Verified(trace, payload[0]);

        // A tie is broken by the molecular-mass source scope, and only when its key is non-empty.
        if (payload.Length > 1 && trace.MolecularMassSourceScopeKey.Length > 0)
        {
            ResonanceCalculation[] sourceMatches = payload.Where(c =>
                c.ScopeKey == trace.MolecularMassSourceScopeKey &&
                c.InputSignature == trace.MolecularMassSourceInputSignature).ToArray();
            if (sourceMatches.Length == 1) return Verified(trace, sourceMatches[0]);
        }
        if (payload.Length > 1)
            throw new InvalidDataException("Hay cálculos de varias rampas con el mismo D. Conserva el resultado de la rampa y sus condiciones o selecciona explícitamente su ámbito antes de exportar.");
        // Candidates exist but none matched the given D and conditions.
        if (matches.Length > 0) throw new InvalidDataException("El D suministrado no corresponde a un cálculo guardado con las condiciones indicadas.");
        return null;
    }

    private static ResonanceCalculation Verified(TraceState trace, ResonanceCalculation calculation)
    {
        if (!string.IsNullOrEmpty(calculation.FitInputSignature))
        {
            if (calculation.FitInputSignature != PointInputSignature(trace.Points, trace.NormalizationIntensity))
                throw new InvalidDataException("La firma de los puntos ya no coincide con el resultado archivado.");
        }
        else
        {
            // The fit is not null, because matches were filtered on Fit.
            ValidateTraceFit(trace, calculation.Fit!);
        }
        return calculation;
    }

    private static bool SameFit(FitResult left, FitResult right)
    {
        // The equality is exact. NaN residuals in the same position count as equal, but a NaN in a
        // scalar field makes the fits unequal.
        return left.CoordinateMode == right.CoordinateMode && left.BScale == right.BScale && left.Count == right.Count && left.Slope == right.Slope && left.Intercept == right.Intercept &&
            left.RSquared == right.RSquared && left.Correlation == right.Correlation && left.StandardError == right.StandardError &&
            left.Residuals.Length == right.Residuals.Length && left.Residuals.Zip(right.Residuals).All(p => p.First == p.Second || double.IsNaN(p.First) && double.IsNaN(p.Second));
    }

    private static bool Near(double left, double right)
    {
        // The tolerance is relative, 1e-10 times the larger magnitude, with a floor of 1e-10 below
        // magnitude 1. For example, 1000 and 1000.0000001 differ by 1e-7, which equals the limit,
        // so they are near. Infinities never count as near, even when equal.
        return (double.IsNaN(left) && double.IsNaN(right)) ||
            (double.IsFinite(left) && double.IsFinite(right) && Math.Abs(left - right) <= 1e-10 * Math.Max(1d, Math.Max(Math.Abs(left), Math.Abs(right))));
    }
}
