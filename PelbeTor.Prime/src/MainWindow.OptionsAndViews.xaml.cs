/*
 * Code-behind for the window's solver options and result views. ReadOptions builds options from
 * the controls and SyncOptionControls writes stored options back into them. The recalculation
 * handlers never change the live map in place: each clones session.Map, rebuilds the clone on a
 * worker thread inside Work, validates it and only then swaps it in and redraws. While controls
 * are filled in code, the shared `loading` flag is set so that the selection-changed handlers
 * return early and do not start a rebuild.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works on a JSON clone of session.Options, so nothing in the session changes until a caller
    /// assigns the result. selectedMethod, when given, replaces the Method combo's tag. With
    /// validate false, a caller can get the options without the exceptions Validate may throw.
    /// </summary>
    PrimeMapOptions ReadOptions(bool validate=true,string? selectedMethod=null)
    {
        PrimeMapOptions options=PrimeJson.Clone<PrimeMapOptions>(session.Options);
        // "api" is a method tag that stands for a switch to the library solver rather than a grid
        // selection, yet it still passes through ApplyGridSelection.
        string method=selectedMethod??((ComboBoxItem)Method.SelectedItem).Tag.ToString()!;
        options.UseDiffusionInversionLibrary=method=="api";
        DosyOptions solver=options.Solver=ApplyGridSelection(options.Solver,method);
        // Both the per-bin and grid training selections are pinned to one training protocol string
        // here, whatever the cloned options held.
        if(method=="train-per-bin"||method=="grid:train")solver.TrainProtocol="shared-signed-maxabs-v1";
        solver.MinimumD=Dialogs.Number(DMin.Text);solver.MaximumD=Dialogs.Number(DMax.Text);
        solver.MinimumPpm=Dialogs.Number(PpmMin.Text);solver.MaximumPpm=Dialogs.Number(PpmMax.Text);
        // Unchecking the preflight clears the policy to null. Checking it keeps an existing policy
        // or creates a default one.
        solver.SupportPolicy=SupportPreflight.IsChecked==true?solver.SupportPolicy??new InversionSupportPolicy():null;
        solver.AutomaticSupport=automaticSupportChoice.Read(solver.AutomaticSupport);
        ApplyMfV22(solver);
        // Iterations, rank and lambda come from the text boxes only for solvers that are not
        // signed V22 MF. For those solvers, the three fields keep the values left after
        // ApplyMfV22. int.Parse throws on non-integer text, and callers catch it.
        if(!solver.IsSignedV22Mf)
        {
            solver.MaxIterations=int.Parse(Iterations.Text);solver.Rank=int.Parse(Rank.Text);solver.LambdaS=Dialogs.Number(Lambda.Text);
        }
        // Grid geometry is derived last, after every range and solver field above has been set.
        options.Solver=DiffusionAlgorithmCatalogue.WithGridGeometry(solver);
        options.ModelField=Gaussian.IsChecked==true;
        options.Mass.Model=((ComboBoxItem)Scale.SelectedItem).Tag.ToString()!;
        if(validate)options.Validate();
        return options;
    }
    /// <summary>
    /// Does the reverse of ReadOptions, from session.Options into the controls. Callers set
    /// `loading` around it so that the combo and checkbox assignments do not trigger rebuilds.
    /// </summary>
    void SyncOptionControls()
    {
        RefreshContinuousDecay();
        PrimeMapOptions o=session.Options;
        // The library flag takes priority: when it is set, the method shown is "api" whatever the
        // grid solver says.
        string method=o.UseDiffusionInversionLibrary?"api":DiffusionAlgorithmCatalogue.SelectionId(o.Solver);
        apiGridDraft=o.Solver.ApiGridSettings is null?null:AnalysisRunner.Clone<AnalysisSettings>(o.Solver.ApiGridSettings);
        SupportPreflight.IsChecked=o.Solver.SupportPolicy is not null;
        automaticSupportChoice.Restore(o.Solver.AutomaticSupport);
        // Single throws if no combo tag matches the stored id, or if more than one does.
        Method.SelectedItem=Method.Items.Cast<ComboBoxItem>().Single(x=>x.Tag.ToString()==method);
        // Numbers are written with the invariant culture so that the text round-trips through
        // Dialogs.Number in ReadOptions.
        DMin.Text=o.Solver.MinimumD.ToString(CultureInfo.InvariantCulture);DMax.Text=o.Solver.MaximumD.ToString(CultureInfo.InvariantCulture);
        PpmMin.Text=o.Solver.MinimumPpm.ToString(CultureInfo.InvariantCulture);PpmMax.Text=o.Solver.MaximumPpm.ToString(CultureInfo.InvariantCulture);
        Iterations.Text=o.Solver.MaxIterations.ToString();Rank.Text=o.Solver.Rank.ToString();
        Lambda.Text=o.Solver.LambdaS.ToString(CultureInfo.InvariantCulture);
        Gaussian.IsChecked=o.ModelField;
        RestoreMfV22(o.Solver);
        Scale.SelectedItem=Scale.Items.Cast<ComboBoxItem>().Single(x=>x.Tag.ToString()==o.Mass.Model);
        CalibrationInfo.Text=!o.Calibration.UseInternalReferences?"Sin referencia interna · D medida por codificación b":
            $"{o.Calibration.References.Count(r=>r.Enabled)} patrones activos / {o.Calibration.References.Count} definidos · recalcular para aplicar";
        currentMethodId=method;
        RefreshDiffusionAlgorithmLanguage();
        UpdateAlgorithmRecipeInfo();
    }
    /// <summary>
    /// Reacts only to user changes. It is skipped before the window is ready, while controls are
    /// being filled, and during background work. It does not recompute anything; it only records
    /// the choice and refreshes the descriptive text.
    /// </summary>
    void Method_Changed(object sender,SelectionChangedEventArgs e)
    {
        if(!ready||loading||busy)return;
        string? id=(Method.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if(id is null)return;
        // Substring(9) drops the "train-mf-" prefix, so an id "train-mf-signed-x" selects the
        // protocol "signed-x".
        if(id.StartsWith("train-mf-signed-",StringComparison.Ordinal))SelectMfProtocol(id.Substring(9));
        currentMethodId=id;
        RefreshMfProtocolControls();RefreshDiffusionAlgorithmLanguage();UpdateAlgorithmRecipeInfo();
        Status.Text=UiText.Language=="es"?"Método seleccionado; los parámetros se conservan. Revise las opciones o restaure sus valores estándar explícitamente. Se confirmarán los cambios antes de calcular.":
            "Method selected; settings retained. Review the options or explicitly restore standard values. Changes will be confirmed before calculation.";
        RefreshMfProtocolControls();
    }
    /// <summary>
    /// Rebuilds every map-dependent text and list from session.Map, and also handles a null map by
    /// showing placeholders.
    /// </summary>
    void UpdateMapUi()
    {
        RefreshProjectionComponentControls();RefreshAutomaticSupportDisplay();RefreshFigureExport();RefreshGaussianFieldReviewNotice();
        PrimeMap? map=session.Map;
        // Clearing and refilling Band would fire Band_Changed. With `loading` set, that handler
        // returns early; the finally block resets the flag even if a formatting step throws.
        loading=true;
        ClosePeakCard();
        Plot.ToolTip=null;
        try
        {
            Band.Items.Clear();
            // Item 0 is the "all bands" entry, so band i in the projection sits at combo index
            // i+1. Band_Changed relies on this offset.
            Band.Items.Add(UiText.T("Todas las bandas"));
            if(map?.Projection is {} projection)
                foreach(var band in projection.Bands)
                    Band.Items.Add($"{band.Id} · {band.Center:G4} · {band.AreaFraction:P0}"+(projection.IsFreeGaussianOrder?(UiText.Language=="es"?" asignado":" assigned"):""));
            Band.SelectedIndex=0;
            ContinuousView.Visibility=map?.ContinuousMassField is not null?Visibility.Visible:Visibility.Collapsed;
            ContinuousView.IsChecked=Plot.ShowContinuousField;
            ContinuousView.Content=UiText.Language=="es"?"Campo continuo archivado":"Archived continuous field";
            Attenuations.ItemsSource=map?.Raw.Attenuation?.Columns;
            CrossPeaks.ItemsSource=null;
            bool es=UiText.Language=="es";
            MapHeading.Text=map is null?(es?"Espectro / DOSY":"Spectrum / DOSY"):map.Options.Mass.Model=="DOSY"?(es?"DOSY · difusión":"DOSY · diffusion"):(es?"ZenteTix · masa aparente":"ZenteTix · apparent mass");
            PrimeMassGaussianField? field=map?.ContinuousMassField;
            // The continuous-field description is used only when that field exists and is being
            // shown. Otherwise the display summary of the discrete field is used, or a fixed
            // "original inversion" note when there is no field.
            string fieldText=field is not null&&Plot.ShowContinuousField
                ?(es?$"Campo gaussiano continuo en ppm y log₁₀(M). {field.ObservedColumns} columnas observadas y {field.InterpolatedColumns} interpoladas. Error relativo del campo {field.RelativeError:P2}."
                    :$"Continuous Gaussian field in ppm and log₁₀(M). {field.ObservedColumns} observed columns and {field.InterpolatedColumns} interpolated. Relative field error {field.RelativeError:P2}.")
                :map?.Field is not null?map.Display.Summary(UiText.Language):(es?"Inversión original.":"Original inversion.");
            ResultText.Text=map is not null
                ?$"{CurrentMapAlgorithmLabel} · {map.Raw.SolverStatus} · {(es?"residuo":"residual")} {map.Raw.RelativeResidual:P2}\n{map.Calibration.ReferenceStatus}\nfRef={map.Calibration.ReferenceFactor:G7}; fT={map.Calibration.TemperatureFactor:G7}; total={map.Calibration.TotalFactor:G7} ({(es?"una vez":"once")}).\n{map.Projection?.Summary(UiText.Language)}\n{fieldText}"
                :(es?"Sin mapa calculado. Seleccione una señal o calcule el mapa completo.":"No calculated map. Select a signal or calculate the full map.");
            if(map?.Options.Mass.Model=="empirical")
                MapHeading.Text+=(es?" · curva de concentración":" · concentration curve")+$" ({map.Options.Mass.ConcentrationMassRatio:G5} mg/mg)";
            // The marginal-dictionary warning is placed before the result text, not after it, so
            // it is the first thing read.
            if(map?.Projection?.IsDictionaryMarginal==true)
                ResultText.Text=(UiText.Language=="es"?"Diagnóstico histórico: marginal de átomos 2D, no componentes gaussianos 1D. Pulse Recalcular componentes de la proyección lateral para crear otra revisión.\n":
                    "Historical diagnostic: 2D-atom marginal, not 1D Gaussian components. Click Recalculate lateral projection components to create another revision.\n")+ResultText.Text;
            // Local D is the measured D times the total factor, applied once. For example, a
            // measured D of 2.0 with a total of 1.05 gives 2.1. When RadiusAngstrom returns null,
            // the text shows "no η" instead of a radius.
            if(map is not null&&map.Calibration.References.Length!=0)
                ResultText.Text+="\n"+string.Join(" · ",map.Calibration.References.Select(r=>
                    $"{r.Name}: {(es?"D local":"local D")} {r.MeasuredD*map.Calibration.TotalFactor:G5}; Rh {map.Calibration.RadiusAngstrom(r.MeasuredD*map.Calibration.TotalFactor)?.ToString("F2")??(es?"sin η":"no η")} Å"));
            FlowInfo.Text=FlowContext();
            if(map?.Raw.Attenuation is {} attenuation)
            {
                // Each column is counted against three route names. A column with any other route
                // appears in none of the three counts.
                int continuous=attenuation.Columns.Count(c=>c.Route=="continuous"),discrete=attenuation.Columns.Count(c=>c.Route=="discrete"),omitted=attenuation.Columns.Count(c=>c.Route=="omitted");
                ResultText.Text+=es?$"\nAtenuaciones: {continuous} continuas · {discrete} discretas · {omitted} omitidas. Consulte motivos; el residuo sólo resume columnas aceptadas."
                    :$"\nAttenuations: {continuous} continuous · {discrete} discrete · {omitted} omitted. Review the reasons; the residual summarizes accepted columns only.";
            }
            MfV22Diagnostics.Text=map is null?"":TrainMfV22Presentation.Describe(map.Raw,UiText.Language);
        }
        finally{loading=false;}
    }
    /// <summary>
    /// Options are read and reviewed on the UI thread before any work starts. A parse or validation
    /// error is shown in Status, and a rejected review simply ends the click.
    /// </summary>
    async void PeakFit_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        PrimeMapOptions options;
        try
        {
            options=ReadOptions();
            if(!ReviewScientificConfigurationBeforeCalculation(options))return;
        }
        catch(Exception error){Status.Text=error.Message;return;}
        await Work("Ajustando la región…",async(ct,p)=>
        {
            // The selected ppm is checked inside the work delegate, so a missing selection is
            // reported by Work's error handling rather than here.
            if(selected is not double ppm)throw new InvalidOperationException("Pulse una señal primero.");
            double width=Dialogs.Number(HalfWidth.Text);
            // The calibration is cloned so that the background fit does not share the options
            // object with the UI.
            CalibrationSettings calibration=PrimeJson.Clone<CalibrationSettings>(options.Calibration);
            PeakResult peak=await PrimeOperation.ReadyToCommitAsync<PeakResult>(Task.Run(()=>PrimeAutomaticConvection.CalculatePeak(Study,ppm,width,calibration,p,ct),ct),ct);
            // The fitted peak becomes the current peak and is also added to the session's peak
            // history.
            session.Peak=peak;session.Peaks.Add(peak);
            ResultText.Text=$"δ {peak.CenterPpm:F4} ± {peak.HalfWidthPpm:F4} ppm\nD medida {peak.MeasuredD:G6}; D final {peak.FinalD:G6} ± {peak.FinalStandardError:G3} ×10⁻⁹ m²/s (error de ajuste); R²={peak.R2:F6}\n{peak.Calibration.ReferenceStatus}\n{peak.Note}\n\n"
                +peak.ConvectionAssessment?.Text(UiText.Language);
        },true);
    }
    void Drift_Click(object sender,RoutedEventArgs e)=>Alignment_Click(sender,e);
    void Align_Click(object sender,RoutedEventArgs e)=>Alignment_Click(sender,e);
    /// <summary>
    /// Shared by the Gaussian checkbox and the scale combo. It recomputes the field and projection
    /// of the existing map with the new mass model and representation, without running the
    /// inversion again.
    /// </summary>
    async Task RebuildView()
    {
        if(!ready||loading||busy||session.Map is null)return;
        MassSettings mass=PrimeJson.Clone<MassSettings>(session.Options.Mass);
        mass.Model=((ComboBoxItem)Scale.SelectedItem).Tag.ToString()!;
        bool useModel=Gaussian.IsChecked==true;
        PrimeMapOptions options=PrimeJson.Clone<PrimeMapOptions>(session.Map.Options);
        options.Mass=mass;options.ModelField=useModel;
        // If the review is declined, the two controls are set back to match the current map.
        // `loading` is set meanwhile so that restoring Scale does not call this method again.
        if(!ReviewScientificConfigurationBeforeCalculation(options))
        {
            loading=true;
            try
            {
                Gaussian.IsChecked=session.Map.Representation=="model";
                Scale.SelectedItem=Scale.Items.Cast<ComboBoxItem>().Single(i=>i.Tag.ToString()==session.Map.Options.Mass.Model);
            }
            finally{loading=false;}
            return;
        }
        await Work("Actualizando campo y proyección activa…",async(ct,p)=>
        {
            // A clone is rebuilt and validated before anything is committed. The final
            // cancellation check keeps a cancelled run from replacing session.Map.
            PrimeMap copy=PrimeJson.Clone<PrimeMap>(session.Map);
            await Task.Run(()=>copy.RebuildView(Study,mass,useModel,p,ct),ct);
            copy.Validate(Study);
            ct.ThrowIfCancellationRequested();
            session.Map=copy;session.Options.Mass=mass;session.Options.ModelField=useModel;
            // The projection options are taken from the rebuilt copy, because RebuildView may
            // change them, and are cloned so that the session and the map do not share one
            // instance.
            session.Options.Projection=PrimeJson.Clone<DosyProjectionOptions>(copy.Options.Projection);
            Plot.Set(Study,copy,true);UpdateMapUi();
        },true);
        // Runs after Work whether or not the rebuild was committed, so both controls end up
        // showing the map actually held in the session.
        loading=true;
        Gaussian.IsChecked=session.Map.Representation=="model";
        Scale.SelectedItem=Scale.Items.Cast<ComboBoxItem>().Single(i=>i.Tag.ToString()==session.Map.Options.Mass.Model);
        loading=false;
    }
    async void Gaussian_Click(object sender,RoutedEventArgs e)=>await RebuildView();
    /// <summary>
    /// Switches the 2D field to the separable dictionary protocol with a cap of 128 components.
    /// Without a map, it only stages the change for the next calculation. With a map, it creates a
    /// new revision of the map.
    /// </summary>
    async void DictionaryRebuild_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        DosyFieldOptions next=PrimeJson.Clone<DosyFieldOptions>(session.Map?.Options.Field??session.Options.Field);
        next.Protocol="dictionary-v3-separable";next.MaximumComponents=128;next.Validate();
        if(session.Map is null)
        {
            session.Options.Field=next;session.Options.ModelField=true;
            // Cloned before being changed, so an options object shared elsewhere keeps its earlier
            // decomposition protocol.
            session.Options.Projection=PrimeJson.Clone<DosyProjectionOptions>(session.Options.Projection);
            session.Options.Projection.DecompositionProtocol="lateral-modes-v2-audited";
            // The projection is adjusted to the current mass model's axis after the protocol
            // change.
            session.Options.Projection=PrimeMapOptions.ProjectionForAxis(session.Options.Projection,session.Options.Mass.Model);
            loading=true;
            try{SyncOptionControls();}finally{loading=false;}
            Status.Text=UiText.Language=="es"?"Diccionario automático actual seleccionado para el próximo cálculo. Ningún resultado histórico ha cambiado.":"Current automatic dictionary selected for the next calculation. No historical result changed.";
            return;
        }
        await Work(UiText.Language=="es"?"Creando revisión del campo con el diccionario actual…":"Creating a field revision with the current dictionary…",async(ct,p)=>
        {
            PrimeMap copy=PrimeJson.Clone<PrimeMap>(session.Map);
            copy.Options.Field=PrimeJson.Clone<DosyFieldOptions>(next);
            copy.Options.Projection.DecompositionProtocol="lateral-modes-v2-audited";
            // The model representation is forced here (true), whatever the map used before,
            // because the dictionary exists to build the model field.
            await Task.Run(()=>copy.RebuildView(Study,copy.Options.Mass,true,p,ct),ct);
            copy.Validate(Study);
            ct.ThrowIfCancellationRequested();
            session.Map=copy;session.Options.Field=next;session.Options.ModelField=true;
            session.Options.Projection=PrimeJson.Clone<DosyProjectionOptions>(copy.Options.Projection);
            loading=true;
            try{SyncOptionControls();}finally{loading=false;}
            Plot.Set(Study,copy,true);UpdateMapUi();UpdateAlgorithmRecipeInfo();
        },true);
    }
    /// <summary>
    /// Opens a JSON editor on the map's field options, or on the session's options when no map
    /// exists. The map, when present, is then recalculated with the edit.
    /// </summary>
    async void GaussianOptions_Click(object sender,RoutedEventArgs e)
    {
        if(busy||session.Study is null)return;
        DosyFieldOptions? edited=null;
        // The dialog and Validate run inside Safe. `edited` stays null on cancel or on a
        // validation error, and the method then stops at the check that follows.
        Safe(()=>
        {
            DosyFieldOptions? value=Dialogs.Json<DosyFieldOptions>(this,UiText.Language=="es"?"Diccionario gaussiano 2D · opciones descriptivas":"2D Gaussian dictionary · descriptive options",session.Map?.Options.Field??session.Options.Field,
                UiText.Language=="es"?"Selección automática de átomos: MaximumComponents (1–128) es un límite operativo, no el número de especies. MaximumSigmaPpm/MaximumSigmaLog10 limitan anchuras. No fuerce un error objetivo para validar especies. Se conservan la inversión, sus correcciones y los modelos históricos."
                    :"Automatic atom selection: MaximumComponents (1–128) is an operational cap, not a species count. MaximumSigmaPpm/MaximumSigmaLog10 limit widths. Do not force a target error to claim species validation. Inversion, corrections and historical models are retained.");
            value?.Validate();
            edited=value;
        });
        if(edited is null)return;
        DosyFieldOptions next=PrimeJson.Clone<DosyFieldOptions>(edited);
        if(session.Map is null)
        {
            session.Options.Field=next;UpdateAlgorithmRecipeInfo();
            Status.Text="Opciones del campo 2D guardadas para el próximo cálculo.";
            return;
        }
        await Work("Recalculando sólo el campo 2D y su proyección…",async(ct,p)=>
        {
            PrimeMap copy=PrimeJson.Clone<PrimeMap>(session.Map);
            copy.Options.Field=PrimeJson.Clone<DosyFieldOptions>(next);
            // The map's current representation is kept; only the field options change.
            await Task.Run(()=>copy.RebuildView(Study,copy.Options.Mass,copy.Representation=="model",p,ct),ct);
            copy.Validate(Study);
            ct.ThrowIfCancellationRequested();
            session.Map=copy;session.Options.Field=next;
            session.Options.Projection=PrimeJson.Clone<DosyProjectionOptions>(copy.Options.Projection);
            Plot.Set(Study,copy,true);UpdateMapUi();UpdateAlgorithmRecipeInfo();
        },true);
    }
    async void Scale_Changed(object sender,SelectionChangedEventArgs e)=>await RebuildView();
    /// <summary>
    /// Toggles display only: no data is recomputed. The click is ignored while controls are being
    /// filled or when the map has no continuous field.
    /// </summary>
    void ContinuousView_Click(object sender,RoutedEventArgs e)
    {
        if(loading||session.Map?.ContinuousMassField is null)return;
        Plot.ShowContinuousField=ContinuousView.IsChecked==true;
        UpdateMapUi();
    }
    void FitView_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        Plot.FitSignals();
        Status.Text="Encuadre ajustado; modelo y proyección conservados.";
    }
    void FullView_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        Plot.FullRange();
        Status.Text="Rango completo; modelo y proyección conservados.";
    }
    /// <summary>
    /// The threshold is visual only and is shown as a percentage in the UI culture. For example,
    /// 0.05 is shown as 5.0 %.
    /// </summary>
    void Threshold_Changed(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        if(!ready)return;
        Plot.Threshold=e.NewValue;
        ThresholdLabel.Text=(UiText.Language=="es"?"Umbral visual":"Visual threshold")+" · "+e.NewValue.ToString("P1",UiText.Culture);
    }
    void Band_Changed(object sender,SelectionChangedEventArgs e)
    {
        if(!ready||loading)return;
        ClosePeakCard();
        Plot.ToolTip=null;
        // Subtracts one for the "all bands" entry. Index -1 means all bands, and a cleared combo
        // (-2) is also treated as all bands.
        int index=Band.SelectedIndex-1;
        Plot.SelectedBand=index;
        // For all bands, or when there is no projection, the full map summary is restored through
        // UpdateMapUi instead of a band description.
        if(index<0||session.Map?.Projection is not {} projection){UpdateMapUi();RefreshAdvice();return;}
        CrossPeaks.ItemsSource=projection.Bands[index].Peaks;
        ResultText.Text=BandDescription(session.Map,index);
        RefreshAdvice();
    }
    /// <summary>
    /// The editor starts from ReadOptions, so unsaved control edits are included. The result
    /// becomes session.Options, but the current map is left as it is.
    /// </summary>
    void Options_Click(object sender,RoutedEventArgs e)=>Safe(()=>
    {
        PrimeMapOptions? edited=Dialogs.Json<PrimeMapOptions>(this,"Parámetros avanzados de Prime",ReadOptions(),"Todos los parámetros se conservarán en el resultado. No aumente tolerancias para forzar una aprobación. Screening.LimitedMethod: omit, rai-s o dome-s.");
        if(edited is null)return;
        edited.Validate();
        PrimeMapOptions previous=session.Options;
        session.Options=edited;
        loading=true;
        try{SyncOptionControls();}
        catch{session.Options=previous;SyncOptionControls();throw;}
        finally{loading=false;}
        Status.Text="Parámetros editados; el mapa anterior no ha cambiado. Pulse Calcular para aplicarlos.";
    });
    async void MassSettings_Click(object sender,RoutedEventArgs e)=>await PrepareAsync(2);
    async void Calibration_Click(object sender,RoutedEventArgs e)=>await PrepareAsync(0);
}
