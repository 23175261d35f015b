namespace PelbeTor.Core;

/// <summary>
/// Unweighted least-squares line through ln(I/I0) against the attenuation coordinate: (g/100)²
/// ("gradient-percent-squared") or b/10⁹ with b in s/m² ("b-si"). Residuals follow the order of
/// the points given and are NaN for points left out of the fit.
/// </summary>
public sealed class FitResult
{
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double RSquared { get; set; }
    /// <summary>Signed correlation r = Sxy/√(Sxx·Syy).</summary>
    public double Correlation { get; set; }
    /// <summary>Standard error of the slope, √[(SSE/(n−2))/Sxx].</summary>
    public double StandardError { get; set; }
    /// <summary>Number of points that entered the fit.</summary>
    public int Count { get; set; }
    public double[] Residuals { get; set; } = Array.Empty<double>();
    public string CoordinateMode { get; set; } = "gradient-percent-squared";
    /// <summary>Factor from the coordinate to the physical b: 1e9 in b-si mode, 1 otherwise.</summary>
    public double BScale { get; set; } = 1;
    /// <summary>The points as fitted, with their Included flags.</summary>
    public List<DataPoint> Points { get; set; } = new();
}
