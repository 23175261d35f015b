/*
 * Applies one sizing mode to a set of flag chips by setting each chip's displayed text and width.
 * Default and WidestLabel show the short label, while Widest and Specified show the tooltip text.
 * Only Specified sets a width; every other mode clears it to null.
 */
using DraleVel.Core.Helpers;
using System.Collections.Generic;

namespace DraleVel.ViewModels;

/// <summary>Lines a group of chips up against each other.</summary>
public static class FlagChipGroup
{
    /// <param name="specifiedWidth">The width every chip gets under <see cref="FlagChipSizing.Specified"/>.</param>
    public static void Configure(IReadOnlyList<FlagChipViewModel> chips, FlagChipSizing sizing = FlagChipSizing.Default, double? specifiedWidth = null)
    {
        switch (sizing)
        {
            case FlagChipSizing.Default:
                foreach (var chip in chips)
                {
                    chip.DisplayLabel = chip.Label;
                    chip.ChipWidth = null;
                }
                break;

            case FlagChipSizing.Widest:
                foreach (var chip in chips)
                {
                    chip.DisplayLabel = chip.Tooltip;
                    chip.ChipWidth = null;
                }
                break;

            case FlagChipSizing.WidestLabel:
                foreach (var chip in chips)
                {
                    chip.DisplayLabel = chip.Label;
                    chip.ChipWidth = null;
                }
                break;

            case FlagChipSizing.Specified:
                // specifiedWidth is applied as given, so a null width leaves these chips unsized
                // while they still show the tooltip text.
                foreach (var chip in chips)
                {
                    chip.DisplayLabel = chip.Tooltip;
                    chip.ChipWidth = specifiedWidth;
                }
                break;
        }
    }
}
