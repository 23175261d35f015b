/*
 * Checks an archived signed-v2.2 factor fit against the map it produced and throws
 * InvalidDataException at the first disagreement. ValidateShape runs first and checks the record
 * on its own: lengths, identity strings, nonnegative factors, X=SA, Prediction=exp(-bD)X and the
 * per-column D moments. Validate then compares it with the DosyMapResult: solver options and noise
 * provenance, the train/validation row split, coordinates and mask, the exact map weights and the
 * stored observations. The observation check covers the hash, residual norms and chi-square. It
 * ends by rebuilding the expected status. Factor arrays are flattened column by column, so each
 * frequency (or rank component) owns one contiguous block.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

public sealed class DosySignedV22Fit
{
    public string Schema { get; set; } = "pelbetor.trainmf-signed-v22.fit.v1";
    public string Protocol { get; set; } = "signed-v2.2";
    public string Implementation { get; set; } = "native-csharp-trainmf-v22-1.0.0";
    public string UpstreamCommit { get; set; } = "2f85657b50b752ca6ab3c122026b11288651fe8d";
    public string UpstreamSoftwareVersion { get; set; } = "0.2.1";
    public int GradientCount { get; set; }
    public int DiffusionCount { get; set; }
    public int FrequencyCount { get; set; }
    public int Rank { get; set; }
    /// <summary>
    /// Diffusion-by-frequency coefficients; frequency f owns X[f*DiffusionCount ..
    /// f*DiffusionCount+DiffusionCount-1].
    /// </summary>
    public double[] X { get; set; } = [];
    /// <summary>
    /// Rank component r owns the block S[r*DiffusionCount + i] over diffusion nodes i, and each
    /// block must sum to 1.
    /// </summary>
    public double[] S { get; set; } = [];
    /// <summary>
    /// Mixing weights indexed A[f*Rank + r], so X[f*DiffusionCount+i] is the sum over r of
    /// S[r*DiffusionCount+i]*A[f*Rank+r].
    /// </summary>
    public double[] A { get; set; } = [];
    /// <summary>
    /// Fitted signal indexed Prediction[f*GradientCount + i] for gradient i, which matches the
    /// column-major layout that ValidateShape rebuilds.
    /// </summary>
    public double[] Prediction { get; set; } = [];
    public double[] DiffusionGridSi { get; set; } = [];
    public double[] BValuesSi { get; set; } = [];
    public int[] SelectedFrequencyIndices { get; set; } = [];
    /// <summary>
    /// One flag per map ppm column; the indices of the true flags, in ascending order, must equal
    /// SelectedFrequencyIndices exactly.
    /// </summary>
    public bool[] SignalMask { get; set; } = [];
    public string MaskPolicy { get; set; } = "explicit-selected-columns";
    /// <summary>
    /// When this is null, the observation hash comparison in ValidateObservationEvidence is
    /// skipped, though the residual checks still run.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ObservationsSha256 { get; set; }
    public string SigmaSource { get; set; } = "";
    public bool SigmaIndependentReviewed { get; set; }
    /// <summary>
    /// Always written, even as null, and it must equal the configured sigma exactly.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? ProvidedSigma { get; set; }
    public string NoiseModel { get; set; } = "unknown";
    /// <summary>
    /// Describes the tolerances that ValidateShape applies to the X=SA and Prediction
    /// reconstructions.
    /// </summary>
    public string NumericIntegrityConvention => "X=SA and measured-SI Prediction=exp(-bD)*X: relative tolerance 1e-7; only physical subnormal quantization is discounted, at (nonzero product count+1) times IEEE binary64 minimum subnormal (double.Epsilon=4.9406564584124654e-324) per entry.";
    public int RequestedSeed { get; set; }
    public string SeedPolicy { get; set; } = "Deterministic training-only spectral anchors; requested generic seed is recorded but unused by this protocol.";
    public string ValidationKind { get; set; } = "none-fixed-rank";
    public string[] ReviewReasons { get; set; } = [];
    public TrainMfV22Diagnostics Diagnostics { get; set; } = new();
    public string CoordinateConvention { get; set; } = "measured b [s/m2], D [m2/s]; calibration fRef*fT is applied to display/moments once, never to K";
    public string AmplitudeConvention { get; set; } = "signal mass per diffusion node, not density, concentration or molecular fraction";
    public string MomentConvention { get; set; } = "Unconditioned signal-weighted D descriptors only; zero-mass columns have null moments. Rh and Mw require the separate reviewed calibration.";
    public string ResponseBasis { get; set; } = "unknown; integrated NMR signal is not assumed proportional to molecular number or mass";
    public double?[] MeanRhAngstrom { get; set; } = [];
    public double?[] ApparentMassMean { get; set; } = [];
    /// <summary>
    /// Always serialized as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public object? JointKkt => null;
    /// <summary>
    /// Must equal Diagnostics.MeanDiffusionSi times ReferenceFactor times TemperatureFactor
    /// exactly, with null propagating from a null mean.
    /// </summary>
    public double?[] CorrectedMeanDiffusionSi { get; set; } = [];
    public bool ChemicalSpeciesIdentified => false;

    /// <summary>
    /// Compares solver options field by field, with doubles compared by exact equality. A null left
    /// gives false. ValidationRows match when both are null or when they hold equal sequences.
    /// </summary>
    private static bool SameOptions(TrainMfV22Options left, TrainMfV22Options right) => left is not null && left.FixedRank == right.FixedRank && left.MaxRank == right.MaxRank && left.MaxOuterIterations == right.MaxOuterIterations && left.MaxInnerIterations == right.MaxInnerIterations && left.TermFactor == right.TermFactor && left.OuterTolerance == right.OuterTolerance && left.Sigma == right.Sigma && left.DiagnosticAlpha == right.DiagnosticAlpha && left.BoundaryLogFraction == right.BoundaryLogFraction && left.BoundaryMassFraction == right.BoundaryMassFraction && (left.ValidationRows is null ? right.ValidationRows is null : right.ValidationRows is not null && left.ValidationRows.SequenceEqual(right.ValidationRows));

    /// <summary>
    /// ValidateShape runs first so that later indexing into X, Prediction and the diagnostic arrays
    /// stays within the lengths it has already checked.
    /// </summary>
    public void Validate(DosyMapResult map)
    {
        ValidateShape();
        var options = map.Options;
        var effective = DosySignedV22.EffectiveOptions(options);
        if (Implementation != options.MfImplementation || UpstreamSoftwareVersion != "0.2.1" || ProvidedSigma != options.MfV22.Sigma || SigmaSource != options.MfV22SigmaSource || SigmaIndependentReviewed != options.MfV22SigmaIndependentReviewed || NoiseModel != options.MfV22NoiseModel ||
            RequestedSeed != options.Seed || !SameOptions(Diagnostics.Options, effective)) throw new InvalidDataException("Archived signed-v2.2 identity, noise provenance or solver options differ from the map configuration; reprocess explicitly.");
        // Rebuilds the deterministic reserved-row flags from the b values and the options.
        // Diagnostics must list the reserved indices as validation rows and the others as training
        // rows, both in ascending order. For flags [F,T,F,T] that means validation [1,3] and
        // training [0,2].
        var reserved = TrainMfV22Solver.CreateValidationRows(BValuesSi, effective.FixedRank, effective.ValidationRows);
        if (!Diagnostics.ValidationRows.SequenceEqual(Enumerable.Range(0, reserved.Length).Where(i => reserved[i])) ||
            !Diagnostics.TrainingRows.SequenceEqual(Enumerable.Range(0, reserved.Length).Where(i => !reserved[i])))
            throw new InvalidDataException("Archived training/validation rows differ from the configured deterministic partition.");
        // For known non-iid noise, ModelCompatible must be exactly false rather than null, and
        // neither success nor any chi-square value may survive.
        if (NoiseModel is "heterogeneous" or "correlated")
        {
            if (Diagnostics.ModelCompatible != false || Diagnostics.Success || Diagnostics.NoiseChiSquare is not null || Diagnostics.NoiseChiSquareUpper is not null)
                throw new InvalidDataException("Known noncompliant noise cannot retain an iid-model approval or chi-square diagnostic.");
        }
        else if (effective.Sigma is null && (Diagnostics.ModelCompatible is not null || Diagnostics.Success || Diagnostics.NoiseChiSquare is not null || Diagnostics.NoiseChiSquareUpper is not null))
            throw new InvalidDataException("Unavailable independently reviewed iid sigma requires unknown model compatibility, not an archived approval.");
        // The stored diffusion grid is in SI while the map holds MeasuredD scaled by 1e-9, so a
        // MeasuredD of 2.0 must appear as 2.0e-9 within a relative 1e-12. The long cast keeps
        // DiffusionCount times the ppm count from overflowing int.
        if (!map.Options.IsSignedV22Mf || DiffusionCount != map.MeasuredD.Length || GradientCount != map.BValuesSi.Length || !BValuesSi.AsSpan().SequenceEqual(map.BValuesSi) ||
            SignalMask.Length != map.Ppm.Length || map.Weights.Length != (long)DiffusionCount * map.Ppm.Length || SelectedFrequencyIndices.Any(j => j < 0 || j >= map.Ppm.Length) ||
            SelectedFrequencyIndices.Distinct().Count() != FrequencyCount || !SelectedFrequencyIndices.SequenceEqual(Enumerable.Range(0, SignalMask.Length).Where(j => SignalMask[j])) ||
            MeanRhAngstrom.Length != FrequencyCount || ApparentMassMean.Length != FrequencyCount || CorrectedMeanDiffusionSi.Length != FrequencyCount ||
            DiffusionGridSi.Where((d, i) => Math.Abs(d / (map.MeasuredD[i] * 1e-9) - 1) > 1e-12).Any()) throw new InvalidDataException("signed-v2.2 factors do not match the measured map, mask or encoding coordinates.");
        // The axis rebuilt from the options is compared with MeasuredD directly, in the map's own
        // units, so a change in bin count, limits or spacing is caught.
        var gridSi = options.DiffusionAxis();
        if (gridSi.Length != map.MeasuredD.Length || gridSi.Where((d, i) => Math.Abs(d / map.MeasuredD[i] - 1) > 1e-12).Any()) throw new InvalidDataException("Archived signed-v2.2 measured diffusion grid differs from its configured bin count, limits or spacing; reprocess explicitly.");
        for (int f = 0; f < FrequencyCount; f++)
        {
            // Lifted nullable comparison: a null diagnostic mean requires a null corrected mean,
            // and a non-null one requires the exact product.
            if (CorrectedMeanDiffusionSi[f] != Diagnostics.MeanDiffusionSi[f] * map.ReferenceFactor * map.TemperatureFactor)
                throw new InvalidDataException("Archived corrected D mean does not apply fRef*fT once.");
            if (Diagnostics.MeanDiffusionSi[f] is null && (MeanRhAngstrom[f] is not null || ApparentMassMean[f] is not null)) throw new InvalidDataException("Zero-mass columns cannot have Rh or apparent-mass moments.");
        }
        for (int f = 0; f < FrequencyCount; f++)
        {
            int j = SelectedFrequencyIndices[f];
            // FrequencyCount is at least 1 after ValidateShape, so this length check on Excluded
            // always runs before Excluded is indexed below.
            if (map.Excluded.Length != map.Ppm.Length || map.Excluded[j]) throw new InvalidDataException("A selected signed-v2.2 frequency cannot be marked unestimated.");
            // The map's weight column j must equal archived X column f bit for bit, with no
            // tolerance.
            for (int i = 0; i < DiffusionCount; i++) if (X[f * DiffusionCount + i] != map.Weights[j * DiffusionCount + i]) throw new InvalidDataException("Map coefficients differ from archived X.");
        }
        // Unselected columns must be flagged Excluded and hold all-zero weights, so a missing
        // estimate cannot pass as a fitted zero.
        for (int j = 0; j < SignalMask.Length; j++) if (!SignalMask[j] && (!map.Excluded[j] || Enumerable.Range(0, DiffusionCount).Any(i => map.Weights[j * DiffusionCount + i] != 0))) throw new InvalidDataException("Unestimated columns must remain explicitly excluded, not accepted zero estimates.");
        ValidateObservationEvidence(map);
        // Reruns preparation on the map; its continuous-route columns must be exactly the
        // selection, and the first column's Reason must equal MaskPolicy.
        var prepared = DosySignedV22.Prepare(map).Columns.Where(c => c.Route == "continuous").ToArray();
        if (!SelectedFrequencyIndices.SequenceEqual(prepared.Select(c => c.Index)) || prepared.Length == 0 || MaskPolicy != prepared[0].Reason) throw new InvalidDataException("Archived signed-v2.2 selection or mask policy differs from its predeclared/training-only preparation; reprocess explicitly.");
        if (Diagnostics.Success && (!SigmaIndependentReviewed || string.IsNullOrWhiteSpace(SigmaSource) || NoiseModel != "gaussian-iid-homogeneous" || ProvidedSigma is null)) throw new InvalidDataException("Cannot approve signed-v2.2 without independently reviewed iid-noise provenance.");
        // A fit counts as robust only if it converged, was judged compatible, has a resolved rank
        // and touches no frequency or component boundary.
        bool robust = Diagnostics.NumericalConverged && Diagnostics.ModelCompatible == true && Diagnostics.RankSelectionResolved && !Diagnostics.BoundaryHit.Any(v => v) && !Diagnostics.ComponentBoundaryHit.Any(v => v);
        bool noncompliant = NoiseModel is "heterogeneous" or "correlated";
        // Non-iid noise overrides everything else. Otherwise a robust fit gives
        // "no_signal_supported" at Rank 0 and "train_mf_checks_passed" above it, and any fit that
        // is not robust needs review.
        string status = noncompliant ? "noise_model_noncompliant" : robust ? Rank == 0 ? "no_signal_supported" : "train_mf_checks_passed" : "train_mf_requires_review";
        if (Diagnostics.Success != robust || Diagnostics.Status != status) throw new InvalidDataException("Archived signed-v2.2 success/status contradict convergence, noise, predictive-rank or boundary diagnostics.");
    }

    private void ValidateObservationEvidence(DosyMapResult map)
    {
        // Spectra must be GradientCount rows, each as wide as the ppm axis, with every value
        // finite.
        if (map.Spectra.Length != GradientCount || map.Spectra.Any(row => row.Length != map.Ppm.Length) || map.Spectra.SelectMany(row => row).Any(v => !double.IsFinite(v))) throw new InvalidDataException("Invalid archived signed-v2.2 observations.");
        // The archived hash must be 64 hex characters and match the recomputed digest ignoring
        // case, since the digest comes back in upper case.
        if (ObservationsSha256 is { } hash && (hash.Length != 64 || !hash.All(Uri.IsHexDigit) || !string.Equals(hash, ComputeObservationsSha256(map), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Archived signed observations do not match their signed-v2.2 input SHA-256.");
        // Norms and the negative count cover only the selected columns, pairing each observed
        // value with its Prediction entry.
        double originalNorm = 0, residualNorm = 0, fittedNorm = 0; int negatives = 0;
        for (int f = 0; f < FrequencyCount; f++)
            for (int i = 0; i < GradientCount; i++)
            {
                double observed = map.Spectra[i][SelectedFrequencyIndices[f]];
                double fitted = Prediction[f * GradientCount + i];
                originalNorm = AddNorm(originalNorm, observed); fittedNorm = AddNorm(fittedNorm, fitted); residualNorm = AddNorm(residualNorm, fitted - observed);
                if (observed < 0) negatives++;
            }
        double prohibitedScale = Math.Max(originalNorm, fittedNorm);
        // Relative 1e-7 of the larger norm plus a subnormal floor. For example, 9 gradients and 4
        // frequencies give a floor of (sqrt(36)+1) = 7 times double.Epsilon.
        double tolerance = 1e-7 * prohibitedScale + (Math.Sqrt((double)GradientCount * FrequencyCount) + 1) * double.Epsilon;
        if (!double.IsFinite(originalNorm) || !double.IsFinite(residualNorm) || !double.IsFinite(Diagnostics.Residual) || Diagnostics.Residual < 0 || Math.Abs(Diagnostics.Residual - residualNorm) > tolerance || Diagnostics.InputNegativeCount != negatives) throw new InvalidDataException("Archived signed-v2.2 residual or negative-input diagnostic does not describe the selected signed observations.");
        // Flooring at the smallest normal double keeps the ratio finite when every observation is
        // zero; the ratio is then 0 whenever the residual is 0.
        var denominator = Math.Max(originalNorm, 2.2250738585072014e-308);
        var relativeResidual = residualNorm / denominator;
        if (!double.IsFinite(relativeResidual) || Math.Abs(Diagnostics.RelativeResidual - relativeResidual) > tolerance / denominator) throw new InvalidDataException("Archived signed-v2.2 relative residual does not describe the selected signed observations.");
        var effective = DosySignedV22.EffectiveOptions(map.Options);
        if (effective.Sigma is { } sigma && NoiseModel is not ("heterogeneous" or "correlated"))
        {
            // chi is (Residual/sigma)^2. It is compared with the chi-square quantile at 1-alpha
            // with GradientCount*FrequencyCount degrees of freedom, and the stored ModelCompatible
            // must equal chi <= upper.
            var ratio = Diagnostics.Residual / sigma;
            var chi = ratio * ratio;
            var upper = ChiSquared.InvCDF((double)GradientCount * FrequencyCount, 1 - effective.DiagnosticAlpha);
            if (!SameDiagnostic(Diagnostics.NoiseChiSquare, double.IsFinite(chi) ? chi : null) || !SameDiagnostic(Diagnostics.NoiseChiSquareUpper, double.IsFinite(upper) ? upper : null) || Diagnostics.ModelCompatible != (chi <= upper))
                throw new InvalidDataException("Archived signed-v2.2 noise compatibility/chi-square does not match the independently reviewed iid sigma and physical residual.");
        }
    }

    /// <summary>
    /// Two nulls match. Otherwise the archived value must be finite, nonnegative and within 1e-7
    /// relative of the expected value, plus double.Epsilon.
    /// </summary>
    private static bool SameDiagnostic(double? archived, double? expected) => archived is null ? expected is null : expected is not null && double.IsFinite(archived.Value) && archived >= 0 && Math.Abs(archived.Value - expected.Value) <= 1e-7 * Math.Max(Math.Abs(expected.Value), Math.Abs(archived.Value)) + double.Epsilon;
    /// <summary>
    /// Hashes a fixed domain string, then the row and column counts as little-endian int32, then
    /// each value's raw IEEE bits as little-endian int64 in row order. Because raw bits are hashed,
    /// 0.0 and -0.0 give different digests.
    /// </summary>
    internal static string ComputeObservationsSha256(DosyMapResult map)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes("pelbetor.trainmf-signed-v22.signed-observations.v1"));
        Span<byte> word = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(word, map.Spectra.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(word[4..], map.Ppm.Length);
        hash.AppendData(word);
        foreach (var row in map.Spectra)
            foreach (var value in row)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(word, BitConverter.DoubleToInt64Bits(value));
                hash.AppendData(word);
            }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Returns sqrt(norm^2 + value^2) without squaring large values. For norm 3 and value 4, the
    /// scale is 4 and the ratio 0.75, giving 4*sqrt(1.5625) = 5. When both inputs are zero it
    /// returns 0 instead of dividing by zero.
    /// </summary>
    private static double AddNorm(double norm, double value)
    {
        var absolute = Math.Abs(value); var scale = Math.Max(norm, absolute);
        if (scale == 0) return 0;
        var ratio = Math.Min(norm, absolute) / scale;
        return scale * Math.Sqrt(1 + ratio * ratio);
    }

    /// <summary>
    /// With Rank 2 this allows 3*double.Epsilon, one minimum subnormal for each product plus one.
    /// </summary>
    private static double SubnormalProductAllowance(int nonzeroProducts) => (nonzeroProducts + 1d) * double.Epsilon;

    public void ValidateShape()
    {
        // Products are cast to long so that length checks cannot overflow. X, S, A and Prediction
        // must all be finite and nonnegative.
        if (Schema != "pelbetor.trainmf-signed-v22.fit.v1" || Protocol != "signed-v2.2" ||
            UpstreamCommit != "2f85657b50b752ca6ab3c122026b11288651fe8d" || UpstreamSoftwareVersion != "0.2.1" || Implementation is not ("native-csharp-trainmf-v22-1.0.0" or "upstream-matlab-0.2.1") ||
            GradientCount < 3 || DiffusionCount < 256 || FrequencyCount < 1 || Rank < 0 ||
            X.Length != (long)DiffusionCount * FrequencyCount || S.Length != (long)DiffusionCount * Rank || A.Length != (long)Rank * FrequencyCount ||
            Prediction.Length != (long)GradientCount * FrequencyCount || DiffusionGridSi.Length != DiffusionCount || BValuesSi.Length != GradientCount || SelectedFrequencyIndices.Length != FrequencyCount ||
            X.Concat(S).Concat(A).Concat(Prediction).Any(v => !double.IsFinite(v) || v < 0) ||
            Diagnostics.Protocol != Protocol || Diagnostics.Implementation != Implementation || Diagnostics.UpstreamCommit != UpstreamCommit ||
            Diagnostics.UpstreamSoftwareVersion != UpstreamSoftwareVersion || Diagnostics.ActiveRank != Rank || Diagnostics.SelectedRank < Rank || Diagnostics.MeanDiffusionSi.Length != FrequencyCount || Diagnostics.ModalDiffusionSi.Length != FrequencyCount ||
            Diagnostics.BoundaryHit.Length != FrequencyCount || Diagnostics.BoundaryMass.Length != FrequencyCount || Diagnostics.ComponentBoundaryHit.Length != Rank || Diagnostics.ComponentBoundaryMass.Length != Rank || !double.IsFinite(Diagnostics.RelativeResidual) || Diagnostics.RelativeResidual < 0) throw new InvalidDataException("Invalid typed signed-v2.2 dimensions, protocol identity or factors.");
        // b values must be nonnegative, and D nodes must be positive and strictly increasing.
        if (BValuesSi.Any(v => !double.IsFinite(v) || v < 0) || DiffusionGridSi.Any(v => !double.IsFinite(v) || v <= 0) || DiffusionGridSi.Zip(DiffusionGridSi.Skip(1)).Any(p => p.First >= p.Second))
            throw new InvalidDataException("Invalid signed-v2.2 physical coordinates.");
        // The largest X entry sets the relative scale for the checks below. Since X is
        // nonnegative, a scale of 0 means every entry of X is zero.
        var scale = X.DefaultIfEmpty().Max();
        for (int r = 0; r < Rank; r++)
            if (Math.Abs(Enumerable.Range(0, DiffusionCount).Sum(i => S[r * DiffusionCount + i]) - 1) > 1e-7) throw new InvalidDataException("Each active S column must have unit signal mass.");
        for (int f = 0; f < FrequencyCount; f++)
            for (int i = 0; i < DiffusionCount; i++)
            {
                double dot = 0;
                for (int r = 0; r < Rank; r++) dot += S[r * DiffusionCount + i] * A[f * Rank + r];
                // The absolute error beyond the subnormal allowance, divided by the largest X
                // entry, may not exceed 1e-7. The double.Epsilon floor avoids dividing by zero
                // when X is all zero.
                if (Math.Max(0, Math.Abs(dot - X[f * DiffusionCount + i]) - SubnormalProductAllowance(Rank)) / Math.Max(scale, double.Epsilon) > 1e-7) throw new InvalidDataException("Archived factors do not reproduce X=SA.");
            }
        if (scale == 0)
        {
            // With X entirely zero, nothing may be predicted.
            if (Prediction.Any(v => v != 0)) throw new InvalidDataException("A zero inverse signal must have zero physical prediction.");
        }
        else
        {
            // Coefficients are divided by the scale so that every entry is at most 1, which keeps
            // the matrix product in range. The column-major output index f*GradientCount+i lines
            // up with Prediction.
            var basis = DenseMatrix.Create(GradientCount, DiffusionCount, (i, j) => Math.Exp(-BValuesSi[i] * DiffusionGridSi[j]));
            var coefficientsSi = DenseMatrix.Create(DiffusionCount, FrequencyCount, (i, j) => X[j * DiffusionCount + i] / scale);
            var fitted = (basis * coefficientsSi).ToColumnMajorArray();
            // A terminal-subnormal inverse X permits one zero-product floating
            // addition per nonzero diffusion bin when recombined in physical SI coordinates.
            var physicalAllowance = Enumerable.Range(0, FrequencyCount).Select(j => SubnormalProductAllowance(Enumerable.Range(0, DiffusionCount).Count(i => X[j * DiffusionCount + i] != 0)) / scale).ToArray();
            // Accumulate norms with a one-pass stable transform. Squaring can
            // overflow for otherwise admissible IEEE-range signal/noise pairs.
            double predictionNorm = 0, residualNorm = 0;
            for (int i = 0; i < Prediction.Length; i++)
            {
                double physical = Prediction[i] / scale;
                if (!double.IsFinite(physical)) throw new InvalidDataException("Archived physical prediction is inconsistent with the signal scale.");
                predictionNorm = AddNorm(predictionNorm, fitted[i]);
                // i / GradientCount recovers the frequency column, so each entry uses its own
                // column's allowance.
                var residual = Math.Max(0, Math.Abs(physical - fitted[i]) - physicalAllowance[i / GradientCount]);
                residualNorm = AddNorm(residualNorm, residual);
            }
            // The residual norm must stay within 1e-7 of the prediction norm, or be zero when the
            // prediction norm is zero.
            if (!double.IsFinite(residualNorm) || (predictionNorm == 0 ? residualNorm != 0 : residualNorm / predictionNorm > 1e-7))
                throw new InvalidDataException("Archived prediction does not reproduce exp(-bD)*X in measured SI coordinates.");
        }
        for (int j = 0; j < FrequencyCount; j++)
        {
            // Dividing by the column maximum before summing keeps sums of huge weights from
            // overflowing.
            double maximum = Enumerable.Range(0, DiffusionCount).Max(i => X[j * DiffusionCount + i]);
            if (maximum == 0)
            {
                if (Diagnostics.MeanDiffusionSi[j] is not null || Diagnostics.ModalDiffusionSi[j] is not null) throw new InvalidDataException("Zero-signal diffusion moments must be null.");
            }
            else
            {
                var massSum = Enumerable.Range(0, DiffusionCount).Sum(i => X[j * DiffusionCount + i] / maximum);
                // Signal-weighted mean D. Weights [1,3] on nodes [1e-10,2e-10] give a mean of
                // (1e-10 + 6e-10)/4 = 1.75e-10.
                var rawMean = Enumerable.Range(0, DiffusionCount).Sum(i => X[j * DiffusionCount + i] / maximum * DiffusionGridSi[i]) / massSum;
                // MaxBy returns the first maximum, so on a tie the lower-D node is taken as modal;
                // with weights [1,3] that is node 1.
                int nearest = Enumerable.Range(0, DiffusionCount).MaxBy(i => X[j * DiffusionCount + i])!;
                // The mean may differ by relative 1e-9, while the modal D must equal the chosen
                // grid node exactly.
                if (Diagnostics.MeanDiffusionSi[j] is not double mean || Math.Abs(mean / rawMean - 1) > 1e-9 || Diagnostics.ModalDiffusionSi[j] != DiffusionGridSi[nearest])
                    throw new InvalidDataException("Archived D moments do not describe the integrated signal weights.");
            }
        }
        // At Rank 0, every X and Prediction entry must be zero and every moment null.
        if (Rank == 0 && (X.Any(v => v != 0) || Prediction.Any(v => v != 0) || Diagnostics.MeanDiffusionSi.Any(v => v is not null) || Diagnostics.ModalDiffusionSi.Any(v => v is not null))) throw new InvalidDataException("Null rank must preserve zero X/prediction, true zero-width factors and undefined moments.");
    }
}
