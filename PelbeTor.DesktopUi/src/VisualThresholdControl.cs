/*
 * Wraps a caller-supplied Slider with a percent text box, a "%" label and a range selector, and
 * holds the threshold as a fraction from 0.0001 to 0.2 (0.01 % to 20 %). Enter, losing focus and
 * the arrow keys parse the typed percent, divide it by 100 and assign Value. Slider changes
 * rewrite the text and raise ValueChanged. The updating flag lets programmatic selector changes
 * pass without the selection handler acting on them. RefreshLanguage rewrites every label in the
 * current UI language.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Visual threshold control. The fine range starts at 0.01 % and the numeric field accepts
/// decimal commas. Display/interaction only; calculations and projections are unchanged.
/// </summary>
public sealed class VisualThresholdControl : UserControl
{
    private readonly Slider slider;
    private readonly ComboBox range = new() { Width = 126, MinHeight = 28, Margin = new(8, 0, 0, 0) };
    private readonly TextBox number = new() { Width = 62, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right };
    private readonly TextBlock title = new(), hint = new() { FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) };
    /// <summary>
    /// While true, the range SelectionChanged handler returns at once, so index changes made by
    /// code do not resize the slider or show hints.
    /// </summary>
    private bool updating;

    public event EventHandler? ValueChanged;

    public double Value
    {
        get => slider.Value;
        set
        {
            // The bounds are fractions, not percents: .0001 is 0.01 % and .2 is 20 %.
            if (!double.IsFinite(value) || value < .0001 || value > .2) throw new ArgumentOutOfRangeException(nameof(value));
            // The range is widened before the slider is set, because a 0.02 Maximum would clamp
            // the value. For example, 0.05 selects index 1 with Maximum 0.2, then stores 5 %.
            // Smaller values leave the range as it is.
            if (value > .02) { updating = true; range.SelectedIndex = 1; slider.Maximum = .2; updating = false; }
            slider.Value = value; UpdateNumber();
        }
    }

    /// <param name="existingSlider">Existing slider that is placed inside this control.</param>
    public VisualThresholdControl(Slider existingSlider)
    {
        slider = existingSlider; MinWidth = 300; MaxWidth = 580; DesktopUiLocalization.SetSkip(this, true);
        var panel = new StackPanel(); Content = panel;
        var header = new DockPanel { Margin = new(0, 0, 0, 2) };
        title.FontWeight = FontWeights.SemiBold; title.FontSize = 12; header.Children.Add(title); panel.Children.Add(header);
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The slider's existing value picks the starting range, so a value above 2 % is not
        // clamped to the fine range.
        slider.Width = double.NaN; slider.MinWidth = 140; slider.Minimum = .0001; slider.Maximum = Value > .02 ? .2 : .02;
        // Snapping to 0.0001 ticks keeps slider positions on 0.01 % steps.
        slider.SmallChange = .0001; slider.LargeChange = .001; slider.TickFrequency = .0001; slider.IsSnapToTickEnabled = true;
        slider.IsMoveToPointEnabled = true; slider.Margin = new(0, 0, 12, 0); slider.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(slider); Grid.SetColumn(number, 1); row.Children.Add(number);
        var unit = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new(5, 0, 0, 0) };
        Grid.SetColumn(unit, 2); row.Children.Add(unit);
        Grid.SetColumn(range, 3); row.Children.Add(range);
        panel.Children.Add(row); panel.Children.Add(hint); hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

        range.Items.Add("0.01–2 %"); range.Items.Add("0.01–20 %");
        range.SelectedIndex = Value > .02 ? 1 : 0;
        range.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            // Narrowing to the fine range is refused while the threshold exceeds 2 %. Otherwise
            // the new Maximum would clamp it, so the wide index is restored under the guard.
            if (range.SelectedIndex == 0 && Value > .02)
            {
                updating = true; range.SelectedIndex = 1; updating = false;
                hint.Text = L("Introduzca primero un valor ≤ 2 % para usar el recorrido fino.", "Enter a value ≤ 2% first to use the fine range.");
                return;
            }
            slider.Maximum = range.SelectedIndex == 0 ? .02 : .2;
            // This also replaces any earlier error hint with the standard one.
            RefreshLanguage();
        };
        slider.ValueChanged += (_, _) => { UpdateNumber(); ValueChanged?.Invoke(this, EventArgs.Empty); };
        number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { CommitPercent(); e.Handled = true; return; }
            // Escape discards the typed text by rewriting it from the current value.
            if (e.Key == Key.Escape) { UpdateNumber(); e.Handled = true; return; }
            if (e.Key is Key.Up or Key.Down)
            {
                // Typed text is committed first, and the step is applied only if it parsed. Each
                // press moves 0.0001 (0.01 %) within the bounds, and rounding to 8 places removes
                // floating-point residue.
                if (CommitPercent()) Value = Math.Round(Math.Clamp(Value + (e.Key == Key.Up ? .0001 : -.0001), .0001, .2), 8);
                e.Handled = true;
            }
        };
        number.LostKeyboardFocus += (_, _) => CommitPercent();
        RefreshLanguage();
    }

    private bool CommitPercent()
    {
        // Commas become dots before the invariant parse, so "1,5" gives 1.5 %, which is Value
        // 0.015. A group separator such as "1,234.5" fails instead.
        if (!double.TryParse(number.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ||
            !double.IsFinite(percent) || percent is < .01 or > 20)
        {
            hint.Text = L("Introduzca un porcentaje entre 0,01 y 20. No se ha cambiado el umbral.",
                "Enter a percentage from 0.01 to 20. Threshold unchanged.");
            return false;
        }
        // RefreshLanguage clears the error hint once a valid value is accepted.
        Value = percent / 100d; RefreshLanguage(); return true;
    }

    /// <summary>
    /// Shows two to six decimals in the UI culture: 0.015 gives "1.50" or "1,50", and either form
    /// parses back.
    /// </summary>
    private void UpdateNumber() => number.Text = (Value * 100d).ToString("0.00####", UiText.Culture);
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>Refresh labels after an application language change without rebinding the threshold.</summary>
    public void RefreshLanguage()
    {
        // Replacing items can disturb the selection, so the index is saved and restored under the
        // guard.
        updating = true; int index = range.SelectedIndex;
        range.Items[0] = L("0,01–2 %", "0.01–2 %"); range.Items[1] = L("0,01–20 %", "0.01–20 %"); range.SelectedIndex = index;
        updating = false;
        title.Text = L("Umbral visual", "Visual threshold");
        hint.Text = L("Ajuste fino: 0,01 %. Sólo visibilidad; no cambia cálculos ni proyecciones.",
            "Fine steps: 0.01%. Visibility only; calculations and projections unchanged.");
        ToolTip = hint.Text;
        System.Windows.Automation.AutomationProperties.SetName(slider, title.Text);
        System.Windows.Automation.AutomationProperties.SetName(number, L("Porcentaje exacto del umbral visual", "Exact visual threshold percentage"));
        System.Windows.Automation.AutomationProperties.SetName(range, L("Rango del control visual", "Visual control range"));
        // Reformats the number, since the language change may bring a different decimal separator.
        UpdateNumber();
    }
}
