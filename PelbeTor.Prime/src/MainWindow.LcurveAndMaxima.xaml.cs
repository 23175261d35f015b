/*
 * Adds the window steps that compute, review and store results for a selected spectral maximum.
 * RefineAtLcurveCornerAsync runs a 1D distribution calculation off the UI thread and adds it to
 * the session. If the alpha search fails, it saves the attempted candidates to a new folder and
 * throws again with that folder's path. ReviewTail and Capture are event handlers for a tail-noise
 * plot and for PNG report images. Before the commit and retain methods write into the session,
 * they check the recovery revision counter and usually the study fingerprint.
 */
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// The method throws before any work when no maximum is selected. The width, settings and
    /// options are read once up front, so the background calculation uses the values that were in
    /// place when it started.
    /// </summary>
    private async Task RefineAtLcurveCornerAsync(IProgress<string> p, CancellationToken ct) {
        var width = Dialogs.Number(HalfWidth.Text);
        // The selected maximum, the editor's 1D settings and its map options (calibration, mass).
        var ppm = selected ?? throw new InvalidOperationException(UiText.T("Seleccione un máximo primero."));
        var config = distributionSettings;
        var options = ReadOptions();
        try {
            // The calculation task runs through ReadyToCommitAsync. The session changes, result
            // text and dialog only come after it completes.
            var d = await PrimeOperation.ReadyToCommitAsync(Task.Run(() => PrimeAutomaticConvection.CalculateDistribution(
                Study, ppm, width, config, options.Calibration, options.Mass, p, ct), ct), ct);
            session.Distributions.Add(d);
            // If there is no convection assessment, the null-conditional gives null, and string
            // concatenation turns that into an empty string after the blank line.
            ResultText.Text = d.Summary + "\n\n" + d.ConvectionAssessment?.Text(UiText.Language);
            AnalysisWindows.Distribution(this, d, session.Distributions, Study, CommitComponentRevision).ShowDialog();
        } catch (AlphaSearchException error) {
            // Each failure gets its own folder under resultsRoot, named with a fresh GUID in "N"
            // format, so repeated failures do not overwrite each other.
            var folder = Path.Combine(resultsRoot, "lcurve_pendiente_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            await PrimeJson.SaveAsync(Path.Combine(folder, "revision.json"), new { Study.Fingerprint, ppm, width, config, error.Candidates }, ct);
            // The CSV has one header row, then one row per candidate. The "R" format with the
            // invariant culture keeps full-precision doubles with a dot decimal separator, so
            // commas stay unambiguous field separators in any locale.
            await File.WriteAllLinesAsync(Path.Combine(folder, "alpha_search_failed.csv"),
                new[] { "alpha,residual,penalty,converged,curvature" }.Concat(error.Candidates.Select(c => string.Join(',',
                    c.Alpha.ToString("R", CultureInfo.InvariantCulture), c.Residual.ToString("R", CultureInfo.InvariantCulture),
                    c.Penalty.ToString("R", CultureInfo.InvariantCulture), c.Converged.ToString(), c.Curvature.ToString("R", CultureInfo.InvariantCulture)))), ct);
            // The alpha-search exception is kept as the inner exception. No distribution is added
            // on this path.
            throw new InvalidOperationException(PelbeTor.Core.UiText.T("No se resolvió una esquina L curva con candidatos convergidos. Revise límites/iteraciones o elija λ manualmente. No se inventó una distribución. Curva intentada guardada en: ") + folder, error);
        }
    }
    /// <summary>
    /// The dialog defaults to experiment 60 and a start fraction of 0.8. Cancelling the dialog
    /// gives null, and the handler returns without doing anything.
    /// </summary>
    async void ReviewTail(object s, RoutedEventArgs e) {
        string root = RequireProcessed(); var values=Dialogs.Values(Dialogs.Window(this,"Revisar ruido de cola", ("Experimento","60"),("start","0.8"))); if(values==null)return;
        async Task inspect(CancellationToken ct, IProgress<string> p){
            // The experiment entry is parsed as an integer and formatted again before it becomes a
            // folder name, so "060" reads folder "60". A non-numeric entry throws and is reported
            // by the catch below.
            var fid=await Task.Run(() => PelbeTor.Core.FlowNoiseInspection.ReadReceiverFid(System.IO.Path.Combine(root, int.Parse(values["Experimento"]).ToString())), ct);
            // The plotted indices run from the truncated start point to the end of the FID. For
            // example, with 1000 points and start 0.8, indices 800 to 999 are shown, which is 200
            // points.
            var start=Dialogs.Number(values["start"]); var r=FlowNoise.Estimate(fid,start,1); int[] display=Enumerable.Range((int)(fid.Length*start),fid.Length-(int)(fid.Length*start)).ToArray();
            var plot=new CurvePlot{Title=r.Verified?"Controles de cola superados · revisar":"Ruido pendiente · controles no superados",XLabel="Punto FID",Curves=new[]{new PlotCurve("Real",display.Select(i=>(double)i).ToArray(),display.Select(i=>fid[i].Real).ToArray(),Brushes.RoyalBlue),new PlotCurve("Imaginaria",display.Select(i=>(double)i).ToArray(),display.Select(i=>fid[i].Imaginary).ToArray(),Brushes.DarkOrange)}};
            var text=new TextBlock{Text=r.Review+"\nRalvino: si existe correlación, importar momentos no resuelve ese bloqueo. Se mantiene el diagnóstico y los originales intactos.",TextWrapping=TextWrapping.Wrap};
            DockPanel.SetDock(text,Dock.Bottom);
            new Window{Owner=this,Title="Prime · ruido",Width=1000,Height=640,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new DockPanel{Margin=new Thickness(20),Children={text,plot}}}.ShowDialog();
        }
        // Any failure in the inspection, including parse errors, is shown in the status bar.
        // Otherwise it would escape this async void handler, where no caller can catch it.
        try{await inspect(CancellationToken.None,new Progress<string>(m=>Status.Text=m));}
        catch(Exception error){Status.Text="Revisión de ruido incompleta: "+error.Message;}
    }
    /// <summary>
    /// Cancelling the save dialog returns before the window is set busy.
    /// </summary>
    async void Capture(object s,RoutedEventArgs e){
        var dialog=new SaveFileDialog{Filter="Captura PNG|*.png",FileName=session.Map?.Project??"Prime"};
        if(dialog.ShowDialog()!=true)return;
        SetBusy(true,"Generando la captura…");
        try{
            // The Maximum callback sets received when a maximum is clicked during capture. The
            // final status then shows Message for that maximum instead of the output folder.
            SelectedMaximum? received=null;
            var status=new Progress<string>(m=>Status.Text=m);
            await ReportImages.CaptureAsync(this,session.Map,Study,session.Maxima,PelbeTor.Core.UiText.Language,dialog.FileName,status,CancellationToken.None,new ReportImages.ReportFigureSelection(
                Map:MapMenu.IsChecked,HadamardAverage:AverageMenu.IsChecked,FittedRegion:FitReportMenu.IsChecked,
                Stack:StackMenu.IsChecked,TwoDimensional:TwoDimensionalReportMenu.IsChecked,Integrals:IntegralsMenu.IsChecked,
                Maximum:clicked=>received=clicked,ResponseSummary:Component.IsChecked));
            SetIdle(received is null?"Imágenes PNG creadas en "+Path.GetDirectoryName(dialog.FileName)+".":Message(received));
        }catch(Exception error){SetIdle("Captura incompleta: "+error.Message);}
    }

    /// <summary>
    /// A result belongs to a maximum when both of these hold: it was computed on the same study
    /// fingerprint, and its original point extraction index equals the maximum's index.
    /// </summary>
    static bool IsAtMaximum(PeakResult p,PrimeStudy source,SelectedMaximum maximum)=>
        p.StudyFingerprint==source.Fingerprint && p.OriginalPointExtraction?.IndexZeroBased==maximum.Index;
    static bool IsAtMaximum(RegionDistribution d,PrimeStudy source,SelectedMaximum maximum)=>
        d.StudyFingerprint==source.Fingerprint && d.OriginalPointExtraction?.IndexZeroBased==maximum.Index;
    /// <summary>
    /// The commit is refused if the recovery revision has moved on or the current study differs
    /// from the one used. When distribution is null, fit must be non-null, because the summary
    /// below dereferences fit.
    /// </summary>
    void CommitMaximumResult(PrimeStudy source,long revision,PeakResult? fit,RegionDistribution? distribution){
        if(revision!=recoveryRevision || Study.Fingerprint!=source.Fingerprint)
            throw new InvalidOperationException("La adquisición ha cambiado: no se guardan resultados en otra rampa.");
        // The fit becomes the current peak and is also appended to the peak history.
        if(fit!=null){session.Peak=fit;session.Peaks.Add(fit);}
        if(distribution!=null){
            distribution.Validate(source);
            // Validation runs before the add, so an invalid distribution throws without changing
            // the session. A distribution whose Id is already present is not added twice.
            if(session.Distributions.All(d=>d.Id!=distribution.Id))session.Distributions.Add(distribution);
        }
        // Without a distribution, the text is built from the fit. It shows the centre, the final D
        // and the radius, or "η pendiente" when RadiusAngstrom returns null.
        ResultText.Text=distribution?.Summary ?? $"δ {fit!.CenterPpm:F4} ppm · D final {fit.FinalD:G6} ×10⁻⁹ m²/s · Rh efectivo {fit.Calibration.RadiusAngstrom(fit.FinalD)?.ToString("G5") ?? "η pendiente"} Å\n{fit.Calibration.ReferenceStatus}";
        // The distribution's convection assessment is preferred over the fit's.
        ResultText.Text=ResultText.Text+"\n\n"+(distribution?.ConvectionAssessment ?? fit?.ConvectionAssessment)?.Text(PelbeTor.Core.UiText.Language);
        Status.Text="Cálculo de la región añadido a los resultados. Guarde el proyecto o exporte su informe.";
        MarkRecoveryDirty();
    }
    void CommitLinearResult(PrimeStudy source,long revision,LinearAttenuationResult linear){
        if(revision!=recoveryRevision || Study.Fingerprint!=source.Fingerprint)
            throw new InvalidOperationException("La adquisición ha cambiado.");
        linear.Validate(source);
        // The linear fit list may be null in a session, so it is created on first use. Duplicates
        // by Id are skipped.
        session.LinearFits ??= new List<LinearAttenuationResult>();
        if(session.LinearFits.All(r=>r.Id!=linear.Id))session.LinearFits.Add(linear);
        ResultText.Text=linear.Summary;
        Status.Text="Ajuste lineal añadido con selección, motivos y comparación R². Guarde el proyecto para conservarlo.";
        MarkRecoveryDirty();
    }
    void CommitMaximumReview(PrimeStudy source,long revision,ScientificReviewRecord review){
        // Unlike the other commit methods, this one checks only the revision, not the study
        // fingerprint.
        if(revision!=recoveryRevision)
            throw new InvalidOperationException("The working session changed; reopen this review.");
        AcceptScientificReview(review,source.Fingerprint,false);
    }
    void RetainMaximumResearchReview(PrimeStudy source,long revision,ScientificReviewRecord review){
        if(revision!=recoveryRevision || Study.Fingerprint!=source.Fingerprint)
            throw new InvalidOperationException("The working session changed; reopen this research review.");
        RetainExperimentalScientificReview(review,source.Fingerprint);
    }
}
