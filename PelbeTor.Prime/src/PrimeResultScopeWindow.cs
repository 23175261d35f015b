/*
 * Builds a scrolling page of cards from whichever inputs are present: the global average with its
 * distribution description and notice, the list of completed ramp sources, and the selected
 * session when it has both a study and a map. When none of these applies, a single "no results"
 * line is shown instead. A right-aligned close button always ends the page.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

/// <summary>
/// Read-only summary that keeps the global average apart from the selected ramp: what the
/// displayed result covers (ramps, axis, status) and how it was obtained. No inversion, change or
/// export happens here.
/// </summary>
internal sealed class PrimeResultScopeWindow : PrimeWindow
{
    public PrimeResultScopeWindow(Window owner, Average2D? average, IReadOnlyList<RampMapSource>? sources, PrimeSession? session)
    {
        // The UI language is read once here and chooses the titles; the body lines also pass
        // through UiText.F or TranslateDisplay.
        var es = UiText.Language == "es";
        Owner = owner; Title = es ? "Prime · resumen y medias" : "Prime · summary and means";
        Width = 860; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel();
        if (average is not null)
        {
            var measure = average.DescribeDistribution();
            body.Children.Add(StudioUi.Card(StudioUi.Section(es ? "PROMEDIO GLOBAL DE RAMPAS" : "GLOBAL RAMP AVERAGE",
                UiText.F($"{average.Sources.Length} rampas · eje {average.AxisMode} ({average.AxisUnit}) · respuesta {average.ResponseBasis}\nEstado: {average.Status} · revisión {average.RevisionId}\n") +
                measure.ToString() + "\n" + UiText.TranslateDisplay(average.Notice)), true));
        }
        // A null or empty source list adds no card.
        if (sources is { Count: > 0 })
            body.Children.Add(StudioUi.Card(StudioUi.Section(es ? "RAMPAS COMPLETADAS" : "COMPLETED RAMPS",
                string.Join("\n", sources.Select(s => $"{s.Label} · {s.AxisMode} · {s.Id}")))));
        // A session without a study or without a map adds no card.
        if (session is { Study: { } study } && session.Map is { } map)
            body.Children.Add(StudioUi.Card(StudioUi.Section(es ? "RAMPA SELECCIONADA" : "SELECTED RAMP",
                UiText.F($"{study.Name} · {study.Rows.Length} experimentos\n") +
                $"{map.Raw.Options.Algorithm} · {map.Calibration.ReferenceStatus} · {map.Calibration.TemperatureStatus}\n" +
                UiText.F($"{session.Distributions.Count} distribuciones de región · {session.Peaks.Count} ajustes de pico"))));
        // Checked before the close button is added, so only the cards count.
        if (body.Children.Count == 0)
            body.Children.Add(StudioUi.Text(es ? "Todavía no hay resultados calculados." : "No calculated results yet."));
        var close = StudioUi.Action(es ? "Cerrar" : "Close", Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(close);
        Content = new ScrollViewer { Content = body, Padding = new Thickness(22), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
