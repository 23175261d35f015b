/*
 * Computes number-average and weight-average masses and their ratio from a fitted density on an
 * increasing mass grid, but only when the profile closes inside the grid. Evaluate passes through
 * any morphology other than resolved_on_grid, checks the grid, then runs Support on the fitted
 * values. Any failure returns a Result with a status and null moments.
 */
namespace PelbeTor.Continuum.Maps;

/// <summary>Moments of a bounded continuous profile, conditional on finite object support.</summary>
public static class ConditionalProjectionMoments
{
    public const string Protocol = "continuum-finite-support-conditional-moments-v2";
    public const double MaximumEndpointFraction = 0.01;
    public sealed record Result(string Status, double? Mn, double? Mw, double? Dispersity);

    public static string Support(double[] density)
    {
        if (density.Length < 2 || density.Any(p => !double.IsFinite(p) || p < 0)) return "missing_profile";
        double peak = density.Max();
        if (!(peak > 0)) return "missing_profile";
        // An endpoint at or above 1% of the peak counts as open; e.g. with peak 10, a last sample
        // of 0.1 gives open_endpoint.
        return density[0] >= MaximumEndpointFraction * peak || density[^1] >= MaximumEndpointFraction * peak
            ? "open_endpoint" : "closed_on_grid";
    }

    public static Result Evaluate(double[] mass, double[] logWidths, double[] fitted, string response, string morphology)
    {
        Result Block(string s) => new(s, null, null, null);
        if (response is not ("mass" or "number")) throw new ArgumentException("Choose mass or number.");
        if (morphology != "resolved_on_grid")
            return Block(morphology is "cut" or "unresolved" or "open_endpoint" or "observed_open_endpoint" or "member_blocked" ? morphology : "unknown_support");
        if (mass.Length != fitted.Length || logWidths.Length != mass.Length || mass.Where((m, i) => !double.IsFinite(m) || m <= 0 || (i > 0 && m <= mass[i - 1])).Any() || logWidths.Any(w => !double.IsFinite(w) || w <= 0)) return Block("missing_support");
        string s = Support(fitted);
        if (s != "closed_on_grid") return Block(s);
        // Each weight is the density times its log-width bin, normalised by area below; response
        // says whether the weights are number fractions or mass fractions.
        double[] terms = fitted.Select((p, i) => p * logWidths[i]).ToArray();
        double area = terms.Sum();
        if (!double.IsFinite(area) || area <= 0) return Block("missing_support");
        double number = terms.Select((v, i) => v / area * mass[i]).Sum();
        // For mass fractions Mn = 1/Σ(w/m) and Mw = Σ(w·m); e.g. masses 1 and 2 with weights 0.5
        // each give Mn 1.333, Mw 1.5 and dispersity 1.125.
        double mn = response == "number" ? number : 1 / terms.Select((v, i) => v / area / mass[i]).Sum();
        double mw = response == "number" ? terms.Select((v, i) => v / area * mass[i] * mass[i]).Sum() / number : number;
        if (!double.IsFinite(mn) || mn <= 0 || !double.IsFinite(mw) || mw <= 0 || !double.IsFinite(mw / mn)) return Block("missing_support");
        return new("conditional_only", mn, mw, mw / mn);
    }
}
