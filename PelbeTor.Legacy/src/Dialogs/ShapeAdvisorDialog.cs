/*
 * Collects three axis lengths or tensor eigenvalues, plus thresholds and options, from the form,
 * passes them to MolecularShapeAdvisor.Evaluate and shows the recommendation it returns. Each
 * change handler calls Refresh, which rebuilds the evidence from the controls, evaluates it again
 * and updates the labels, the preview, the text blocks and the confirm button. The ready flag
 * blocks Refresh while the constructor or SetEvidence fills the controls, so events raised partway
 * through do not evaluate half-filled input. ConfirmSelection evaluates once more, stamps the
 * review time and stores the result in Selection.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Markup;
using PelbeTor.Core.Analysis;
namespace PelbeTor.Desktop.Dialogs { public partial class ShapeAdvisorDialog : Window { bool ready;
    /// <summary>
    /// Set only by a successful ConfirmSelection, so it stays null when the window closes without
    /// confirming.
    /// </summary>
    public ShapeRecommendation Selection { get; private set; }
    /// <summary>
    /// Reflects the most recent Refresh, because CurrentRecommendation is replaced on each
    /// evaluation.
    /// </summary>
    public bool CanConfirmSelection => CurrentRecommendation.CanApply;
    /// <summary>
    /// Order must match the EvidenceKindBox items, since combo indexes are mapped through this
    /// array and Refresh treats index 2 as the tensor-eigenvalue case.
    /// </summary>
    readonly MolecularShapeEvidenceKind[] kinds = { MolecularShapeEvidenceKind.UserEstimate, MolecularShapeEvidenceKind.GeneratedStructure, MolecularShapeEvidenceKind.StructuralRotationalTensor };
    /// <summary>
    /// Order must match the ApproximationBox items for the same index mapping.
    /// </summary>
    readonly TriaxialApproximation[] approximations = { TriaxialApproximation.None, TriaxialApproximation.PairedProlate, TriaxialApproximation.PairedOblate };
    public ShapeRecommendation CurrentRecommendation { get; private set; } = new();
    public ShapeAdvisorDialog(string moleculeTitle, string currentModel, double currentP, double currentQ, ShapeRecommendation existing = null) {
        InitializeComponent();
        EvidenceKindBox.ItemsSource = new[] { "Semiejes estimados por el usuario", "Semiejes de una estructura / modelo 3D", "Eigenvalores del tensor de giro estructural" };
        ApproximationBox.ItemsSource = new[] { "Mantener indeterminada · no aplicar", "Aproximar como alargado (prolato)", "Aproximar como aplanado (oblato)" };
        // These selections happen while ready is still false, so their change events do not
        // evaluate.
        EvidenceKindBox.SelectedIndex = 0; ApproximationBox.SelectedIndex = 0;
        MoleculeHeading.Text = string.IsNullOrWhiteSpace(moleculeTitle) ? "Resonancia sin identificación molecular confirmada" : moleculeTitle;
        CurrentModelText.Text = $"Modelo actual: {currentModel} · P = {Format(currentP)} · Q = {Format(currentQ)}. Se mantiene al cerrar sin aplicar.";
        // Set before the final step so that one evaluation runs; SetEvidence ends with its own
        // Refresh.
        ready = true;
        if (existing != null) SetEvidence(existing.Evidence);
        else Refresh();
    }
    public void SetEvidence(MolecularShapeEvidence evidence) {
        ArgumentNullException.ThrowIfNull(evidence); ready = false;
        // Array.IndexOf gives -1 for a kind missing from the array, which leaves the box with no
        // selection.
        EvidenceKindBox.SelectedIndex = Array.IndexOf(kinds, evidence.Kind);
        // Non-finite values show as blank fields, and Parse reads blanks back as NaN.
        FirstAxisBox.Text = Editable(evidence.First); SecondAxisBox.Text = Editable(evidence.Second); ThirdAxisBox.Text = Editable(evidence.Third);
        SourceBox.Text = evidence.Source; UnitsBox.Text = evidence.Units; SphereThresholdBox.Text = Editable(evidence.NearSphereRatio);
        SymmetryBox.Text = Editable(evidence.AxialSymmetryTolerancePercent); FlexibleCheck.IsChecked = evidence.IsFlexibleMolecule;
        EquivalentSolidCheck.IsChecked = evidence.AcceptEquivalentSolid; ApproximationBox.SelectedIndex = Array.IndexOf(approximations, evidence.TriaxialApproximation);
        ready = true; Refresh();
    }
    public bool ConfirmSelection(bool closeWindow = true) {
        // Evaluates again so the stored selection matches the current text even if no change event
        // fired.
        Refresh(); if (!CanConfirmSelection) return false;
        CurrentRecommendation.ReviewedAtUtc = DateTimeOffset.UtcNow; Selection = CurrentRecommendation;
        // DialogResult can only be set on a window shown with ShowDialog, so a modeless window is
        // closed directly.
        if (closeWindow && IsLoaded) { if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) DialogResult = true; else Close(); }
        return true;
    }
    /// <summary>
    /// Fields that are blank or unparseable become NaN, and a combo with no selection becomes the
    /// enum value -1.
    /// </summary>
    private MolecularShapeEvidence ReadEvidence() => new() {
        Kind = EvidenceKindBox.SelectedIndex >= 0 ? kinds[EvidenceKindBox.SelectedIndex] : (MolecularShapeEvidenceKind)(-1),
        First = Parse(FirstAxisBox.Text), Second = Parse(SecondAxisBox.Text), Third = Parse(ThirdAxisBox.Text), Source = SourceBox.Text, Units = UnitsBox.Text,
        NearSphereRatio = Parse(SphereThresholdBox.Text), AxialSymmetryTolerancePercent = Parse(SymmetryBox.Text), IsFlexibleMolecule = FlexibleCheck.IsChecked == true,
        AcceptEquivalentSolid = EquivalentSolidCheck.IsChecked == true, TriaxialApproximation = ApproximationBox.SelectedIndex >= 0 ? approximations[ApproximationBox.SelectedIndex] : (TriaxialApproximation)(-1)
    };
    private void Refresh() {
        if (!ready) return;
        CurrentRecommendation = MolecularShapeAdvisor.Evaluate(ReadEvidence()); var c = CurrentRecommendation;
        bool causal = EvidenceKindBox.SelectedIndex == 2;
        FirstLabel.Text = causal ? "Eigenvalor λ₁" : "Semieje 1"; SecondLabel.Text = causal ? "Eigenvalor λ₂" : "Semieje 2"; ThirdLabel.Text = causal ? "Eigenvalor λ₃" : "Semieje 3";
        AxisHint.Text = causal ? "Tres eigenvalores del tensor de giro de la misma conformación. Se comparan sus raíces cuadradas; el orden es indiferente." :
            "Tres semiejes de la misma estructura o estimación, en una escala común. El orden es indiferente. No son valores de Rh.";
        // Only enabled while the flexible box is checked, but its checked state is still read by
        // ReadEvidence.
        EquivalentSolidCheck.IsEnabled = FlexibleCheck.IsChecked == true;
        ApproximationBox.IsEnabled = c.ShapeClass == MolecularShapeClass.Triaxial;
        ClassificationText.Text = c.Classification;
        // With no suggested Q the preview is hidden and gets NaN as its aspect.
        ShapePreview.Visibility = c.SuggestedAspectQ is null ? Visibility.Collapsed : Visibility.Visible;
        ShapePreview.ShapeName = c.SelectedGeometryModel == "Esfera" ? "sphere" : "ellipsoid";
        ShapePreview.AspectQ = c.SuggestedAspectQ ?? double.NaN;
        RatioText.Text = c.ShapeClass == MolecularShapeClass.Unknown ? "" : $"Ejes ordenados: {Format(c.LargestAxis)} : {Format(c.MiddleAxis)} : {Format(c.SmallestAxis)}\nMayor / menor = {Format(c.LongToShortRatio)} · anisotropía relativa = {Format(c.RelativeAnisotropy)}";
        // The deformation line is appended only when the percentage is above zero.
        ModelText.Text = c.SuggestedAspectQ is double q ? "Modelo equivalente: " + c.SelectedGeometryModel + " · Q = " + Format(q) + (c.PairedAxisDeformationPercent > 0 ? "\nDeformación de los ejes pareados: " + Format(c.PairedAxisDeformationPercent) + " %" : "")
            : c.ShapeClass == MolecularShapeClass.Triaxial ? "Tres ejes distintos: revisa si deseas una aproximación axial explícita." : "Completa la evidencia para obtener una propuesta.";
        DiagnosticText.Text = c.Diagnostic; NotesText.Text = string.Join("\n\n", c.Notes); ConfirmButton.IsEnabled = CanConfirmSelection;
    }
    /// <summary>
    /// Commas become dots, so " 1,5 " parses as 1.5 and "1,000" parses as 1; "1.000,5" becomes
    /// "1.000.5", fails and yields NaN.
    /// </summary>
    private static double Parse(string value) => double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    /// <summary>
    /// Uses five significant digits with a comma decimal separator, so 1.23456789 shows as "1,2346"
    /// and NaN shows as "—".
    /// </summary>
    private static string Format(double value) => double.IsFinite(value) ? value.ToString("G5", CultureInfo.GetCultureInfo("es-ES")) : "—";
    /// <summary>
    /// Twelve significant digits in the invariant culture keep values readable by Parse when
    /// written back into the text boxes.
    /// </summary>
    private static string Editable(double value) => double.IsFinite(value) ? value.ToString("G12", CultureInfo.InvariantCulture) : "";
    private void Evidence_Changed(object sender, RoutedEventArgs e) => Refresh(); private void Confirm_Click(object sender, RoutedEventArgs e) => ConfirmSelection(true);
    private void Cancel_Click(object sender, RoutedEventArgs e) { if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) DialogResult = false; else Close(); }
    /// <summary>
    /// Escape takes the same path as the cancel button.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Cancel_Click(sender, e); e.Handled = true; } }
    /// <summary>
    /// Clicks that start on a Button are skipped, so header buttons still work instead of starting
    /// a window drag.
    /// </summary>
    private void Header_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Button) DragMove(); }
    }
}
