namespace DraleVel.Core.Helpers;

/// <summary>How <see cref="DraleVel.ViewModels.FlagChipGroup"/> sizes a group of flag chips.</summary>
public enum FlagChipSizing
{
    /// <summary>The short label at natural width.</summary>
    Default,
    /// <summary>The full tooltip text at natural width.</summary>
    Widest,
    /// <summary>The short label at natural width.</summary>
    WidestLabel,
    /// <summary>The full tooltip text at a given width.</summary>
    Specified,
}
