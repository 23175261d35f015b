using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Guided entry to the experimental DRECT / DREAM review of the linked spectral matrix. It states
/// what the AI review receives (the original b values and signed spectra of the acquisition, never
/// an isolated peak or a ramp average) and hands that matrix to the neural DOSY window; the
/// workbench's conventional settings and results stay unchanged.
/// </summary>
public sealed class SpectralEstimationAiReviewWindow : Window
{
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    public SpectralEstimationAiReviewWindow(ScientificWorkbenchWindow owner, WorkbenchSignal? signal, AnalysisSettings initial,
        string acquisitionFingerprint, Action<ScientificReviewRecord>? retainExperimentalReview)
    {
        Owner = owner;
        // The request is built before any control, so a signal without a spectral region or with
        // mixed-b rows is refused instead of opening an empty review.
        var request = NeuralDosyRequest.FromSignal(signal ?? throw new InvalidOperationException(
            L("Abra el laboratorio desde una señal con matriz espectral.", "Open the workbench from a signal with a spectral matrix.")));
        Title = owner.Product + " · DRECT / DREAM · " + L("revisión IA experimental", "experimental AI review");
        Width = 720; Height = 430; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            Text = L("Matriz adquirida", "Acquired matrix") + $": {request.BSi.Length} b × {request.Ppm.Length} ppm · fRef {request.ReferenceFactor:G7} × fT {request.TemperatureFactor:G7}\n"
                + L("Fuente", "Source") + " SHA-256: " + request.SourceHash + "\n"
                + L("Adquisición", "Acquisition") + ": " + (string.IsNullOrEmpty(acquisitionFingerprint) ? L("no registrada", "not recorded") : acquisitionFingerprint) + "\n"
                + L("Método convencional del laboratorio", "Workbench conventional method") + ": " + initial.InversionMethod
        });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            Text = L("La revisión IA es EXPERIMENTAL: no sustituye la inversión convencional, no confirma especies y no se acepta automáticamente en el proyecto. Prepare columnas y agrupaciones en la ventana siguiente.",
                "The AI review is EXPERIMENTAL: it does not replace the conventional inversion, confirm species or enter the project automatically. Prepare columns and groupings in the next window.")
        });
        var open = new Button { Content = L("Abrir revisión DRECT / DREAM…", "Open DRECT / DREAM review…"), Margin = new Thickness(0, 4, 10, 0), Padding = new Thickness(12, 7, 12, 7) };
        open.Click += (_, _) => new NeuralDosyDirectWindow(this, owner.Product, [request]).ShowDialog();
        var close = new Button { Content = L("Cerrar", "Close"), Margin = new Thickness(0, 4, 10, 0), Padding = new Thickness(12, 7, 12, 7) };
        close.Click += (_, _) => Close();
        panel.Children.Add(new WrapPanel { Children = { open, close } });
        DesktopUiLocalization.SetSkip(this, true);
    }
}
