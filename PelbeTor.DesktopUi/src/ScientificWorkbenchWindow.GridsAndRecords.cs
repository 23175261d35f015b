/*
 * Builds the DataGrid columns for this window and holds the row and record types its grids and
 * documents use. ConfigureColumns replaces a grid's columns with wrapping text templates under
 * padding-free styles, and ConfigureReadOnlyColumns adds plain bound text columns formatted in the
 * UI culture. AddUncertaintySource appends a row to uncertaintySources stamped with the current
 * signal fingerprint. MatrixEditor keeps a DataTable behind an editable grid that starts as an
 * identity matrix, and Read returns it as nested double arrays once pending edits commit.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window {
    /// <summary>
    /// Clearing first lets repeated calls replace the columns rather than append to them. Every
    /// column gets an equal star width.
    /// </summary>
    private void ConfigureColumns(DataGrid grid, params (string Binding, string English, string Spanish)[] columns) {
        grid.Columns.Clear();
        // The style is based on the implicit DataGridCell style, or on none if no resource is
        // found, so the theme carries over and only the padding changes.
        var cell = new Style(typeof(DataGridCell), TryFindResource(typeof(DataGridCell)) as Style);
        cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        grid.CellStyle = cell;
        var header = new Style(typeof(DataGridColumnHeader), TryFindResource(typeof(DataGridColumnHeader)) as Style);
        // A null content template lets the TextBlock header set below show as given, with its
        // wrapping and 180 width cap.
        header.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, null));
        header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        grid.ColumnHeaderStyle = header;
        foreach (var definition in columns) {
            // Each cell is a wrapping TextBlock bound to the column's path, built through a
            // factory because a template's visual tree needs one.
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(definition.Binding));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(MarginProperty, new Thickness(3, 2, 3, 2));
            grid.Columns.Add(new DataGridTemplateColumn {
                Header = new TextBlock { Text = L(definition.English, definition.Spanish),
                    Margin = new Thickness(3, 2, 3, 2), TextWrapping = TextWrapping.Wrap, MaxWidth = 180 },
                CellTemplate = new DataTemplate { VisualTree = text }, Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }
    }
    /// <summary>
    /// A null value gives the localized unknown word plus the unit. Otherwise G6 keeps six
    /// significant digits, so 0.0012345678 with unit "g/L" becomes "0.00123457 g/L", with the
    /// decimal separator following UiText.Culture.
    /// </summary>
    internal static string RangeText(ExchangeNumberField value) => value.Value is null
        ? L("desconocida", "unknown") + " " + value.Unit
        : value.Value.Value.ToString("G6", UiText.Culture) + " " + value.Unit;
    /// <summary>
    /// Unlike ConfigureColumns, grid styles are left as they are. Turning off auto-generation makes
    /// these the only columns shown.
    /// </summary>
    internal static void ConfigureReadOnlyColumns(DataGrid grid, params (string Binding, string English, string Spanish)[] columns) {
        grid.AutoGenerateColumns = false;
        grid.Columns.Clear();
        foreach (var definition in columns) {
            grid.Columns.Add(new DataGridTextColumn {
                Header = new TextBlock { Text = L(definition.English, definition.Spanish), TextWrapping = TextWrapping.Wrap, MaxWidth = 190 },
                Binding = new Binding(definition.Binding) { ConverterCulture = UiText.Culture },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }
    }
    /// <summary>
    /// Value is stored as an invariant "R" string so the number round-trips, and null gives empty
    /// Value and ValueEvidence. SourceHash is null when no signal is loaded. Every row added here
    /// shares the "current-acquisition" group.
    /// </summary>
    private void AddUncertaintySource(string id, string kind, string unit, double? value, bool enabled = false)
        => uncertaintySources.Add(new UncertaintySourceRow { Id = id, Kind = kind, Unit = unit,
            Value = value?.ToString("R", CultureInfo.InvariantCulture) ?? "", Enabled = enabled, SharedGroup = "current-acquisition",
            SourceHash = signal?.Fingerprint,
            ValueEvidence = value is null ? "" : "Nominal copied from linked signal/settings; this is NOT evidence for its uncertainty." });
    private sealed record ExchangeDraft(ScientificExchangeRecipe Recipe, ScientificExchangeMetadata Metadata);
    private sealed record PreparedSampleStudies(string Kind, string InputJson, SampleComparisonResult Comparison, SampleKineticResult Kinetics, ScientificReviewRecord Review, bool Historical = false);
    public sealed record UncertaintyBudgetDocument(string Schema, string SourceFingerprint, string AcquisitionFingerprint,
        ScientificUncertaintyBudget Budget, double? MeanRhAngstrom, string MomentEvidence, bool ApparentMassReviewed);
    /// <summary>
    /// Numbers are held as strings, as Value is filled above. New rows default to fit, scale and
    /// gaussian.
    /// </summary>
    public sealed class UncertaintySourceRow {
        public bool Enabled { get; set; }
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "fit";
        public string Effect { get; set; } = "scale";
        public string Unit { get; set; } = "";
        public string Value { get; set; } = "";
        public string StandardUncertainty { get; set; } = "";
        public string Distribution { get; set; } = "gaussian";
        public string Evidence { get; set; } = "";
        public string? SourceHash { get; set; }
        public string ValueEvidence { get; set; } = "";
        public string SharedGroup { get; set; } = "";
    }
    private sealed class MatrixEditor {
        private readonly DataTable values;
        public DataGrid Grid { get; }
        public MatrixEditor(string[] names, Action edited) {
            values = new DataTable(); Grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = false,
                MinHeight = 130, MaxHeight = 200, Margin = new Thickness(4), HeadersVisibility = DataGridHeadersVisibility.Column };
            values.Columns.Add("Source", typeof(string));
            Grid.Columns.Add(new DataGridTextColumn { Header = L("Fuente", "Source"), Binding = new Binding("Source"), IsReadOnly = true, Width = 170 });
            // Row labels and headers both use the names mapped through CorrelationSourceName.
            names = names.Select(CorrelationSourceName).ToArray();
            for (int i = 0; i < names.Length; i++) {
                // With three names the table has columns Source, C0, C1 and C2. The second row
                // starts as (name, 0, 1, 0), so every row carries its own diagonal 1.
                values.Columns.Add("C" + i, typeof(double));
                Grid.Columns.Add(new DataGridTextColumn { Header = names[i], Binding = new Binding("C" + i), Width = 130 });
            }
            for (int i = 0; i < names.Length; i++)
                values.Rows.Add(new object[] { names[i] }.Concat(Enumerable.Range(0, names.Length).Select(j => (object)(i == j ? 1d : 0d))).ToArray());
            Grid.ItemsSource = values.DefaultView;
            // The callback fires as an edit ends, before the new value is committed to the table.
            Grid.CellEditEnding += delegate { edited(); };
        }
        public double[][] Read() {
            // Both the cell edit and the row edit must commit, or the read stops with an
            // ArgumentException. Column 0 holds the labels and is skipped, so n names give an n×n
            // result.
            if (!Grid.CommitEdit(DataGridEditingUnit.Cell, true) || !Grid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new ArgumentException("Finish the correlation-matrix edit first.");
            return values.Rows.Cast<DataRow>().Select(row => Enumerable.Range(1, values.Columns.Count - 1)
                .Select(i => Convert.ToDouble(row[i], CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }
    }
}
