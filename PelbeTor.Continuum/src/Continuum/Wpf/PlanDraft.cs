using System.Globalization;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Wpf;

/// <summary>The editor's text fields of an analysis plan, kept as typed until they are parsed into a plan.</summary>
public sealed record PlanDraft
{
    public string MinimumD { get; init; } = "";
    public string MaximumD { get; init; } = "";
    public string GridSize { get; init; } = "";
    public string Lambda { get; init; } = "";
    public string Order { get; init; } = "";
    public string Method { get; init; } = "tikhonov";

    /// <summary>The editor text of a stored plan; numbers round-trip in invariant culture.</summary>
    public static PlanDraft From(AnalysisPlan plan) => new()
    {
        MinimumD = plan.MinimumD.ToString("R", CultureInfo.InvariantCulture),
        MaximumD = plan.MaximumD.ToString("R", CultureInfo.InvariantCulture),
        GridSize = plan.GridSize.ToString(CultureInfo.InvariantCulture),
        Lambda = plan.Lambda.ToString("R", CultureInfo.InvariantCulture),
        Order = plan.RegularizationOrder.ToString(CultureInfo.InvariantCulture),
        Method = plan.Method
    };

    /// <summary>
    /// Builds the plan on top of basis, so fields the editor does not show are kept. False when a
    /// number does not parse (finite, decimal comma or point) or a count is not a whole number.
    /// </summary>
    public bool TryCreate(AnalysisPlan basis, string mode, out AnalysisPlan plan)
    {
        plan = basis;
        if (!BatchUiDraft.TryNumber(MinimumD ?? "", out var minimum) || !BatchUiDraft.TryNumber(MaximumD ?? "", out var maximum)
            || !BatchUiDraft.TryNumber(Lambda ?? "", out var lambda)
            || !int.TryParse((GridSize ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var grid)
            || !int.TryParse((Order ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order))
            return false;
        plan = basis with
        {
            Mode = mode, Method = Method, MinimumD = minimum, MaximumD = maximum,
            GridSize = grid, Lambda = lambda, RegularizationOrder = order
        };
        return true;
    }

    /// <summary>Two plans that give the same calculation: every field but the editor mode, which changes no number.</summary>
    public static bool ScientificallyEqual(AnalysisPlan draft, AnalysisPlan applied) =>
        draft is not null && applied is not null && draft with { Mode = applied.Mode } == applied;
}
