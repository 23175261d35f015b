/*
 * Builds and runs a modal dialog for choosing how the spectrum plot scales its Y axis and, in
 * manual mode, which intensity limits it uses. The local ES helper picks Spanish or English text
 * from one language check, and the Decimal helper adds labelled boxes that are formatted and later
 * parsed with the same culture. A selection handler on the combo box enables the limit boxes only
 * for Manual and swaps the explanatory warning. Apply parses both limits and hands mode and bounds
 * to Plot.ConfigureSpectrumY in one call. If anything throws, the dialog stays open and the error
 * goes to the main status bar.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private void SpectrumY_Click(object sender, RoutedEventArgs e)
    {
        bool es = UiText.Language == "es";
        // MaxHeight is the work area less 40 pixels, but never below 300. A 700-pixel work area
        // gives 660, and a 320-pixel one gives 300. With SizeToContent.Height, the ScrollViewer
        // below takes over when the content is taller than that.
        Window window = new()
        {
            Owner = this,
            Title = ES("Escala Y del espectro", "Spectrum Y scale"),
            Width = 530,
            MinWidth = 340,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 40),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Resource references, not fixed brushes, so the dialog follows whatever PanelBrush and
        // InkBrush resolve to while it is open.
        window.SetResourceReference(BackgroundProperty, "PanelBrush");
        window.SetResourceReference(ForegroundProperty, "InkBrush");
        StackPanel content = new() { Margin = new Thickness(16) };
        window.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content
        };
        content.Children.Add(new TextBlock
        {
            Text = ES(
                "Una escala de intensidad para todos los espectros visibles. No cambia el mapa, las intensidades ni los ajustes.",
                "One intensity scale for all visible spectra. This does not change the map, intensities or fits."),
            TextWrapping = TextWrapping.Wrap
        });
        ComboBox choice = new()
        {
            Name = "SpectrumYModeSelector",
            Margin = new Thickness(0, 10, 0, 5)
        };
        choice.Items.Add(ES(
            "Automática · detalle si domina el pico de 0 ppm",
            "Automatic · detail if the peak near 0 ppm dominates"));
        choice.Items.Add(ES(
            "Completa · todos los valores visibles",
            "Full · all visible intensities"));
        choice.Items.Add(ES("Manual · límites de intensidad", "Manual · intensity limits"));
        content.Children.Add(choice);
        content.Children.Add(new TextBlock
        {
            Text = ES(
                "En automático, si el pico cerca de 0 ppm comprime otras señales, " +
                "los límites Y se calculan fuera de ±0,10 ppm. El pico no se elimina: " +
                "las flechas indican que continúa fuera de escala.",
                "In automatic mode, if a peak near 0 ppm flattens other signals, Y limits " +
                "are taken from outside ±0.10 ppm. The peak is not removed: arrows show " +
                "where it continues off scale."),
            TextWrapping = TextWrapping.Wrap
        });
        StackPanel fields = new()
        {
            Margin = new Thickness(0, 10, 0, 0)
        };
        content.Children.Add(fields);
        // The boxes start from the bounds the plot currently displays, whatever mode produced
        // them, so switching to Manual begins from the visible range.
        AcquiredYBounds initial = Plot.DisplayedSpectrumY;
        // es-ES writes a comma decimal separator and en-GB a point, so 1234.5 shows as "1234,5" in
        // Spanish. Formatting in Decimal and parsing in Apply use this same culture, so the shown
        // text parses back.
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        var low = Decimal(ES("Intensidad mínima", "Minimum intensity"),
            "SpectrumYMinimum", initial.Low);
        var high = Decimal(ES("Intensidad máxima", "Maximum intensity"),
            "SpectrumYMaximum", initial.High);
        TextBlock warning = new() { TextWrapping = TextWrapping.Wrap };
        content.Children.Add(warning);
        choice.SelectionChanged += (_, _) =>
        {
            // Each index is cast to AcquiredYMode. This depends on the three items being
            // added as Automatic, Full and Manual in enum order.
            bool manual = choice.SelectedIndex == (int)AcquiredYMode.Manual;
            low.IsEnabled = manual;
            high.IsEnabled = manual;
            // Only Full gets its own warning; Automatic and Manual both show the clipping text.
            warning.Text = choice.SelectedIndex == (int)AcquiredYMode.Full
                ? ES(
                    "Completa priorizará la señal diana cuando pueda recuperar la escala sin recortarla. Una señal fuera del rango demostrado no se usa para limitar la altura de los bloques.",
                    "Complete prioritizes the target signal when it can do so without clipping it. A signal outside the demonstrated range is not used to cap overview block height.")
                : ES(
                    "Recorta el eje a los límites indicados, conservando signo y ceros. No interpola, no reescala señales y no cambia los ajustes.",
                    "Limits the spectrum's Y axis to the requested range, preserving sign and zero. No interpolation, signal rescaling or fit changes.");
        };
        choice.SelectedIndex = (int)Plot.SpectrumYMode;
        WrapPanel buttons = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        content.Children.Add(buttons);
        // IsCancel lets Escape or this button close the dialog without applying anything.
        buttons.Children.Add(new Button
        {
            Content = ES("Cancelar", "Cancel"),
            IsCancel = true
        });
        // IsDefault makes Enter run the apply handler below.
        Button apply = new()
        {
            Name = "ApplySpectrumY",
            Content = ES("Aplicar a la vista", "Apply to view"),
            IsDefault = true
        };
        buttons.Children.Add(apply);
        apply.Click += (_, _) =>
        {
            try
            {
                // The limits are parsed even when the mode is not Manual. A box with invalid text
                // therefore blocks any mode change, and the mode and limits change together.
                Plot.ConfigureSpectrumY((AcquiredYMode)choice.SelectedIndex,
                    new AcquiredYBounds(double.Parse(low.Text, NumberStyles.Float, culture),
                    double.Parse(high.Text, NumberStyles.Float, culture)));
                window.DialogResult = true;
                window.Close();
            }
            catch (Exception exception)
            {
                // The catch covers a parse failure as well as anything thrown by
                // ConfigureSpectrumY. Because the window is not closed, the user can correct the
                // text and retry.
                Status.Text = UiText.T("La escala Y no se modificó. ") + exception.Message;
            }
        };
        window.ShowDialog();

        string ES(string spanish, string english) => es ? spanish : english;

        // Labels and boxes are appended to fields in call order, so Minimum sits above Maximum.
        // "G6" keeps six significant digits, so 0.000123456789 shows as 0.000123457. Applying
        // re-parses that rounded text, not the original double.
        TextBox Decimal(string label, string name, double value)
        {
            fields.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(0, 6, 0, 2)
            });
            TextBox box = new()
            {
                Name = name,
                Text = value.ToString("G6", culture)
            };
            fields.Children.Add(box);
            return box;
        }
    }
}
