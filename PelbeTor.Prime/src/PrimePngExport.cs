/*
 * Builds a localized high-resolution PNG export button for a CurvePlot and composes the suggested
 * file name. On click, an optional blocking predicate is checked first. Then HasData confirms the
 * plot has something drawable, and the plot goes to PngExportDialog.SavePlot with a callback that
 * calls plot.ExportPng. The button's label and tooltip follow UiText.LanguageChanged until the
 * owner window closes.
 */
using System.Globalization;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

/// <summary>Explicit high-resolution export for the currently rendered Prime views.</summary>
internal static class PrimePngExport
{
    internal static string T(string es, string en)
        => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Example: Name("spectrum", 0.5) gives "Prime_spectrum_delta_0.5000.png", and Name("spectrum")
    /// gives "Prime_spectrum.png". The invariant culture keeps a decimal point in the name whatever
    /// the user's locale.
    /// </summary>
    internal static string Name(string view, double? ppm = null)
        => "Prime_" + view + (ppm.HasValue
            ? "_delta_" + ppm.Value.ToString("F4", CultureInfo.InvariantCulture)
            : "") + ".png";

    internal static Button Button(Window owner, CurvePlot plot,
        Func<string> suggestedName, Func<bool>? blocked = null,
        string? name = null, string esLabel = "PNG · alta resolución…",
        string enLabel = "PNG · high resolution…")
    {
        var button = StudioUi.Action(T(esLabel, enLabel), () =>
        {
            // A blocked state ignores the click without any message.
            if (blocked?.Invoke() == true) return;
            if (!HasData(plot))
                throw new InvalidOperationException(T(
                    "La gráfica no contiene puntos exportables.",
                    "The chart contains no exportable points."));

            PngExportDialog.SavePlot(owner, plot, suggestedName(),
                (path, options) => plot.ExportPng(path, options, true, default));
        }, false);
        if (name is not null) button.Name = name;
        void Localize()
        {
            button.Content = T(esLabel, enLabel);
            button.ToolTip = T(
                "Exportar la vista actual con resolución y DPI elegidos, sin cambiar datos, selección ni resultados.",
                "Export the current view at the selected resolution and DPI without changing data, selection or results.");
        }
        // LanguageChanged may be raised off the UI thread, so the update is queued on the owner's
        // dispatcher. It is skipped once dispatcher shutdown has begun.
        void LocalizeFromAnyThread(object? sender, EventArgs e)
        {
            if (owner.Dispatcher.HasShutdownStarted) return;
            owner.Dispatcher.BeginInvoke(Localize);
        }
        UiText.LanguageChanged += LocalizeFromAnyThread;
        // Unsubscribing when the owner closes stops the static event from keeping the button and
        // its window reachable.
        owner.Closed += (_, _) => UiText.LanguageChanged -= LocalizeFromAnyThread;
        Localize();
        return button;
    }

    /// <summary>
    /// True if any vertical marker has a finite X, or any curve has at least two points with finite
    /// X and Y. Under a log X axis, X must also be positive. Zip stops at the shorter of X and Y.
    /// Example with log X, X=[0,1,2] and Y=[1,NaN,3]: only (2,3) qualifies, so the count is 1 and
    /// that curve alone is not enough.
    /// </summary>
    internal static bool HasData(CurvePlot plot)
        => plot.VerticalMarkers.Any(m => double.IsFinite(m.X) && (!plot.LogX || m.X > 0))
        || plot.Curves.Any(c => c.X.Zip(c.Y).Count(p
            => double.IsFinite(p.First) && double.IsFinite(p.Second)
            && (!plot.LogX || p.First > 0)) >= 2);
}
