using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Desktop.Dialogs;

/// <summary>
/// Scientific review of the selected resonance and ramp: the saved results of every ramp side by
/// side, candidate evidence, and the editable uncertainty budget and observed multiplicity, which
/// are saved through the workspace (it checks each contribution).
/// </summary>
public sealed class ScientificReviewDialog : Window
{
    private readonly WorkspaceViewModel workspace;
    private readonly ScientificReviewSnapshot snapshot;
    private readonly List<OutputUncertaintyContribution> contributions;
    private readonly TextBox independence, notes, multiplicity, method, evidence;
    private readonly CheckBox independent, conditionalFit;
    private readonly TextBlock status = DialogLayout.Text("");

    public ScientificReviewDialog(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        snapshot = workspace.BuildScientificReview();
        Title = "Revisión científica · PelbeTor";
        Width = 900; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(DialogLayout.Text(snapshot.Heading, bold: true));
        body.Children.Add(DialogLayout.Text(snapshot.Status));
        body.Children.Add(new DataGrid { ItemsSource = snapshot.ComparisonRows, IsReadOnly = true, AutoGenerateColumns = true, MaxHeight = 260 });
        if (snapshot.CandidateContext.Length > 0) body.Children.Add(DialogLayout.Text(snapshot.CandidateContext));
        foreach (var candidate in snapshot.Candidates) body.Children.Add(DialogLayout.Text("• " + candidate));

        body.Children.Add(DialogLayout.Text("Presupuesto de incertidumbre (u estándar en unidades de salida)", bold: true));
        contributions = snapshot.Budget.Contributions.Select(c => new OutputUncertaintyContribution
        { Output = c.Output, Source = c.Source, Method = c.Method, StandardUncertainty = c.StandardUncertainty, Evidence = c.Evidence }).ToList();
        body.Children.Add(new DataGrid { ItemsSource = contributions, AutoGenerateColumns = true, CanUserAddRows = snapshot.CanEditEvidence, IsReadOnly = !snapshot.CanEditEvidence, MinHeight = 90 });
        independent = new CheckBox { Content = "Contribuciones independientes declaradas", IsChecked = snapshot.Budget.IndependentContributionsDeclared };
        conditionalFit = new CheckBox { Content = "Incluir la incertidumbre condicional del ajuste", IsChecked = snapshot.Budget.IncludeConditionalFit };
        independence = Field(body, "Evidencia de independencia", snapshot.Budget.IndependenceEvidence);
        body.Children.Insert(body.Children.Count - 2, independent);
        body.Children.Add(conditionalFit);
        notes = Field(body, "Notas", snapshot.Budget.Notes);
        body.Children.Add(DialogLayout.Text("Multiplicidad observada", bold: true));
        multiplicity = Field(body, "Multiplicidad", snapshot.Multiplicity.Multiplicity);
        method = Field(body, "Método", snapshot.Multiplicity.Method);
        evidence = Field(body, "Evidencia de la medición", snapshot.Multiplicity.Evidence);
        body.Children.Add(status);
        if (!snapshot.CanEditEvidence)
            status.Text = "Elige una resonancia y una rampa para editar las evidencias.";
        var content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = snapshot.CanEditEvidence ? DialogLayout.Build(content, Save, this) : content;
    }

    private static TextBox Field(Panel panel, string label, string value)
    {
        panel.Children.Add(DialogLayout.Text(label));
        var box = new TextBox { Text = value, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 26 };
        panel.Children.Add(box);
        return box;
    }

    private void Save()
    {
        try
        {
            workspace.SaveScientificReviewEvidence(snapshot.TraceId, snapshot.ScopeKey,
                new OutputUncertaintyBudget
                {
                    Contributions = contributions,
                    IndependentContributionsDeclared = independent.IsChecked == true,
                    IncludeConditionalFit = conditionalFit.IsChecked == true,
                    IndependenceEvidence = independence.Text,
                    Notes = notes.Text
                },
                new ObservedMultiplicityEvidence { Multiplicity = multiplicity.Text, Method = method.Text, Evidence = evidence.Text });
            DialogResult = true;
        }
        catch (ArgumentException error) { status.Text = error.Message; }
    }
}
