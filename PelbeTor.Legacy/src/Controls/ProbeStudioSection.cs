/*
 * A WPF control that builds its whole layout in code and runs a probe gradient calibration
 * workflow over ramp rows supplied by a bound WorkspaceViewModel. Bind stores the workspace and
 * Refresh rebuilds Ramps from ProbeStudioInputs, reusing rows by RampId. Selecting a grid row runs
 * Select, which rebuilds the condition fields and picks a literature entry, then RenderSelected
 * draws the spectra, the attenuation points and the fit. From there the user measures slopes with
 * the ppm centre and half-width, may refine the point selection on a background task, attaches a
 * literature D, calibrates, and saves a profile locally and optionally to the cloud. The updating
 * flag mutes handlers while code changes selections itself, and selected is the current row that
 * every action reads.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelbeTor.Core.Storage;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Desktop.Controls;

public sealed class ProbeStudioSection : UserControl
{
    /// <summary>
    /// Null until Bind is called; Refresh, Save and the two dialog buttons do nothing while it is
    /// null.
    /// </summary>
    private WorkspaceViewModel? workspace;
    /// <summary>
    /// spectrum overlays every spectrum of the selected row and reports clicked ppm values;
    /// attenuation plots ln(I/I₀) against (g/100)² and reports clicked point indices so points can
    /// be included or excluded.
    /// </summary>
    private readonly ScientificPlot spectrum, attenuation;
    private readonly DataGrid rampTable, pointTable;
    /// <summary>
    /// Free text for the window centre and half-width. Try parses it leniently for display, while
    /// EvaluateSlopes parses it through WorkspaceViewModel.Number inside a try block that shows any
    /// error in status.
    /// </summary>
    private readonly TextBox ppm, window;
    private readonly ComboBox reference, literature;
    private readonly TextBlock literatureDetails;
    private readonly TextBlock status, summary, fitSummary;
    private readonly StackPanel conditions, calibrationFields;
    /// <summary>
    /// confirmed and compositionConfirmed bind to whichever row Select assigns as their
    /// DataContext; synthetic is passed into every Calibrate and FitEvidence call; cloud decides
    /// whether Save also uploads.
    /// </summary>
    private readonly CheckBox confirmed, compositionConfirmed, synthetic, cloud;
    private readonly Button save, calibrate, refine, tableRefine, applyRefinement, undoRefinement;
    private readonly TextBlock refinementStatus, beforeRefinement, afterRefinement;
    private readonly TextBox refinementPoints;
    private readonly StackPanel refinementDetails;
    private readonly Expander refinementPointDetails;
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Set while Refresh or Select change combo boxes or text programmatically, so their change
    /// handlers neither overwrite row fields nor invalidate slopes during that work.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Row currently shown in the detail area, or null when the table is empty. Async and event
    /// handlers compare against it to ignore results that belong to a row that is no longer
    /// selected.
    /// </summary>
    private ProbeStudioRampRow? selected;
    public ObservableCollection<ProbeStudioRampRow> Ramps { get; } = [];

    /// <summary>
    /// Returns English only when UiText.Language equals "en" exactly; any other value, including a
    /// regional form such as "en-GB", falls back to the Spanish text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "en" ? en : es;
    /// <summary>
    /// Builds every control first and lays them out afterwards. The final RenderRefinement call
    /// must stay last, because it reads refine, tableRefine, applyRefinement and undoRefinement,
    /// which are all assigned further down.
    /// </summary>
    public ProbeStudioSection()
    {
        // ReverseX follows the NMR convention of chemical shift decreasing from left to right;
        // clicks in SelectResonance mode write the picked ppm into the centre box.
        spectrum = new() { Height = 310, ReverseX = true,
            InteractionMode = PlotInteractionMode.SelectResonance, XLabel = "δ · ppm", YLabel = "I" };
        attenuation = new() { Height = 240,
            InteractionMode = PlotInteractionMode.TogglePointSelection,
            XLabel = "(g/100)²", YLabel = "ln(I/I₀)" };
        // RowHeight NaN lets each row grow to fit its wrapped Diagnostic text, with MinRowHeight
        // keeping short rows at 38.
        rampTable = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, Height = 210, RowHeight = double.NaN,
            MinRowHeight = 38 };
        pointTable = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, Height = 160 };
        ppm = new TextBox { Text = "4.7" }; window = new TextBox { Text = "0.05" };
        // The index order is load-bearing: the SelectionChanged handler maps indices 0–4 to ppm
        // text and identity codes, and Refresh chooses indices 1 and 2 from the solvent text.
        reference = new ComboBox { ItemsSource = new[] { "H₂O · agua pura / pure water", "HDO · D₂O",
            "CHCl₃ · CDCl₃ (residual)", "DMSO · identidad por confirmar / confirm identity",
            "Otra referencia / other reference" }, SelectedIndex = 0 };
        // Its items are replaced in Select on every row change; LiteratureChoice.Label supplies
        // the displayed text.
        literature = new ComboBox { DisplayMemberPath = nameof(LiteratureChoice.Label) };
        literatureDetails = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        fitSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        conditions = new StackPanel(); calibrationFields = new StackPanel();
        confirmed = new CheckBox(); compositionConfirmed = new CheckBox();
        synthetic = new CheckBox(); cloud = new CheckBox();
        refinementStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        beforeRefinement = new TextBlock { TextWrapping = TextWrapping.Wrap };
        afterRefinement = new TextBlock { TextWrapping = TextWrapping.Wrap };
        refinementPoints = new TextBox { IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        refinementDetails = new StackPanel();
        refinementPointDetails = new Expander();
        scroll = new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // Resource references resolve the theme brushes at run time and follow later changes to
        // those resources.
        SetResourceReference(BackgroundProperty,"BackgroundBrush");SetResourceReference(ForegroundProperty,"TextBrush");
        Content=scroll;
        var root = new StackPanel { Margin = new Thickness(0, 0, 14, 0) }; scroll.Content=root;
        root.Children.Add(T(L("ESTUDIO DE SONDAS", "PROBE STUDIO"), 11, true));
        root.Children.Add(T(L("Del pico de referencia a tu sonda calibrada.", "From the reference peak to your calibrated probe."), 25, true));
        root.Children.Add(T(L("Todas las rampas, sus condiciones y sus pendientes. Escoge una calibración después de compararlas; el estudio conserva el proyecto activo.", "Every ramp, its conditions and its slope. Choose a calibration after comparing them; the study preserves the active project."), 12, false));
        var tools = new WrapPanel{Margin=new Thickness(0,6,0,12)};
        // Passing true bypasses Refresh's unchanged-ID check, so rows are rebuilt even when the
        // ramp list looks the same.
        tools.Children.Add(B(L("Leer todas las rampas","Read all ramps"), () => Refresh(true)));
        tools.Children.Add(B(L("Calcular todas las pendientes","Calculate all slopes"), EvaluateSlopes));
        // Both dialogs open modally and are owned by the hosting window; nothing opens before
        // Bind.
        tools.Children.Add(B(L("Biblioteca en la nube…","Cloud library…"), () => { if(workspace!=null) new Dialogs.ProbeCloudDialog(workspace){Owner=Window.GetWindow(this)}.ShowDialog(); }));
        tools.Children.Add(B(L("Gestionar sondas…","Manage probes…"), () => { if(workspace!=null) new Dialogs.ProbeProfilesDialog(workspace){Owner=Window.GetWindow(this)}.ShowDialog(); }));
        tools.Children.Add(B(L("Exportar estudio…","Export study…"), ExportStudy));
        root.Children.Add(tools);root.Children.Add(summary);
        // Inserting at index 2 places this button after the read and slope buttons and before the
        // cloud button. It shares its action and its enabled state, set in RenderRefinement, with
        // the refine button in the detail card.
        tableRefine=B(L("Refinar R²","Refine R²"),async()=>await RefineSelectedR2Async());tableRefine.ToolTip=L("Refinar la recta de la fila seleccionada","Refine the line of the selected row");tools.Children.Insert(2,tableRefine);
        // Star column for the spectrum card, fixed 320-pixel column for the reference card.
        var top=new Grid{Margin=new Thickness(0,12,0,12)};top.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});top.ColumnDefinitions.Add(new(){Width=new(320)});
        root.Children.Add(top);var left=new StackPanel();
        var tool=new WrapPanel();
        // These buttons change only how the spectrum plot reacts to the mouse; picking a peak in
        // SelectResonance mode updates ppm.Text through PointPicked.
        tool.Children.Add(B(L("Elegir pico","Pick peak"),()=>spectrum.InteractionMode=PlotInteractionMode.SelectResonance));
        tool.Children.Add(B(L("Recuadro","Box zoom"),()=>spectrum.InteractionMode=PlotInteractionMode.ZoomRectangle));
        tool.Children.Add(B(L("Ajustar","Fit view"),()=>spectrum.FitToData()));
        left.Children.Add(tool);left.Children.Add(spectrum);
        left.Children.Add(T(L("Pulsa el pico: se monitoriza el máximo original dentro de la misma ventana ppm en cada espectro. Rueda: zoom · recuadro: arrastrar · Inicio: ajustar.", "Click a peak: each spectrum tracks its original maximum within the same ppm window. Wheel: zoom · box: drag · Home: fit."),11,false));
        top.Children.Add(Card(left));
        var referencePanel=new StackPanel();referencePanel.Children.Add(T(L("1 · Selecciona la referencia","1 · Choose the reference"),17,true));
        referencePanel.Children.Add(Field(L("Identidad orientativa · confirma la especie","Suggested identity · confirm the species"),this.reference));referencePanel.Children.Add(Field(L("Centro de la ventana · ppm","Window centre · ppm"),ppm));referencePanel.Children.Add(Field(L("Semianchura local · ± ppm","Local half-width · ± ppm"),window));
        referencePanel.Children.Add(T(L("Elegir agua o un disolvente no asigna por sí solo un valor de D. Las pendientes se calculan primero, sin Dref.","Choosing water or a solvent does not assign D. Slopes are calculated first, without Dref."),12,false));
        var refCard=Card(referencePanel);Grid.SetColumn(refCard,1);top.Children.Add(refCard);
        root.Children.Add(T(L("2 · Revisa todas las rampas","2 · Review every ramp"),18,true));
        rampTable.ItemsSource=Ramps;
        rampTable.Columns.Add(Column(L("Rampa / bloque","Ramp / block"),nameof(ProbeStudioRampRow.Label),210));
        // Columns created with readOnly false (T, δ, Δ, gap, Dref) can be edited in the grid and
        // write back to the row; the others display only.
        rampTable.Columns.Add(Column("T · K",nameof(ProbeStudioRampRow.TemperatureText),75,false));
        rampTable.Columns.Add(Column("δ · ms",nameof(ProbeStudioRampRow.DeltaText),68,false));
        rampTable.Columns.Add(Column("Δ · ms",nameof(ProbeStudioRampRow.BigDeltaText),68,false));
        rampTable.Columns.Add(Column("gap · ms",nameof(ProbeStudioRampRow.GapText),68,false));
        rampTable.Columns.Add(Column("m",nameof(ProbeStudioRampRow.SlopeText),95));
        rampTable.Columns.Add(Column("R²",nameof(ProbeStudioRampRow.QualityText),90));
        rampTable.Columns.Add(Column("Dref · 10⁻⁹",nameof(ProbeStudioRampRow.DiffusionText),95,false));
        rampTable.Columns.Add(Column("G100 · T/m",nameof(ProbeStudioRampRow.GradientText),95));
        // The star width gives the remaining space to the diagnostic text, and Column adds
        // wrapping and size limits for this property.
        rampTable.Columns.Add(Column(L("Estado / revisión","Status / review"),nameof(ProbeStudioRampRow.Diagnostic),new DataGridLength(1,DataGridLengthUnitType.Star)));
        // Every selection change, including one made by Refresh, goes through Select, which
        // rebinds the whole detail area.
        rampTable.SelectionChanged += (_, _) => Select(rampTable.SelectedItem as ProbeStudioRampRow);
        root.Children.Add(Card(rampTable));
        var selectedGrid=new Grid();selectedGrid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});selectedGrid.ColumnDefinitions.Add(new(){Width=new(340)});
        root.Children.Add(selectedGrid);var detail=new StackPanel();
        detail.Children.Add(T(L("Atenuación de la fila seleccionada","Selected row attenuation"),17,true));detail.Children.Add(attenuation);detail.Children.Add(fitSummary);
        var refinement=new StackPanel();refinement.Children.Add(T(L("Refinar R² · objetivo 0,9999","Refine R² · target 0.9999"),16,true));
        refinement.Children.Add(T(L("Busca una selección de puntos para esta recta: al menos 6 puntos, el 60 % de los válidos y el 70 % de la extensión de gradientes. Revisa la propuesta antes de aplicarla.","Search for a point selection for this line: at least 6 points, 60% of valid points and 70% of the gradient range. Review the proposal before applying it."),11,false));
        var refinementCommands=new WrapPanel();
        refine=B(L("Refinar R²","Refine R²"),async()=>await RefineSelectedR2Async());
        applyRefinement=B(L("Aplicar selección","Apply selection"),ApplySelectedRefinement);
        undoRefinement=B(L("Deshacer refinado","Undo refinement"),UndoSelectedRefinement);
        refine.SetResourceReference(StyleProperty,"AccentButton");
        refinementCommands.Children.Add(refine);refinementCommands.Children.Add(applyRefinement);refinementCommands.Children.Add(undoRefinement);refinement.Children.Add(refinementCommands);
        var comparison=new UniformGrid{Columns=2,Margin=new Thickness(0,4,0,8)};
        beforeRefinement.Margin=new Thickness(0,0,12,0);
        afterRefinement.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");
        comparison.Children.Add(beforeRefinement);comparison.Children.Add(afterRefinement);
        refinementDetails.Children.Add(comparison);
        refinementPointDetails.Header=L("Puntos que cambian · identidad y gradiente","Changed points · identity and gradient");
        refinementPointDetails.SetResourceReference(Control.ForegroundProperty,"TextBrush");
        refinementPointDetails.Content=refinementPoints;
        refinementDetails.Children.Add(refinementPointDetails);
        refinement.Children.Add(refinementDetails);
        refinementStatus.SetResourceReference(TextBlock.ForegroundProperty,"SecondaryTextBrush");
        refinement.Children.Add(refinementStatus);
        var refinementCard=Card(refinement);refinementCard.Margin=new Thickness(0,8,0,12);
        detail.Children.Add(refinementCard);
        detail.Children.Add(T(L("Puntos propios de este estudio · clic en gráfico para incluir/excluir","Study points · click the chart to include/exclude"),11,false));
        // PropertyChanged makes a checkbox click write Included at once instead of on cell commit.
        // The fit is not recomputed until RefitSelected runs, either from the button below or from
        // a chart click.
        pointTable.Columns.Add(new DataGridCheckBoxColumn{Header=L("Incluir","Include"),
            Binding=new System.Windows.Data.Binding(nameof(ProbeStudioPointRow.Included))
                {UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged}});
        pointTable.Columns.Add(Column(L("Espectro","Spectrum"),nameof(ProbeStudioPointRow.Label),new DataGridLength(1,DataGridLengthUnitType.Star)));
        pointTable.Columns.Add(Column("g · %",nameof(ProbeStudioPointRow.Gradient),65));
        pointTable.Columns.Add(Column("I",nameof(ProbeStudioPointRow.Intensity),100));
        pointTable.Columns.Add(Column("ppm",nameof(ProbeStudioPointRow.Ppm),75));detail.Children.Add(pointTable);
        detail.Children.Add(B(L("Reajustar puntos de esta fila","Refit this row's points"),RefitSelected));
        selectedGrid.Children.Add(Card(detail));
        var calibration=new StackPanel();calibration.Children.Add(T(L("3 · Condiciones y D de referencia","3 · Conditions and reference D"),17,true));
        calibration.Children.Add(conditions);
        calibration.Children.Add(Field(L("Referencia bibliográfica · especie y matriz exactas","Literature reference · exact species and matrix"),literature));
        calibration.Children.Add(literatureDetails);
        calibration.Children.Add(B(L("Usar D bibliográfico para esta fila","Use literature D for this row"),UseLiterature));
        calibration.Children.Add(B(L("Proponer D para filas confirmadas","Suggest D for confirmed rows"),SuggestLiteratureForAll));
        calibration.Children.Add(calibrationFields);
        compositionConfirmed.Content=L("Confirmo composición e isotopólogo de la referencia.","I confirm the reference composition and isotopologue.");calibration.Children.Add(compositionConfirmed);
        confirmed.Content=L("He revisado esta fila y la identidad del pico.","I reviewed this row and the peak identity.");calibration.Children.Add(confirmed);
        synthetic.Content=L("Estudio sintético de software","Synthetic software study");calibration.Children.Add(synthetic);
        calibrate=B(L("Calibrar fila seleccionada","Calibrate selected row"),CalibrateSelected);calibration.Children.Add(calibrate);
        calibration.Children.Add(B(L("Comparar G de todas las filas listas","Compare G for all ready rows"),CompareGradients));
        // Starts disabled; CalibrateSelected, RenderSelected and each row's PropertyChanged
        // handler enable it only while the selected row has a Measurement that is not yet saved.
        save=B(L("Guardar nueva sonda de esta fila","Save new probe from this row"),Save);save.IsEnabled=false;calibration.Children.Add(save);
        cloud.Content=L("Guardar también en mi cuenta cloud","Also save to my cloud account");calibration.Children.Add(cloud);
        calibration.Children.Add(T(L("No se promedian rampas ni se aplica la sonda automáticamente. Dref debe corresponder a la especie, matriz y T de cada fila.","Ramps are not averaged and probes are not applied automatically. Dref must match each row's species, matrix and T."),11,false));
        var calibrationCard=Card(calibration);Grid.SetColumn(calibrationCard,1);selectedGrid.Children.Add(calibrationCard);root.Children.Add(status);
        // Writing ppm.Text with G9 fires TextChanged, which clears every slope. The index from
        // DataPointPicked is a position in PointRows, because each attenuation series sets
        // PointIndices from PointRows.IndexOf. The bounds check ignores stale indices, and a valid
        // click flips Included and refits straight away.
        this.spectrum.PointPicked += (_, value) => ppm.Text = WorkspaceViewModel.F(value,"G9"); this.attenuation.DataPointPicked += (_, index) => { if (selected!=null && index>=0 && index<selected.PointRows.Count) { selected.PointRows[index].Included=!selected.PointRows[index].Included; RefitSelected(); } };
        // Changing the centre or the half-width changes the measured window, so every ramp's slope
        // is discarded and has to be measured again.
        this.ppm.TextChanged += (_, _) => InvalidateReference();
        this.window.TextChanged += (_, _) => InvalidateReference();
        this.reference.SelectionChanged += (_, _) => {
            // Indices 0 and 1 both set 4.7 ppm; index 4 ("other") keeps the current text. Setting
            // the text here also triggers InvalidateReference. The identity code is written only
            // when a row is selected and updating is off.
            if(updating) return;ppm.Text=this.reference.SelectedIndex switch{0 or 1=>"4.7",2=>"7.26",3=>"2.5",_=>ppm.Text};
            if(selected!=null)selected.ReferenceIdentity=this.reference.SelectedIndex switch{0=>"H2O",1=>"HDO",2=>"CHCl3",3=>"DMSO",_=>"Other"};
        };
        // These bindings have no Source, so they resolve against the row that Select assigns as
        // the checkboxes' DataContext.
        confirmed.SetBinding(ToggleButton.IsCheckedProperty,new System.Windows.Data.Binding(nameof(ProbeStudioRampRow.ConditionsConfirmed)){Mode=System.Windows.Data.BindingMode.TwoWay});
        compositionConfirmed.SetBinding(ToggleButton.IsCheckedProperty,new System.Windows.Data.Binding(nameof(ProbeStudioRampRow.CompositionConfirmed)){Mode=System.Windows.Data.BindingMode.TwoWay});
        // The synthetic flag feeds Calibrate and FitEvidence, so flipping it either way
        // invalidates the calibration of every row.
        synthetic.Checked+=(_,_)=>{foreach(var ramp in Ramps)ramp.InvalidateCalibration();};
        synthetic.Unchecked+=(_,_)=>{foreach(var ramp in Ramps)ramp.InvalidateCalibration();};
        // The details text joins the record's composition and notes, the source title and DOI,
        // then either the model's valid temperature range or the record's single temperature.
        literature.SelectionChanged+=(_,_)=>{if(literature.SelectedItem is not LiteratureChoice choice)return;var record=choice.Record;var source=DiffusionReferenceCatalog.Sources.First(s=>s.Id==record.SourceId);
            literatureDetails.Text=record.Composition+"\n"+record.NotesEs+"\n"+source.Title+" · "+source.Doi+"\n"+(record.Model is {} model?$"{model.MinTemperatureKelvin:G7}–{model.MaxTemperatureKelvin:G7} K":$"{record.TemperatureKelvin:G7} K · {L("dato puntual, sin extrapolar","fixed point, no extrapolation")}");
            // A user choice overwrites the row's identity with the record's and clears its
            // composition confirmation, so the new reference has to be confirmed again. The
            // programmatic pick in Select runs with updating set and skips this.
            if(!updating&&selected!=null) {selected.ReferenceIdentity=record.Identity;selected.CompositionConfirmed=false;}};
        // With no row selected yet, this disables the refinement buttons and collapses the
        // proposal details.
        RenderRefinement();
    }
    /// <summary>
    /// Calls Refresh without force. If both Ramps and the inputs are empty, the two ID sequences
    /// compare equal and Refresh returns before setting the import hint.
    /// </summary>
    public void Bind(WorkspaceViewModel model)
    {
        workspace = model;
        Refresh();
    }
    public void Refresh(bool force=false)
    {
        if (workspace is null) return;
        var inputs = workspace.ProbeStudioInputs();
        // Compares the ordered lists of RampIds: [a,b] against [a,b] returns early, while [b,a] or
        // [a,b,c] rebuilds the rows.
        if(!force && Ramps.Select(r=>r.Input.RampId).SequenceEqual(inputs.Select(i=>i.RampId))) return;
        // Existing rows are kept by RampId so their edits, slopes and event subscriptions survive
        // a rebuild. selectedId is read before Ramps.Clear because clearing the bound grid resets
        // its selection through Select.
        var previous=Ramps.ToDictionary(r=>r.Input.RampId);string? selectedId=selected?.Input.RampId;
        updating = true;
        try
        {
            Ramps.Clear();
            for (int i = 0; i < inputs.Count; i++)
            {
                // A reused row keeps the Input and number it was created with; inputs[i] and the
                // position i+1 are used only for IDs not seen before.
                var row = previous.GetValueOrDefault(inputs[i].RampId) ?? new ProbeStudioRampRow(inputs[i], i + 1);
                // Only new row objects subscribe, because reused rows already carry this handler
                // from an earlier Refresh.
                if(!previous.ContainsKey(inputs[i].RampId))
                {
                    var watched=row;
                    // watched pins the handler to its own row, so it acts only while that row is
                    // selected: it keeps the save button in step, and it redraws when the
                    // refinement proposal or the undo state changes.
                    row.PropertyChanged+=(_,e)=>{if(watched!=selected)return;save.IsEnabled=watched.Measurement is not null && !watched.Saved;if(e.PropertyName is nameof(ProbeStudioRampRow.RefinementProposal) or nameof(ProbeStudioRampRow.CanUndoRefinement))RenderSelected();};
                }
                Ramps.Add(row);
            }
            summary.Text = L($"{Ramps.Count(r=>r.Input.CanFit)} rampas compatibles · {Ramps.Count(r=>!r.Input.CanFit)} bloques por revisar · cada fila conserva sus parámetros originales.",
                $"{Ramps.Count(r=>r.Input.CanFit)} compatible ramps · {Ramps.Count(r=>!r.Input.CanFit)} blocks to review · each row retains its original parameters.");
            if (Ramps.Count > 0)
            {
                // Selection priority: the previously selected RampId, then the first fittable
                // ramp, then the first row.
                var previousSelection = Ramps.FirstOrDefault(r=>r.Input.RampId==selectedId)
                    ?? Ramps.FirstOrDefault(r=>r.Input.CanFit)
                    ?? Ramps[0];
                // Runs only when no row was reused, such as the first load or an entirely new set.
                // The combo's own handler is muted by updating, so ppm is set here. Example:
                // solvent "CDCl3" contains "CDCL" when case is ignored, giving index 2 and 7.26
                // ppm.
                if(!Ramps.Any(r => previous.ContainsKey(r.Input.RampId)))
                {
                    reference.SelectedIndex=previousSelection.SolventText.Contains("D2O",StringComparison.OrdinalIgnoreCase)?1:
                        previousSelection.SolventText.Contains("CDCL",StringComparison.OrdinalIgnoreCase)?2:0;
                    ppm.Text=reference.SelectedIndex==2?"7.26":"4.7";
                }
                foreach(var ramp in Ramps.Where(r=>!previous.ContainsKey(r.Input.RampId)))
                {
                    // New rows get an identity code from the normalized solvent; unrecognized
                    // matrices become "Other", which later narrows the literature match to entries
                    // with that identity.
                    ramp.ReferenceIdentity=DiffusionReferenceCatalog.NormalizeMatrix(ramp.SolventText) switch{"D2O"=>"HDO","CDCL3"=>"CHCl3","H2O"=>"H2O",_=>"Other"};
                    InitializeLiteratureSuggestion(ramp);
                }
                // This fires Select. Select clears updating in its own finally block, so anything
                // added after this line inside the try would run with updating already false.
                rampTable.SelectedItem=previousSelection;
            }
            else { selected=null; status.Text=L("Importa una carpeta Bruker para leer sus adquisiciones. No necesitas seleccionar antes una resonancia.","Import a Bruker folder to read its acquisitions. No prior resonance selection is needed."); }
        }
        finally { updating = false; }
    }
    /// <summary>
    /// Because updating is checked here, programmatic ppm changes in Refresh keep existing slopes.
    /// The spectrum marker moves to the parsed ppm, or to NaN when the text is not a number.
    /// </summary>
    private void InvalidateReference()
    {
        if(updating)return;foreach(var ramp in Ramps)ramp.InvalidateSlope();
        spectrum.SelectedX=Try(ppm.Text)??double.NaN;RenderSelected();
    }
    /// <summary>
    /// A parse failure of either box reaches the outer catch before any row is touched. A failure
    /// on a single row clears that row's slope and stores the message as its diagnostic. ready
    /// counts successes, for example "3/5".
    /// </summary>
    public void EvaluateSlopes()
    {
        try{
            double value=WorkspaceViewModel.Number(ppm.Text,"ppm"), half=WorkspaceViewModel.Number(window.Text,"± ppm");
            int ready=0;
            foreach(var ramp in Ramps)
            {
                try{ramp.Measure(value,half);ready++;}catch(Exception error){ramp.InvalidateSlope();ramp.Diagnostic=error.Message;}
            }
            status.Text=L($"{ready}/{Ramps.Count} pendientes calculadas. Dref no es necesario para este paso; revisa cada diagnóstico.",$"{ready}/{Ramps.Count} slopes measured. Dref is not required for this step; review each diagnostic.");
            RenderSelected();
        }catch(Exception error){status.Text=error.Message;}
    }
    private void Select(ProbeStudioRampRow? row)
    {
        // Leaving a row drops its pending refinement proposal; selecting the same row again keeps
        // it.
        if(!ReferenceEquals(selected,row)) selected?.InvalidateRefinement();
        // The detail panels are cleared and rebuilt for each selection, and their bindings resolve
        // through the DataContext set here.
        selected = row;RenderRefinement();conditions.DataContext=row;calibrationFields.DataContext=row;
        conditions.Children.Clear();calibrationFields.Children.Clear();
        if (row is null) return;
        conditions.Children.Add(BoundField(L("Nombre propuesto de la nueva sonda","Suggested name of the new probe"),nameof(ProbeStudioRampRow.ProbeName)));
        // Each metadata entry falls back to a placeholder text or an empty string when the key is
        // missing.
        conditions.Children.Add(T(((row.Input.Metadata.GetValueOrDefault("PROBHD",L("Sonda no identificada","Unidentified probe")))+"\n"+
            row.Input.Metadata.GetValueOrDefault("PULPROG","")+" · "+row.Input.Instrument +"\n"+L("Gradiente adquirido: ","Acquired gradient: ")+row.Input.Settings.GradientWaveformName+"\n"+L("Temperaturas originales: ","Original temperatures: ")+row.TemperatureRange),11,false));
        // An unsupported acquired waveform adds a bound confirmation checkbox and an evidence
        // field for the chosen gradient model.
        if(!row.Input.Settings.WaveformSupported)
        {
            conditions.Children.Add(T(L("Forma adquirida no validada. Debes documentar la selección de un modelo admitido antes de calibrar.","Acquired shape is unvalidated. Document the choice of a supported model before calibrating."),12,true));
            var evidenceConfirmed=new CheckBox{Content=L("Confirmo y documento el modelo de gradiente elegido.","I confirm and document the selected gradient model.")};
            evidenceConfirmed.SetBinding(ToggleButton.IsCheckedProperty,new System.Windows.Data.Binding(nameof(ProbeStudioRampRow.GradientModelConfirmed)){Mode=System.Windows.Data.BindingMode.TwoWay});
            conditions.Children.Add(evidenceConfirmed);
            conditions.Children.Add(BoundField(L("Evidencia del modelo de gradiente","Gradient model evidence"),nameof(ProbeStudioRampRow.GradientModelEvidence)));
        }
        foreach(var (name,path) in new[]{(L("Referencia / isotopólogo","Reference / isotopologue"),nameof(ProbeStudioRampRow.ReferenceIdentity)),(L("Disolvente / composición","Solvent / composition"),nameof(ProbeStudioRampRow.SolventText))}) conditions.Children.Add(BoundField(name,path));
        var waveform=new UniformGrid{Columns=2};
        foreach(var (name,path) in new[]{(L("Núcleo","Nucleus"),nameof(ProbeStudioRampRow.NucleusText)),("T · K",nameof(ProbeStudioRampRow.TemperatureText)),("δ · ms",nameof(ProbeStudioRampRow.DeltaText)),("Δ · ms",nameof(ProbeStudioRampRow.BigDeltaText)),("gap · ms",nameof(ProbeStudioRampRow.GapText)),("γ · rad s⁻¹ T⁻¹",nameof(ProbeStudioRampRow.GammaText))})
        {var field=BoundField(name,path);field.Margin=new Thickness(0,0,8,0);waveform.Children.Add(field);}
        conditions.Children.Add(waveform);
        var choices=new UniformGrid{Columns=2};
        choices.Children.Add(BoundChoice(L("Secuencia","Sequence"),nameof(ProbeStudioRampRow.Sequence),Enum.GetValues<PulseSequence>()));
        choices.Children.Add(BoundChoice(L("Gradiente","Gradient"),nameof(ProbeStudioRampRow.Shape),Enum.GetValues<GradientShape>()));conditions.Children.Add(choices);
        // The options are literal strings bound to TimingModel, so the row's value has to equal
        // one of them for the combo to show it.
        conditions.Children.Add(BoundChoice(L("Modelo SMSQ","SMSQ model"),nameof(ProbeStudioRampRow.TimingModel),new[]{"analytic-sinnaeve-2012","legacy-tbo-0.32525"}));
        foreach(var (name,path) in new[]{(L("Dref · ×10⁻⁹ m²/s","Dref · ×10⁻⁹ m²/s"),nameof(ProbeStudioRampRow.DiffusionText)),(L("Fuente de D para esta T / matriz","D source for this T / matrix"),nameof(ProbeStudioRampRow.EvidenceText))}) calibrationFields.Children.Add(BoundField(name,path));
        confirmed.DataContext=row;compositionConfirmed.DataContext=row;
        // Muting handlers keeps the automatic pick below from overwriting the row's identity or
        // clearing its composition confirmation.
        updating=true;
        try{
            var options=DiffusionReferenceCatalog.References.Select(r=>new LiteratureChoice(r)).ToArray();
            literature.ItemsSource=options;
            // Only entries allowed for auto-proposal that match identity, normalized solvent and
            // nucleus qualify; the nearest temperature wins. Example: at 298 K, entries at 298.15
            // K and 288 K give distances 0.15 and 10, so 298.15 K is chosen. If T does not parse,
            // every distance is NaN and catalog order decides. No match leaves the combo empty.
            literature.SelectedItem=options.Where(c=>c.Record.AutoProposalAllowed&& c.Record.Identity==row.ReferenceIdentity
                && DiffusionReferenceCatalog.NormalizeMatrix(c.Record.Solvent)==DiffusionReferenceCatalog.NormalizeMatrix(row.SolventText)
                && c.Record.Nucleus==row.NucleusText)
                .OrderBy(c=>Math.Abs(c.Record.TemperatureKelvin-(Try(row.TemperatureText)??double.NaN))).FirstOrDefault();
        }finally{updating=false;}
        RenderSelected();
    }
    private void RenderSelected()
    {
        // Returns when nothing is selected; otherwise redraws the spectra, the attenuation plot,
        // the fit text and the button states from the row. Most actions end by calling it.
        if (selected is null) return;var row=selected;pointTable.ItemsSource=row.PointRows;
        // Spectra alternate between two colours by their index.
        spectrum.Series = row.Input.Spectra.Select((s,i)=>new PlotSeries{ Name=s.Name, X=s.Ppm, Y=s.Intensity,
            Color=i%2==0?Colors.Turquoise:Colors.MediumPurple,StrokeWidth=1.4}).ToArray();
        spectrum.SelectedX = Try(ppm.Text) ?? double.NaN;
        if(row.Slope is {} slope)
        {
            // The annotation uses the tracked peak from the spectrum with the smallest absolute
            // gradient. Tracking points are matched to Spectra by position. Example: gradients 2
            // %, 5 % and 95 % pick the 2 % spectrum.
            var selectedTrack=slope.Tracking.OrderBy(p=>Math.Abs(row.Input.Spectra[Array.IndexOf(slope.Tracking,p)].GradientPercent)).First();
            spectrum.Annotations=[new PlotAnnotation{Id="reference",X=slope.RequestedPpm,MonitorX=selectedTrack.Ppm,MonitorY=selectedTrack.Intensity,MonitorSpectrumName=selectedTrack.SpectrumName,Title=$"{row.ReferenceIdentity} · {WorkspaceViewModel.F(selectedTrack.Ppm,"G8")} ppm",
                Lines=[$"I = {WorkspaceViewModel.F(selectedTrack.Intensity,"G8")}",$"± {WorkspaceViewModel.F(slope.WindowPpm,"G6")} ppm"],Color=Colors.Turquoise}];
            // Points with zero or negative intensity are left out because their logarithm is not
            // finite.
            var measured=row.PointRows.Where(p=>p.Point.Intensity>0).ToArray();
            var included=measured.Where(p=>p.Included).ToArray();
            var excluded=measured.Where(p=>!p.Included).ToArray();
            // x is (g/100)²: g = 50 % gives 0.25. y is ln(I/I₀): half the normalization intensity
            // gives about −0.693. PointIndices maps each plotted point back to its PointRows
            // position for DataPointPicked.
            var series=new List<PlotSeries>{
                new(){Name=L("Incluidos","Included"),Scatter=true,X=included.Select(p=>Math.Pow(p.Point.GradientPercent/100,2)).ToArray(),Y=included.Select(p=>Math.Log(p.Point.Intensity/slope.NormalizationIntensity)).ToArray(),PointIndices=included.Select(p=>row.PointRows.IndexOf(p)).ToArray(),Color=Colors.Turquoise},
                new(){Name=L("Excluidos","Excluded"),Scatter=true,X=excluded.Select(p=>Math.Pow(p.Point.GradientPercent/100,2)).ToArray(),Y=excluded.Select(p=>Math.Log(p.Point.Intensity/slope.NormalizationIntensity)).ToArray(),PointIndices=excluded.Select(p=>row.PointRows.IndexOf(p)).ToArray(),Color=Colors.Gray}};
            var x=included.Select(p=>Math.Pow(p.Point.GradientPercent/100,2)).ToArray();
            // The fit line runs only across the x range of the included points, evaluated as
            // intercept + slope·x at both ends.
            if(x.Length>0)series.Add(new(){Name=L("Ajuste","Fit"),X=[x.Min(),x.Max()],Y=[slope.Fit.Intercept+slope.Fit.Slope*x.Min(),slope.Fit.Intercept+slope.Fit.Slope*x.Max()],Color=Colors.MediumPurple});
            // The proposal overlay is drawn only for an applicable proposal that has a fitted line
            // and changes at least one point.
            if(row.RefinementProposal is {Applicable:true} proposal && proposal.AfterFit is {} proposed && (proposal.ExcludedIndices.Length+proposal.ReinstatedIndices.Length)>0)
            {
                // ProposedMask is indexed by position in PointRows, whereas the excluded and
                // reinstated lists below hold Point.Index values; these are two different index
                // spaces.
                var proposedPoints=measured.Where(p=>proposal.ProposedMask[row.PointRows.IndexOf(p)]).ToArray();
                var proposedX=proposedPoints.Select(p=>Math.Pow(p.Point.GradientPercent/100,2)).ToArray();
                if(proposedX.Length>0)series.Add(new(){Name=L("Recta propuesta","Proposed line"),X=[proposedX.Min(),proposedX.Max()],Y=[proposed.Intercept+proposed.Slope*proposedX.Min(),proposed.Intercept+proposed.Slope*proposedX.Max()],Color=Colors.Goldenrod,StrokeWidth=2.1});
                foreach(var change in new[]{(L("Excluir en propuesta","Proposed exclusions"),proposal.ExcludedIndices,Colors.Goldenrod),(L("Reincorporar en propuesta","Proposed reinstatements"),proposal.ReinstatedIndices,Colors.CornflowerBlue)})
                {
                    var points=measured.Where(p=>change.Item2.Contains(p.Point.Index)).ToArray();
                    series.Add(new(){Name=change.Item1,Scatter=true,X=points.Select(p=>Math.Pow(p.Point.GradientPercent/100,2)).ToArray(),Y=points.Select(p=>Math.Log(p.Point.Intensity/slope.NormalizationIntensity)).ToArray(),PointIndices=points.Select(p=>row.PointRows.IndexOf(p)).ToArray(),Color=change.Item3});
                }
            }
            attenuation.Series=series;
            fitSummary.Text=$"m = {slope.Fit.Slope:G8} · R² = {slope.Fit.RSquared:G7} · SE(m) = {slope.Fit.StandardError:G5} · n = {slope.Fit.Count}\n"+L("Pendiente medida sin Dref; G100 se muestra sólo tras revisar referencia y condiciones.","Slope measured without Dref; G100 appears only after reviewing reference and conditions.");
        }
        else { spectrum.Annotations=[]; attenuation.Series=[]; fitSummary.Text=row.Diagnostic; }
        // The cloud option is enabled only when the workspace has a ProbeCloudIdentity.
        save.IsEnabled=row.Measurement is not null && !row.Saved;cloud.IsEnabled=workspace?.ProbeCloudIdentity is not null;RenderRefinement();
    }
    public async Task RefineSelectedR2Async()
    {
        var row=selected;
        // This check sits before the try block, so the finally block never runs with a null row.
        if(row?.Slope is not {} slope||row.IsRefinementBusy)return;
        try
        {
            // The revision is read before the search starts and is handed back to
            // AcceptRefinementProposal, so a result computed for an older point selection can be
            // refused. The busy flag disables both refine buttons and blocks re-entry.
            var input=row.RefinementInput();var revision=row.RefinementRevision;row.IsRefinementBusy=true;RenderRefinement();
            // The search runs on the thread pool using only the snapshot input, not the row, with
            // 0.9999 as the R² target.
            var result=await Task.Run(()=>CalibrationR2Refinement.Refine(input.Points,input.NormalizationIntensity,0.9999));
            if(!ReferenceEquals(selected,row)||!row.AcceptRefinementProposal(result,revision))
            {
                status.Text=L("La fila o su selección ha cambiado; vuelve a refinar la recta actual.","The row or its selection changed; refine the current line again.");
                return;
            }
            status.Text=L("Propuesta lista. Compara la recta y los puntos; aplica la selección para cambiar el ajuste.","Proposal ready. Compare the line and points; apply the selection to change the fit.");
        }catch(Exception error){status.Text=error.Message;}
        finally{row.IsRefinementBusy=false;if(ReferenceEquals(selected,row))RenderSelected();}
    }
    public void ApplySelectedRefinement()
    {
        if(selected is null)return;
        try
        {
            // Any exception from the row is shown in status, and the view is left as it was.
            selected.ApplyRefinement();
            status.Text=L("Selección aplicada. G100 queda pendiente: revisa y confirma las condiciones antes de calibrar de nuevo.","Selection applied. G100 is now pending: review and confirm conditions before calibrating again.");
            RenderSelected();
        }catch(Exception error){status.Text=error.Message;}
    }
    public void UndoSelectedRefinement()
    {
        if(selected is null)return;
        try
        {
            selected.UndoRefinement();
            status.Text=L("Selección anterior restaurada. Dref y su fuente se conservan; G100 requiere una nueva calibración revisada.","Previous selection restored. Dref and its source are retained; G100 requires a newly reviewed calibration.");
            RenderSelected();
        }catch(Exception error){status.Text=error.Message;}
    }
    /// <summary>
    /// The enabled states follow the selected row: refining needs a slope, applying needs an
    /// applicable proposal with at least one change, and undoing needs CanUndoRefinement. A busy
    /// search disables all three and short-circuits the text.
    /// </summary>
    private void RenderRefinement()
    {
        var row=selected;bool working=row?.IsRefinementBusy==true;
        refine.IsEnabled=tableRefine.IsEnabled=row?.Slope is not null && !working;
        applyRefinement.IsEnabled=row?.RefinementProposal is {Applicable:true} proposal && (proposal.ExcludedIndices.Length+proposal.ReinstatedIndices.Length)>0 && !working;
        undoRefinement.IsEnabled=row?.CanUndoRefinement==true && !working;
        refinementDetails.Visibility=row?.RefinementProposal is null?Visibility.Collapsed:Visibility.Visible;
        if(working)
        {
            refinementStatus.Text=L("Buscando selecciones… los datos y la calibración se conservan hasta que apliques una propuesta.","Searching selections… data and calibration are retained until you apply a proposal.");
            return;
        }
        if(row?.RefinementProposal is not {} result)
        {
            refinementStatus.Text=row?.CanUndoRefinement==true
                ? L("Refinado aplicado · puedes deshacer la selección anterior. Un R² alto no demuestra por sí solo que la calibración sea válida.","Refinement applied · you can undo to the previous selection. High R² alone does not establish calibration validity.")
                : L("Se propone incluir o excluir puntos medidos; no se cambian intensidades ni se garantiza alcanzar el objetivo.","The proposal includes or excludes measured points; intensities are unchanged and reaching the target is not guaranteed.");
            return;
        }
        // With no BeforeFit in the result, the row's current fit is shown as the baseline.
        beforeRefinement.Text=L("ACTUAL\n","CURRENT\n")+Fit(result.BeforeFit??row.Slope?.Fit);
        afterRefinement.Text=L("PROPUESTA\n","PROPOSAL\n")+Fit(result.AfterFit);
        // Each Point.Index is turned into the matching row's label and gradient; an index with no
        // matching row is printed as an invariant-culture number.
        string Indices(int[] indices)=>indices.Length==0?L("ninguno","none"):string.Join("\n",indices.Select(index=>row.PointRows.FirstOrDefault(p=>p.Point.Index==index) is {} point?$"{point.Label} · g {point.Gradient} %":index.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        refinementPoints.Text=L("Excluir:\n","Exclude:\n")+Indices(result.ExcludedIndices)+L("\n\nReincorporar:\n","\n\nReinstate:\n")+Indices(result.ReinstatedIndices);
        // The change list opens automatically only when five or fewer points change.
        refinementPointDetails.IsExpanded=result.ExcludedIndices.Length+result.ReinstatedIndices.Length<=5;
        // The prefix is chosen in order: not applicable, target met with nothing to change, target
        // met, or best effort.
        string prefix=!result.Applicable?L("Sin propuesta admisible para esta fila.","No admissible proposal for this row.")
            :result.TargetAchieved && result.ExcludedIndices.Length+result.ReinstatedIndices.Length==0 ? L("La selección actual ya cumple el objetivo.","The current selection already meets the target.")
            :result.TargetAchieved ?L("Objetivo alcanzado en la propuesta.","Target achieved in the proposal.")
            :L("El objetivo no se ha alcanzado; se muestra la mejor selección hallada.","The target was not achieved; the best selection found is shown.");
        // Diagnostic codes are mapped to explanations, and any unlisted code adds no reason line.
        string reason=result.Diagnostic switch{
            "too-few-eligible-points" or "insufficient-eligible-points"=>L("Se necesitan al menos 6 puntos válidos para refinar.","At least 6 valid points are needed to refine."),
            "too-many-eligible-points" or "eligible-point-limit"=>L("Esta búsqueda admite hasta 128 puntos válidos; la rampa no se trunca.","This search supports up to 128 valid points; the ramp is not truncated."),
            "invalid-normalization"=>L("La intensidad de normalización no es válida.","The normalization intensity is invalid."),
            "insufficient-gradient-range"=>L("Los gradientes no tienen una extensión suficiente.","The gradients have insufficient range."),
            "no-valid-negative-selection" or "no-admissible-fit" or "search-budget-no-valid-selection"=>L("No se encontró una pendiente negativa que conserve los puntos y la extensión exigidos.","No negative slope was found that preserves the required points and range."),
            _=>""};
        refinementStatus.Text=prefix+" "+L($"{result.FitsTried:N0} ajustes evaluados. Mínimo {result.MinimumPoints} puntos; extensión conservada ≥70 %.",
            $"{result.FitsTried:N0} fits evaluated. Minimum {result.MinimumPoints} points; retained range ≥70%.")
            +(reason.Length==0?"":"\n"+reason)+"\n"+L("Búsqueda acotada: hasta 50 000 ajustes; no es una búsqueda exhaustiva.","Bounded search: up to 50,000 fits; this is not an exhaustive search.")+(result.SearchLimited?" "+L("Se ha alcanzado el límite.","The limit was reached."):"")+"\n"
            +L("Revisa cada exclusión: el R² de una selección no valida físicamente la sonda.","Review every exclusion: R² of a selected subset does not physically validate the probe.");
    }
    /// <summary>
    /// Returns an em dash for a missing fit; otherwise R² and n on one line and the slope on the
    /// next, both formatted with G9.
    /// </summary>
    internal static string Fit(FitResult? value)=>value is null ? "—" : $"R² {WorkspaceViewModel.F(value.RSquared,"G9")} · n {value.Count}\nm {WorkspaceViewModel.F(value.Slope,"G9")}";
    /// <summary>
    /// A failure invalidates the row's calibration and records the message as its diagnostic and in
    /// status; the view is not redrawn in that case.
    /// </summary>
    private void RefitSelected()
    {
        if (selected?.Slope is null) return;
        try{selected.Refit();RenderSelected();
        }catch(Exception error){selected.InvalidateCalibration();selected.Diagnostic=error.Message;status.Text=error.Message;}
    }
    public void CalibrateSelected()
    {
        // Save is enabled straight away after a successful calibration, before RenderSelected
        // re-derives it from the row.
        if(selected is null)return;try{selected.Calibrate(synthetic.IsChecked==true);save.IsEnabled=true;
            status.Text=L("Calibración de esta fila preparada. Revisa G100 y guarda una sonda nueva cuando lo decidas.","This row's calibration is ready. Review G100 and explicitly save a new probe.");RenderSelected();}catch(Exception error){status.Text=error.Message;}
    }
    /// <summary>
    /// Each ramp with a slope is calibrated on its own; failures keep their slope and get the
    /// message as diagnostic. No values are combined across rows.
    /// </summary>
    private void CompareGradients()
    {
        var calibrated = 0;
        foreach(var ramp in Ramps.Where(r=>r.Slope is not null))
        {
            try{ramp.Calibrate(synthetic.IsChecked==true);calibrated++;}
            catch(Exception error){ramp.Diagnostic=error.Message;}
        }
        status.Text=L($"{calibrated} calibraciones individuales listas. Las demás conservan pendiente y diagnóstico; no se ha promediado G.",$"{calibrated} individual calibrations ready. Other rows retain their slope and diagnostic; G was not averaged.");RenderSelected();
    }
    private void UseLiterature()
    {
        if(selected is null || literature.SelectedItem is not LiteratureChoice choice)return;
        try{UseLiterature(selected,choice.Record);status.Text=L("Valor y fuente añadidos a esta fila. Revisa las condiciones antes de calibrar.", "Value and source added to this row. Review conditions before calibrating.");}
        catch(Exception error){status.Text=error.Message;}
    }
    /// <summary>
    /// Requires the row's identity to equal the record's. The temperature is parsed with Number, so
    /// text that does not parse ends in status through the caller's catch. An unusable lookup
    /// raises its diagnostic, and only a usable one writes D (G12), evidence, catalog ID and
    /// diagnostic.
    /// </summary>
    private static void UseLiterature(ProbeStudioRampRow row,DiffusionLiteratureReference record)
    {
        if(row.ReferenceIdentity!=record.Identity)throw new ArgumentException("La identidad del pico no coincide con la referencia elegida.");
        var value=DiffusionReferenceCatalog.Lookup(record.Id,WorkspaceViewModel.Number(row.TemperatureText,"T"),row.SolventText,row.NucleusText,row.CompositionConfirmed,row.CompositionConfirmed);
        if(!value.CanUse||value.Value is not {} diffusion)throw new ArgumentException(value.Diagnostic);
        row.DiffusionText=WorkspaceViewModel.F(diffusion,"G12");row.EvidenceText=value.Evidence;
        row.CatalogReferenceId=record.Id;
        row.Diagnostic=value.Diagnostic;
    }
    private static void InitializeLiteratureSuggestion(ProbeStudioRampRow row)
    {
        // Runs only for fittable rows whose D is still blank, so values already present are kept.
        if(!row.Input.CanFit || row.DiffusionText.Trim().Length>0)return;
        // Entries that require a confirmed isotopologue are skipped here, because the lookup below
        // passes both confirmation flags as true without asking the user.
        foreach(var reference in DiffusionReferenceCatalog.References.Where(r=>r.AutoProposalAllowed
            && !r.RequireConfirmedIsotopologue
            && r.Identity==row.ReferenceIdentity
            && DiffusionReferenceCatalog.NormalizeMatrix(r.Solvent)==DiffusionReferenceCatalog.NormalizeMatrix(row.SolventText)
            && r.Nucleus==row.NucleusText).OrderBy(r=>Math.Abs(r.TemperatureKelvin-(Try(row.TemperatureText)??double.NaN))))
        {
            // Candidates are tried nearest temperature first; the first usable value fills the row
            // and ends the loop, and unusable ones are skipped without changing anything.
            var value=DiffusionReferenceCatalog.Lookup(reference.Id,Try(row.TemperatureText)??double.NaN,row.SolventText,row.NucleusText,true,true);
            if(!value.CanUse||value.Value is not {} diffusion)continue;
            row.DiffusionText=WorkspaceViewModel.F(diffusion,"G12");row.EvidenceText=value.Evidence;row.CatalogReferenceId=reference.Id;
            row.Diagnostic=L("D bibliográfico propuesto · confirma composición, pico y condiciones antes de calibrar","Literature D suggested · confirm composition, peak and conditions before calibrating");
            return;
        }
    }
    /// <summary>
    /// Fills only rows whose composition is confirmed and whose D is blank. Candidates are tried in
    /// temperature order until UseLiterature succeeds; each failure writes its message to the row's
    /// diagnostic. The count shown covers successful rows only.
    /// </summary>
    private void SuggestLiteratureForAll()
    {
        var assigned=0;
        foreach(var row in Ramps.Where(r=>r.CompositionConfirmed && r.DiffusionText.Trim().Length==0))
        {
            foreach(var reference in DiffusionReferenceCatalog.References.Where(r=>r.AutoProposalAllowed && r.Identity==row.ReferenceIdentity
                && DiffusionReferenceCatalog.NormalizeMatrix(r.Solvent)==DiffusionReferenceCatalog.NormalizeMatrix(row.SolventText)
                && r.Nucleus==row.NucleusText).OrderBy(r=>Math.Abs(r.TemperatureKelvin-(Try(row.TemperatureText)??double.NaN))))
            {
                try{UseLiterature(row,reference);assigned++;break;}catch(Exception error){row.Diagnostic=error.Message;}
            }
        }
        status.Text=L($"{assigned} filas completadas con literatura compatible. Los valores manuales se conservan; filas sin curva o identidad confirmada permanecen pendientes.",
            $"{assigned} rows filled using compatible literature. Manual values are retained; rows without a valid curve or confirmed identity remain pending.");
    }
    /// <summary>
    /// Runs as async void from the button, so every error is caught here. Save is disabled while
    /// the method runs and re-enabled only if the local save did not happen.
    /// </summary>
    private async void Save()
    {
        if (workspace is null || selected?.Measurement is null)return;var row=selected;
        save.IsEnabled=false;
        try{
            var evidence=new List<ProbeRampFitEvidence>();
            // Fit evidence from every other row with a slope is attached to the saved measurement;
            // a row that fails gets a diagnostic and is left out, so the message counts evidence
            // plus the saved row.
            foreach(var other in Ramps.Where(r=>!ReferenceEquals(r,row)&&r.Slope is not null))
            {
                try{evidence.Add(other.FitEvidence(synthetic.IsChecked==true));}
                catch(Exception error){other.Diagnostic=error.Message;}
            }
            var measurement=ProbeStudio.AttachSeriesEvidence(row.Measurement,evidence);
            var profile=ProbeReferenceCalibration.CreateProfile(measurement,row.ProbeName,row.Input.ProbeFamily,row.Input.ProbeSerial,row.Input.Instrument);
            // Saved is set right after the local save, so a later cloud failure still reports that
            // the local copy exists.
            workspace.SaveProbeReferenceCalibration(profile,measurement);row.Saved=true;
            status.Text=L($"Nueva sonda y {evidence.Count+1} ajustes válidos guardados localmente. Los bloques sin ajuste se conservan en la exportación del estudio; el proyecto activo no cambia.",$"New probe and {evidence.Count+1} valid fits saved locally. Blocks without a fit remain in the study export; the active project is unchanged.");
            // With the cloud box checked but no linked identity, the throw sends control to the
            // catch. The client is disposed once both awaits have finished.
            if(cloud.IsChecked==true){using var client=new Infrastructure.ProbeCloudClient();await client.SaveProfile(workspace.ProbeCloudIdentity ?? throw new InvalidOperationException("Asocia una cuenta."),profile,measurement);
                await workspace.SynchronizeProbeCloudAsync();status.Text=L("Estudio y sonda guardados localmente y en la nube.","Study and probe saved locally and in the cloud.");}
        }catch(Exception error){status.Text=(row.Saved?L("La copia local está guardada. ","The local copy was saved. "):"")+error.Message;save.IsEnabled=!row.Saved;}
    }
    /// <summary>
    /// Exports every row, including rows without a slope, whose Evidence is then null. Window and
    /// Ppm are null when their text does not parse.
    /// </summary>
    private void ExportStudy()
    {
        var dialog=new SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="PelbeTor-probe-study.json"};
        if(dialog.ShowDialog(Window.GetWindow(this))!=true)return;
        try{
            var export=new{Schema=1,Type="probe-study",ExportedUtc=DateTimeOffset.UtcNow,SelectedRampId=selected?.Input.RampId,Window=Try(window.Text),Ppm=Try(ppm.Text),
                Ramps=Ramps.Select(r=>new{r.Input.RampId,r.Label,Evidence=FitEvidence(r),r.Diagnostic,Metadata=r.Input.Metadata})};
            // Written through JsonFileStore.WriteAtomicText using the serializer options from
            // ProbeProfiles.
            JsonFileStore.WriteAtomicText(dialog.FileName,JsonSerializer.Serialize(export,ProbeProfiles.SerializerOptions));
            status.Text=L("Estudio completo exportado, incluidos diagnósticos de bloques pendientes.","Full study exported, including pending block diagnostics.");
        }catch(Exception error){status.Text=error.Message;}
    }
    /// <summary>
    /// Returns null for rows without a slope; an exception is stored as the row's diagnostic and
    /// also returns null.
    /// </summary>
    private ProbeRampFitEvidence? FitEvidence(ProbeStudioRampRow row)
    {
        if(row.Slope is null)return null;
        try{return row.FitEvidence(synthetic.IsChecked==true);}
        catch(Exception error){row.Diagnostic=error.Message;return null;}
    }
    /// <summary>
    /// Commas become dots before an invariant-culture parse: "4,7" gives 4.7, while "1,234.5"
    /// becomes "1.234.5" and gives null. NaN and infinities are also turned into null.
    /// </summary>
    private static double? Try(string text) => double.TryParse(text.Replace(',', '.'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var value)
        && double.IsFinite(value) ? value : null;
    private static TextBlock T(string text, double size, bool bold = false) => new() { Text = text, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8) };
    private static Border Card(UIElement content)
    {
        var card = new Border { Child = content, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12) };
        card.SetResourceReference(Border.BackgroundProperty,"SurfaceBrush");card.SetResourceReference(Border.BorderBrushProperty,"BorderBrush");
        return card;
    }
    /// <summary>
    /// Every input gets a minimum height of 32. Single-line text boxes are fixed at 36, while
    /// multi-line ones such as the evidence box keep the height they already have.
    /// </summary>
    private static FrameworkElement Field(string label, FrameworkElement input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
        panel.Children.Add(T(label, 11,false));
        input.MinHeight=32;if(input is TextBox sizedTextBox){sizedTextBox.Padding=new Thickness(6,0,6,0);if(!sizedTextBox.AcceptsReturn)input.Height=36;}panel.Children.Add(input);
        return panel;
    }
    /// <summary>
    /// The binding has no Source and resolves through the inherited DataContext; PropertyChanged
    /// writes every keystroke to the row.
    /// </summary>
    private static FrameworkElement BoundField(string label, string property)
    {
        var input = new TextBox { Padding = new Thickness(7) };
        if(property==nameof(ProbeStudioRampRow.EvidenceText))
        {
            input.AcceptsReturn=true;input.TextWrapping=TextWrapping.Wrap;input.Height=80;input.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        }
        input.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(property) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        return Field(label, input);
    }
    /// <summary>
    /// SelectedItem is bound two-way, so the row's property value has to equal one of the supplied
    /// values for the combo to show a selection.
    /// </summary>
    private static FrameworkElement BoundChoice(string label, string property, System.Array values)
    {
        var combo = new ComboBox { ItemsSource = values };
        combo.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding(property) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return Field(label, combo);
    }
    /// <summary>
    /// Async lambdas passed in as Action run without being awaited when the button is clicked.
    /// </summary>
    private static Button B(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 7, 7), MinHeight = 31 };
        button.Click += (_, _) => action(); return button;
    }
    /// <summary>
    /// Each cell's tooltip binds to the same property, so text cut short by the ellipsis stays
    /// readable; diagnostic cells also wrap within 240 by 68 pixels.
    /// </summary>
    private static DataGridTextColumn Column(string header, string property, DataGridLength width, bool readOnly = true)
    {
        var style=new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(ToolTipProperty,new System.Windows.Data.Binding(property)));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));
        if(property==nameof(ProbeStudioRampRow.Diagnostic))
        {
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));
            style.Setters.Add(new Setter(MaxWidthProperty,240.0));
            style.Setters.Add(new Setter(MaxHeightProperty,68.0));
        }
        return new DataGridTextColumn {
        Header = header,
        Binding = new System.Windows.Data.Binding(property) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        Width = width,
        IsReadOnly = readOnly,
        ElementStyle=style};
    }

    /// <summary>
    /// Wraps a catalog record for the literature combo; Label shows identity and temperature, for
    /// example "H2O · 298.15 K".
    /// </summary>
    private sealed record LiteratureChoice(DiffusionLiteratureReference Record)
    { public string Label => Record.Identity+" · "+Record.TemperatureKelvin.ToString("G7",System.Globalization.CultureInfo.InvariantCulture)+" K"; }
}
