/*
 * Builds a modal window that explains why a map calculation stopped and lets the user pick a
 * follow-up. The window lists each failure reason and shows a table of the rejected columns,
 * sorted by S/R. It plots the selected column's raw signal against b. Buttons can open help or
 * save the failure as JSON without closing the window. Choosing to inspect spectra or review
 * parameters sets RequestedAction and, for spectra, SelectedPpm, then closes the window, so the
 * owner reads these properties after ShowDialog returns.
 */
global using System;
global using System.Collections.Generic;
global using System.Globalization;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using PelbeTor.Core;
global using SolventViscosity = PelbeTor.Core.Analysis.SolventViscosity;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
namespace PelbeTor.Prime.App;

/// <summary>
/// Carries a ppm position, a band index and an optional Q value.
/// </summary>
public sealed record PlotPeakTarget(double Ppm, int BandIndex, double? Q);

internal sealed class ScreeningFailureWindow : PrimeWindow
{
    /// <summary>
    /// Stays null unless a button sets it before closing; the values are "attenuation" or
    /// "options".
    /// </summary>
    internal string? RequestedAction { get; private set; }
    /// <summary>
    /// Set only together with the "attenuation" action, from the selected row's Ppm.
    /// </summary>
    internal double? SelectedPpm { get; private set; }
    public ScreeningFailureWindow(Window owner, MapScreeningFailure failure)
    {
        Owner = owner;
        Title = "Prime · por qué no se pudo calcular este mapa";
        Width = 1070; Height = 800; MinWidth = 850; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var header = StudioUi.Section("CÁLCULO DETENIDO · RESULTADO ANTERIOR CONSERVADO",
            $"0 de {failure.Report.Columns.Length} columnas aceptadas · " +
            $"{failure.MinimumPpm:G5} a {failure.MaximumPpm:G5} ppm · {failure.DistinctB} b distintos · {failure.Algorithm}");
        header.Children.Insert(1, StudioUi.Text("Veamos qué impide el cálculo", 26, true));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var content = new StackPanel();
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            MinHeight = 150,
            MaxHeight = 235,
            SelectionMode = DataGridSelectionMode.Single
        };
        var actions = new WrapPanel();
        actions.Children.Add(StudioUi.Action("Ver espectros de la región", () =>
        {
            // With no row selected it throws before setting any property, so the window stays open
            // and no action is recorded.
            if (grid.SelectedItem is not DosyAttenuationColumn column)
                throw new InvalidOperationException("Seleccione una fila de la tabla.");
            SelectedPpm = column.Ppm;
            RequestedAction = "attenuation";
            Close();
        }, primary: true));
        actions.Children.Add(StudioUi.Action("Revisar parámetros…", () => { RequestedAction = "options"; Close(); }));
        actions.Children.Add(StudioUi.Action("Ayuda paso a paso", () => new HelpWindow(this, "No hay atenuaciones", null).ShowDialog()));
        actions.Children.Add(StudioUi.Action("Guardar diagnóstico…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = $"{UiText.T("Diagnóstico JSON")}|*.json", FileName = "diagnostico_atenuaciones.json" };
            // Blocks on the asynchronous save, so the window does not respond until the JSON file
            // is written.
            if (dialog.ShowDialog(this) == true) PrimeJson.SaveAsync(dialog.FileName, failure, CancellationToken.None).GetAwaiter().GetResult();
        }));
        actions.Children.Add(StudioUi.Action("Cerrar", Close));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        foreach (var reason in failure.Reasons)
            content.Children.Add(StudioUi.Card(StudioUi.Section($"{reason.Columns} columnas · {reason.Description.Split(" / ")[0]}", reason.NextStep), true));
        content.Children.Add(StudioUi.Text("Seleccione una columna para revisar su atenuación original", 16, true));
        foreach (var (header2, path, width) in new[] { ("δ ppm", "Ppm", 1.0), ("S/R inicial", "Snr", 1.0), ("Puntos útiles", "UsefulPoints", 1.0), ("Transición", "TransitionPoints", 1.0), ("Motivo", "Explanation", 4.0) })
            grid.Columns.Add(new DataGridTextColumn { Header = header2, Binding = new Binding(path) { StringFormat = path is "Ppm" or "Snr" ? "G6" : null }, Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
        var attenuation = new CurvePlot { Height = 210, Title = "Atenuación de la columna rechazada · sin ajuste", XLabel = "b / 10⁹ s m⁻²" };
        var exportAttenuation = PrimePngExport.Button(this, attenuation,
            () => PrimePngExport.Name("rejected_attenuation", (grid.SelectedItem as DosyAttenuationColumn)?.Ppm),
            null, "ExportRejectedAttenuationButton", "PNG · alta resolución…", "PNG · high resolution…");
        // Stays disabled until the selection handler has drawn a curve with data.
        exportAttenuation.IsEnabled = false;
        grid.SelectionChanged += (_, _) =>
        {
            exportAttenuation.IsEnabled = false;
            // Returns early, leaving the previous curve in place, if b values or observations are
            // missing, if their counts differ, or if the column index falls outside any row. For
            // example, 12 b values need exactly 12 rows, each longer than the column's Index.
            if (grid.SelectedItem is not DosyAttenuationColumn selected || failure.BValuesSi is not { } bAxis ||
                failure.ObservedByExperiment is not { } observed || observed.Length != bAxis.Length ||
                observed.Any(row => selected.Index < 0 || selected.Index >= row.Length)) return;
            attenuation.Title = $"Columna δ {selected.Ppm:F5} ppm · señal firmada del intento fallido, sin ajuste";
            attenuation.Curves = new[] { new PlotCurve("Medida",
                bAxis.Select(v => v * 1e-9).ToArray(), observed.Select(row => row[selected.Index]).ToArray(), Brushes.RoyalBlue, false) };
            attenuation.InvalidateVisual();
            exportAttenuation.IsEnabled = PrimePngExport.HasData(attenuation);
        };
        grid.ItemsSource = failure.Report.Columns.OrderByDescending(c => c.Snr).ToArray();
        // The handler is attached before this, so selecting the first row fires it and draws the
        // highest-S/R column as soon as the window opens.
        grid.SelectedIndex = 0;
        content.Children.Add(grid);
        // The plot and its export button are added only when both arrays exist, which is the same
        // data the handler needs before it can draw.
        if (failure.BValuesSi is not null && failure.ObservedByExperiment is not null)
        {
            exportAttenuation.HorizontalAlignment = HorizontalAlignment.Right;
            content.Children.Add(exportAttenuation);
            content.Children.Add(attenuation);
        }
        content.Children.Add(new Expander
        {
            Header = "Ruido y trazabilidad · no es ausencia de moléculas",
            Content = StudioUi.Text($"σ = {failure.Report.NoiseSigma:G8}\n{failure.Report.NoiseEvidence}\nEntrada SHA-256: {failure.StudyFingerprint}\nEste diagnóstico no reemplaza un mapa ni relaja filtros científicos.", 12)
        });
        // Added last so that, under the DockPanel's default last-child fill, the scroll area takes
        // the space between the header and the button row.
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
}
