/*
 * Handles a double-tap on a top Mapman swatch. The swatch's tag selects a shift and an offset from
 * the wrapper's tables, which then either set the palette-0 row index or fill the palette's first
 * row with one looked-up color. UI refresh is held off during the change and run once afterwards.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.ComponentModel;

using DraleVel.Core.Services;
using DraleVel.Feature.Classes.Models;
using DraleVel.Feature.Classes.ViewModels;
using DraleVel.Types.Models.Character;
using DraleVel.Views;
using System;
using System.Buffers;

namespace DraleVel.Views;

/// <summary>
/// Editor for the class data table
/// </summary>
public partial class ClassesEditorView : UserControl
{
    private void MapmanTopSwatch_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        SwapMapmanColors(sender, e);
    }

    private void SwapMapmanColors(object? sender, TappedEventArgs? eventArgs = null)
    {
        // Only Border swatches tagged 18 to 23 act; anything else returns without marking the
        // event handled.
        if (sender is not Border { Tag: int index } || index < 18 || index >= 24)
            return;

        eventArgs?.Handled = true;
        var shift = Wrapper.MapmanPaletteShifts[0 * Wrapper.MapmanColorsPerRow + index - Wrapper.MapmanColorsPerRow];
        var offset = Wrapper.MapmanPaletteOffsets[0 * Wrapper.MapmanColorsPerRow + index - Wrapper.MapmanColorsPerRow];
        var colors = Wrapper.MapmanPalette;
        // The counter goes back down in the finally block, so a failing fill cannot leave
        // refreshes suppressed.
        Wrapper._suppressMapmanUiRefresh++;
        try
        {
            // For example, offset 1 and tag 20 give row index 1*2+20-18 = 4.
            if (shift <= -1)
                Wrapper.Mapman0PaletteRowIndex = offset * 2 + index - 18;
            else if (shift >= 1)
            {
                Array.Fill(colors, colors[Wrapper.MapmanPaletteOffsets[offset * 3 + Wrapper.MapmanColorsPerRow]], 0, Wrapper.MapmanColorsPerRow);
            }
            else
            {
                // A zero shift reads two slots further along than the positive-shift case.
                Array.Fill(colors, colors[Wrapper.MapmanPaletteOffsets[offset * 3 + 2 + Wrapper.MapmanColorsPerRow]], 0, Wrapper.MapmanColorsPerRow);
            }
        }
        finally
        {
            Wrapper._suppressMapmanUiRefresh--;
        }
        Wrapper.MapmanRefreshUi();
    }
}
