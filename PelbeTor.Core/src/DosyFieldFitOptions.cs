namespace PelbeTor.Core;

/// <summary>
/// Peak/valley reading rules of the observed-support (V7) profile walk. The defaults add no
/// restriction of their own: the walk may look over the whole profile, any falling bin can start a
/// valley, and a valley closes where the profile rises by more than 15 % of its maximum.
/// </summary>
public sealed class DosyFieldFitOptions
{
    public DosyFieldPeakShapeOptions Peak { get; set; } = new();
}

public sealed class DosyFieldPeakShapeOptions
{
    /// <summary>Maximum number of bins examined beyond the peak when looking for a valley.</summary>
    public int ValleyLookaheadBins { get; set; } = int.MaxValue;
    /// <summary>A valley candidate must lie at or below this fraction of the profile maximum.</summary>
    public double MinimumLocalMinimumRelative { get; set; } = 1;
    /// <summary>A rise to above this fraction of the profile maximum closes the valley.</summary>
    public double MinimumPeakRelative { get; set; }
}
