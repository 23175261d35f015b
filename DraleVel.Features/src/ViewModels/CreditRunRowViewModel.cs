/*
 * Holds one credits text run whose position is kept within columns 0–31 and rows 0–29.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels
{
    public sealed partial class CreditRunRowViewModel : ObservableObject
    {
        [ObservableProperty]
        private int _ppuX;

        [ObservableProperty]
        private int _ppuY;

        [ObservableProperty]
        private string _text = "";

        /// <summary>
        /// Reassigning the clamped value re-enters the setter once, then stops; e.g. 40 ends as 31.
        /// </summary>
        partial void OnPpuXChanged(int value) => PpuX = Math.Clamp(value, 0, 31);
        partial void OnPpuYChanged(int value) => PpuY = Math.Clamp(value, 0, 29);
    }
}
