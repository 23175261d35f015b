/*
 * Builds per-cell densities and diffusion-axis projections of a source map in one of three
 * representations: the original weights, the model (the larger of original and the sampled
 * Gaussian field in each cell), or the residual (original minus field). Discrete rows always keep
 * their original values. Descriptive discrete weights are added in every view except the residual.
 * For the model view the constructor also measures how much original area stays above the field
 * and how much area the field adds.
 */
namespace PelbeTor.Core;
using System;

/// <summary>Policy-labelled original, model-completed, and residual thermal-map values.</summary>
public sealed class DosyFieldDisplay
{
    public const string Policy = "gaussian-plus-positive-residual-v1";
    public double[] Density { get; }
    public double[] Projection { get; }
    public double[] DiscreteProjection { get; }
    public double[] Widths { get; }
    public double Maximum { get; private set; }
    public double PreservedAreaFraction { get; }
    public double AddedAreaFraction { get; }
    public DosyFieldDisplay(DosyMapResult map, double[] axis, DosyGaussianField field, string representation)
    {
        if (representation != "original" && representation != "model" && representation != "residual") throw new ArgumentException("Unknown field representation.");
        if (axis.Length != map.MeasuredD.Length || map.Weights.Length != map.Ppm.Length * axis.Length) throw new System.IO.InvalidDataException("Field display dimensions do not match the source map.");
        // Only the original representation may be built without a field; the others need one
        // matching this map and axis.
        if (representation != "original" && (field == null || !field.Matches(map, axis, null, null))) throw new System.IO.InvalidDataException("A matching Gaussian field is required; recalculate after changing the source map.");
        int n = axis.Length;
        Widths = DosyGaussianField.LogWidths(axis); Density = new double[map.Weights.Length]; Projection = new double[n]; DiscreteProjection = new double[n];
        var sampler = field == null || representation == "original" ? null : new DosyGaussianField.Sampler(field, axis);
        var gaussian = new double[n]; double total = 0, preserved = 0, added = 0;
        for (int q = 0; q < map.Ppm.Length; q++)
        {
            if (DosyGaussianField.Excluded(map, q)) continue;
            bool discrete = map.IsDiscrete(q); sampler?.Row(map.Ppm[q], gaussian);
            for (int d = 0; d < n; d++)
            {
                if (Widths[d] <= 0) continue;
                // Weights are stored row-major at q·n+d and divided by the bin width to give
                // densities; a discrete row uses its original value as continuous, so its model
                // equals the original and its residual is zero.
                double original = map.Weights[q * n + d] / Widths[d], continuous = discrete ? original : gaussian[d];
                double descriptive = map.DescriptiveDiscreteWeights is { } dw ? dw[q * n + d] / Widths[d] : 0;
                double value = representation switch { "model" => Math.Max(original, continuous), "residual" => original - continuous, _ => original };
                if (representation != "residual") value += descriptive;
                // Projection integrates over ppm with each row's width, so a density of 2 in a
                // 0.01 ppm row adds 0.02.
                Density[q * n + d] = value; Projection[d] += value * map.WidthPpm[q];
                if (discrete) DiscreteProjection[d] += value * map.WidthPpm[q]; else if (representation != "residual") DiscreteProjection[d] += descriptive * map.WidthPpm[q];
                // Maximum uses original plus descriptive in every representation, so the three
                // views of one map share one scale.
                Maximum = Math.Max(Maximum, original + descriptive);
                if (!discrete)
                {
                    double area = Widths[d] * map.WidthPpm[q]; total += original * area;
                    // With original 3 and field 2 on unit area, 1 is preserved; with original 1
                    // and field 2, 1 is added; both are later divided by the non-discrete original
                    // area.
                    if (representation == "model") { preserved += Math.Max(0, original - continuous) * area; added += Math.Max(0, continuous - original) * area; }
                }
            }
        }
        PreservedAreaFraction = total > 0 ? preserved / total : 0; AddedAreaFraction = total > 0 ? added / total : 0;
    }
    /// <summary>
    /// Returns Spanish text for "es" and English for any other code, with percentages to one
    /// decimal place.
    /// </summary>
    public string Summary(string language) => language == "es"
        ? $"Modelo + señal no ajustada conservada ({PreservedAreaFraction:P1} del área). Área visual añadida por el modelo: {AddedAreaFraction:P1}. No es una nueva distribución cuantitativa."
        : $"Model + retained unmodelled signal ({PreservedAreaFraction:P1} of area). Model-added visual area: {AddedAreaFraction:P1}. Not a new quantitative distribution.";
}
