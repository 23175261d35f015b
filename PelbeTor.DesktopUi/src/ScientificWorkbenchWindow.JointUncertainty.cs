/*
 * Builds a measurement model over named scale sources in an uncertainty budget and propagates it,
 * either linearly with analytic Jacobians or by Monte Carlo on a background task. Both paths go
 * through the same steps: read the budget, build the model, propagate it, store the result as the
 * pending review, then render a review record. Procedure noise comes from imported covariance JSON
 * or a reviewed iid sigma and is attached to a snapshot of the signal. Conditional moment bounds
 * also use that snapshot. Every checkbox, evidence field and noise text change invalidates the
 * pending review.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using System.Threading.Tasks;
namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Returns the declared outputs with their Jacobians at the nominal point, plus a closure that
    /// evaluates them for any input vector. Final D is always present. Mean Rh is added only when a
    /// mean Rh is entered, and apparent mass only when its review box is checked.
    /// </summary>
    private (ScientificUncertaintyOutput[] Outputs, Func<double[],double[]> Model) BuildJointModel(ScientificUncertaintyBudget budget)
    {
        // ToDictionary throws on duplicate source IDs, so each ID maps to exactly one column of
        // the value vector.
        var indices=budget.Sources.Select((s,i)=>(s.Id,i)).ToDictionary(p=>p.Id,p=>p.i,StringComparer.Ordinal);
        int d=Required("measured-D","1e-9 m2/s"),b=Required("b-scale","1"),r=Required("reference-factor","1"),t=Required("thermal-factor","1");
        var values=budget.Sources.Select(s=>s.Value).ToArray();
        bool radius=!string.IsNullOrWhiteSpace(fields["uncMeanRh"].Text),mass=uncertaintyMassReviewed.IsChecked==true;
        // An index of -1 marks a source the current model does not use. It is never dereferenced,
        // because every use is guarded by radius or mass.
        double nominalRh=radius?Value("uncMeanRh"):0d;int eta=-1,temp=-1,a=-1,bIntercept=-1;
        if(radius)
        {
            if(uncertaintyMomentReviewed.IsChecked!=true||fields["uncMomentEvidence"].Text.Trim().Length<12||nominalRh<=0)throw new ArgumentException(L("Revise el origen de Rh medio y sus condiciones (evidencia mínima de 12 caracteres).","Review mean-Rh origin and conditions (at least 12 evidence characters)."));
            temp=Required("temperature","K");eta=Required("viscosity","Pa.s");
        }
        if(mass){a=Required("mass-slope","1");bIntercept=Required("mass-intercept","1");}
        // Indices come from a dictionary, so they are distinct. A count equal to the source count
        // therefore means every budget source is consumed by this model and none is silently
        // ignored.
        var active=new HashSet<int>{d,b,r,t};if(radius){active.Add(temp);active.Add(eta);}if(mass){active.Add(a);active.Add(bIntercept);}
        if(active.Count!=budget.Sources.Length)throw new ArgumentException(L("Hay fuentes activas no usadas por este modelo. Desactívelas o utilice el contrato científico programático; no se asumen efectos ni sesgos.","Active sources are unused by this model. Disable them or use the scientific programmatic contract; effects and biases are not assumed."));
        // Dnom must be set before Model runs, because the Rh output inside Model scales from it.
        double Dnom=ModelD(values);double[] nominal=Model(values);
        // Expected output count is 1 plus one for Rh plus one for mass. Every nominal output must
        // be finite and positive, or no interval is produced.
        if(!double.IsFinite(Dnom)||Dnom<=0||nominal.Length!=1+(radius?1:0)+(mass?1:0)||nominal.Any(v=>!double.IsFinite(v)||v<=0))throw new ArgumentException(L("Modelo nominal fuera del dominio físico; no se publica un intervalo.","Nominal model outside its physical domain; no interval is published."));
        var dJ=new double[values.Length];
        // D = xd/xb*xr*xt, so each partial is ±D divided by that input. For example, D=2 and
        // xb=0.5 give ∂D/∂xb = -4.
        dJ[d]=Dnom/values[d];dJ[b]=-Dnom/values[b];dJ[r]=Dnom/values[r];dJ[t]=Dnom/values[t];
        var outs=new List<ScientificUncertaintyOutput>{new("final-D",L("D final","Final D"),"1e-9 m2/s",Dnom,dJ)};
        if(radius)
        {
            // Rh ∝ 1/D, so for the D inputs ∂Rh/∂xi = -(Rh/D)·∂D/∂xi. The temperature and
            // viscosity entries of dJ are zero, so they are overwritten with the direct partials
            // +Rh/T and -Rh/η.
            var rhJ=dJ.Select(v=>-v*nominalRh/Dnom).ToArray();rhJ[temp]=nominalRh/values[temp];rhJ[eta]=-nominalRh/values[eta];
            outs.Add(new("mean-Rh-common-scale",L("Rh medio · escala común","Mean Rh · common scale"),"angstrom",nominalRh,rhJ));
        }
        if(mass)
        {
            // Mass sits after D and, if present, after Rh in the nominal vector.
            int mi=radius?2:1;double m=nominal[mi];
            // x0 is log10 of the nominal mass, from log10 M = (log10 D - b)/a.
            double x0=(Math.Log10(Dnom)-values[bIntercept])/values[a];
            // From M = 10^((log10 D - b)/a), dM/dD = M/(a·D), chained through dD/dxi. With a=-0.5
            // and D=1 this gives dM/dD = -2M.
            var mJ=dJ.Select(v=>v*m/(values[a]*Dnom)).ToArray();
            // ∂M/∂a = -M·ln10·x0/a and ∂M/∂b = -M·ln10/a, because ln M = ln10·(log10 D - b)/a.
            mJ[a]=-m*Math.Log(10)*x0/values[a];mJ[bIntercept]=-m*Math.Log(10)/values[a];
            outs.Add(new("central-D-apparent-mass",L("M(D central) aparente · NO Mn/Mw","Apparent M(central D) · NOT Mn/Mw"),"Da",m,mJ));
        }
        // Only a scale source with the exact ID and unit is accepted; any mismatch is rejected
        // rather than coerced.
        int Required(string id,string unit){if(!indices.TryGetValue(id,out var index)||budget.Sources[index].Unit!=unit||budget.Sources[index].Effect!="scale")throw new ArgumentException(L("Este modelo exige una fuente de escala con ID y unidad exactos: ","This model requires a scale source with exact ID and unit: ")+id+" ["+unit+"]");return index;}
        // Same formula as the Jacobian above; nominal D and sampled D both come from here.
        double ModelD(double[] x)=>x[d]/x[b]*x[r]*x[t];
        // Non-positive inputs or outputs make every output NaN, keeping the output length fixed.
        double[] Model(double[] x)
        {
            double[] Undefined()=>Enumerable.Repeat(double.NaN,1+(radius?1:0)+(mass?1:0)).ToArray();
            // && binds tighter than ||, so temperature and viscosity are checked only when Rh is
            // modelled.
            if(x[d]<=0||x[b]<=0||x[r]<=0||x[t]<=0||radius&&(x[temp]<=0||x[eta]<=0))return Undefined();
            var outputs=new List<double>{ModelD(x)};
            // Uses the nominal temperature and viscosity as the reference. At x = values this
            // returns exactly nominalRh.
            if(radius)outputs.Add(nominalRh*Dnom/outputs[0]*x[temp]/values[temp]*values[eta]/x[eta]);
            // A slope within 1e-12 of zero would make the exponent blow up, so the sample is
            // treated as undefined.
            if(mass){if(Math.Abs(x[a])<1e-12)return Undefined();outputs.Add(Math.Pow(10d,(Math.Log10(outputs[0])-x[bIntercept])/x[a]));}
            return outputs.Any(v=>v<=0)?Undefined():outputs.ToArray();
        }
        // The closure keeps the resolved indices, nominal values, Dnom and the radius and mass
        // flags, so later samples use this exact configuration.
        return (outs.ToArray(),Model);
    }
    /// <summary>
    /// Synchronous linear propagation with the Jacobians from BuildJointModel. Budget or model
    /// errors propagate as exceptions before any result is stored.
    /// </summary>
    private void CalculateJointUncertainty()
    {var budget=ReadUncertaintyBudget();var model=BuildJointModel(budget);var result=ScientificUncertainty.PropagateJoint(budget,model.Outputs);SetReviewResult("uncertainty-joint",result);advancedUncertaintyOutput.Text=DescribeNewUncertaintyReview("uncertainty-joint",result);}
    private async Task CalculateJointMonteCarlo()
    {
        // The budget and model are built before anything is cleared, so invalid input leaves the
        // previous output visible.
        var budget=ReadUncertaintyBudget();var model=BuildJointModel(budget);int samples=Integer("uncJointSamples"),seed=Integer("uncJointSeed");
        // The old result is cleared before the run starts, so a failed or cancelled run leaves no
        // stale interval.
        InvalidatePendingReview();lastResult=null;advancedUncertaintyOutput.Text=string.Empty;
        // The formula string records the model, its units and the user's moment evidence alongside
        // the Monte Carlo result.
        var formula="pelbetor-ui-common-scale-v1: Dfinal=Dmeasured/bScale*referenceFactor*thermalFactor; meanRh=originalMeanRh*nominalD/Dfinal*T/nominalT*nominalEta/eta; apparentM=10^((log10(Dfinal)-intercept)/slope), D in 1e-9 m2/s, mass in Da; moments and units require explicit user review. "+fields["uncMomentEvidence"].Text;
        // Sampling runs on the thread pool. The cancellation check after the await stops a
        // cancelled run from publishing its result.
        await Run(async ct=>{var result=await Task.Run(()=>ScientificUncertainty.MonteCarloJoint(budget,model.Outputs,model.Model,samples,seed,ct,formula),ct);ct.ThrowIfCancellationRequested();SetReviewResult("uncertainty-joint",result);advancedUncertaintyOutput.Text=DescribeNewUncertaintyReview("uncertainty-joint",result);});
    }
    private string DescribeNewUncertaintyReview(string kind,object result)
    {
        // With no signal open, the review record is tied to the acquisition fingerprint alone.
        var record=signal is null?ScientificReviewRecord.CreateForAcquisition(kind,acquisitionFingerprint,result,sourceSynthetic):ScientificReviewRecord.Create(kind,signal,result,sourceSynthetic,acquisitionFingerprint);
        return ScientificReviewReporting.Describe(record,acquisitionFingerprint,UiText.Language);
    }
    private void LoadProcedureNoiseJson()
    {var dialog=new OpenFileDialog{Filter="ForwardNoiseModel JSON|*.json"};if(!ShowFileDialog(dialog).GetValueOrDefault())return;
        // File size is checked before reading, so a file over 16,000,000 bytes is never loaded.
        if(new FileInfo(dialog.FileName).Length>16_000_000)throw new InvalidDataException("Noise covariance JSON exceeds 16 MB.");
        // The text is parsed before it is copied into the box, so an invalid file throws and
        // leaves the previous JSON in place.
        var json=File.ReadAllText(dialog.FileName);ParseProcedureNoise(json);uncertaintyNoiseJson.Text=json;InvalidatePendingReview();}
    private ForwardNoiseModel ParseProcedureNoise(string json)
    {
        if(signal is null)throw new InvalidOperationException(L("Abra una atenuación para importar su covarianza.","Open an attenuation to import its covariance."));
        // This limit counts characters and repeats the check for JSON that comes from the text box
        // rather than a file.
        if(json.Length>16_000_000)throw new InvalidDataException("Noise covariance JSON exceeds 16 MB.");
        // Unknown JSON properties raise an error instead of being dropped.
        var options=new JsonSerializerOptions(JsonDefaults.Options){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
        var parsed=JsonSerializer.Deserialize<ForwardNoiseModel>(json,options)??throw new InvalidDataException("Empty noise JSON.");
        // Validation is against the signal's point count, so a covariance built for another
        // acquisition length is rejected.
        parsed.Validate(signal.BSi.Length);return parsed;
    }
    private WorkbenchSignal ProcedureSignal()
    {
        if(signal is null)throw new InvalidOperationException(L("Abra este laboratorio desde una señal local.","Open this workbench from a local signal."));
        ForwardNoiseModel? noise=signal.NoiseModel??signal.ObservationModel?.Noise;
        // Noise source priority is imported JSON, then documented sigma, then whatever the signal
        // already carries.
        if(!string.IsNullOrWhiteSpace(uncertaintyNoiseJson.Text))noise=ParseProcedureNoise(uncertaintyNoiseJson.Text);
        else if(Optional("uncProcedureSigma") is { } sigma)
        {
            // Rows that combine several source points, or processing that depends on the response,
            // carry shared information that iid sigma cannot represent.
            if((signal.ObservationModel?.HasResponseDependentProcessing==true||signal.ObservationModel?.RowOperator.Any(row=>row.SourceIndices.Length>1)==true)) throw new ArgumentException(L("Esta señal está agrupada o normalizada con información compartida. Importe el modelo JSON de covarianza actual; no se sustituye por sigma iid.","This signal is grouped or normalized with shared information. Import its current covariance JSON; iid sigma is not substituted."));
            if(sigma<=0||uncertaintyNoiseReviewed.IsChecked!=true||fields["uncNoiseEvidence"].Text.Trim().Length<12)throw new ArgumentException(L("Sigma debe ser positiva y estar expresamente revisada con evidencia y unidades.","Sigma must be positive and explicitly reviewed with evidence and units."));
            // One sigma value is repeated for every point. Its unit falls back to "input-response"
            // when the observation model has none.
            noise=ForwardNoiseModel.Independent(Enumerable.Repeat(sigma,signal.BSi.Length).ToArray(),true,
                fields["uncNoiseEvidence"].Text.Trim(),signal.ObservationModel?.AmplitudeUnit??"input-response");
        }
        // Works on a snapshot, so the window's own signal is not changed here. The with expression
        // swaps in the noise on both the signal and its observation model.
        var next=signal.Snapshot();
        if(noise is not null)next=next with{NoiseModel=noise.Snapshot(),ObservationModel=next.ObservationModel?.WithNoise(noise)};
        next.Validate();return next;
    }
    /// <summary>
    /// Public entry points that expose the private calculations without the UI.
    /// </summary>
    public Task TestCalculateJointMonteCarlo() => CalculateJointMonteCarlo();
    public void TestCalculateJointUncertainty() => CalculateJointUncertainty();
    public Task TestCalculateProcedureUncertainty() => CalculateProcedureUncertainty();
    private void BuildCompatibleMomentUncertainty(Panel parent)
    {
        parent.Children.Add(Text(L("AVISO: los percentiles del reajuste regularizado no son IC del 95 % validados. D media mostró 69/100 y 17/24 en QA independiente. Lea el alcance condicionado; la nueva alternativa de cotas no cubre sesgos desconocidos.","WARNING: regularized-refit percentiles are not validated 95% CIs. Mean D showed 69/100 and 17/24 in independent QA. Read the conditional scope; the new bound alternative does not cover unknown bias."),13,true));
        var advanced=new StackPanel();parent.Children.Add(new Expander{Header=L("Avanzado · cotas de momentos sin regularización","Advanced · moment bounds without regularization"),Content=advanced,Margin=new Thickness(4)});
        advanced.Children.Add(Text(L("Los percentiles históricos NO tienen cobertura del 95 % demostrada: D media 69/100 y 17/24 en las simulaciones archivadas. Esta alternativa usa certificados y ruido documentado, no una distribución regularizada; puede dar cotas amplias o ningún momento.","Historical percentiles do NOT have demonstrated 95% coverage: mean D 69/100 and 17/24 in archived simulations. This alternative uses certificates and documented noise, not a regularized distribution; bounds can be broad or moments unavailable."),13));
        advanced.Children.Add(Text(L("Use arriba el modelo JSON de ruido revisado (o sigma documentada). La malla medida se toma de Fiabilidad, sin consultar la distribución ajustada. Declarar soporte no demuestra ausencia real de componentes externos.","Use the reviewed noise JSON above (or documented sigma). The measured grid comes from Reliability, not the fitted distribution. Declaring support does not prove that real external components are absent."),13));
        Field(advanced,"compatibleEvidence",L("Evidencia del soporte, operador y ley gaussiana","Evidence for support, operator and Gaussian law"),"");
        compatibleSupportReviewed.Content=L("He revisado el soporte completo independiente (no reducido desde el ajuste) y el operador medido","I reviewed the independent full support (not narrowed from the fit) and measured operator");
        compatibleGaussianReviewed.Content=L("La covarianza conocida describe una ley gaussiana revisada, no sólo un residuo","Known covariance describes a reviewed Gaussian law, not merely a residual");
        advanced.Children.Add(compatibleSupportReviewed);advanced.Children.Add(compatibleGaussianReviewed);
        advanced.Children.Add(AsyncAction(L("Calcular recinto condicionado de D / Rh","Calculate conditional D / Rh enclosure"),CalculateCompatibleMoments));
        advanced.Children.Add(compatibleMomentOutput);
        // Changing any review checkbox drops the pending review, so results cannot be kept under a
        // different attestation.
        foreach(var reviewed in new[]{compatibleSupportReviewed,compatibleGaussianReviewed,uncertaintyNoiseReviewed})
        {reviewed.Checked+=(_,_)=>InvalidatePendingReview();reviewed.Unchecked+=(_,_)=>InvalidatePendingReview();}
        foreach(var key in new[]{"compatibleEvidence","uncProcedureSigma","uncNoiseEvidence"})fields[key].TextChanged+=(_,_)=>InvalidatePendingReview();
        uncertaintyNoiseJson.TextChanged+=(_,_)=>InvalidatePendingReview();
        // The last bounds result is re-rendered when the UI language changes. The handler is
        // detached when the window closes.
        EventHandler changed=(_,_)=>{if(compatibleMomentDisplayed is { } shown)compatibleMomentOutput.Text=ScientificUncertainty.DescribeCompatibleMoments(shown,UiText.Language);};
        UiText.LanguageChanged+=changed;Closed+=(_,_)=>UiText.LanguageChanged-=changed;
    }
    private async Task CalculateCompatibleMoments()
    {
        // This local snapshot shadows the signal field. First throws if no configuration is
        // selected.
        var signal=ProcedureSignal();var settings=SelectedConfigurations().First();
        if(settings.InversionAxisMode!="diffusion")throw new InvalidOperationException(L("Las cotas requieren una malla D medida, no T₂ ni masa.","Bounds require a measured D grid, not T₂ or mass."));
        var acquisitionNoise=this.signal?.NoiseModel??this.signal?.ObservationModel?.Noise;var activeNoise=signal.NoiseModel;
        // If the procedure noise differs from the acquisition noise by hash, it is written to the
        // window first and re-snapshotted, so the request and the window agree.
        if(activeNoise is not null&&ScientificReliability.Hash(acquisitionNoise)!=ScientificReliability.Hash(activeNoise))
        {
            // this.signal is non-null here, because ProcedureSignal throws when no signal is open.
            SetObservationNoiseModel(activeNoise);signal=this.signal!.Snapshot();
        }
        // Axis index 1 supplies the measured D grid; the diffusion mode check above ensures it is
        // a D axis.
        var request=new CompatibleMomentRequest{Signal=signal,MeasuredD=InversionSettings.Axis(settings,1),
            SupportReviewed=compatibleSupportReviewed.IsChecked==true,GaussianLawReviewed=compatibleGaussianReviewed.IsChecked==true,
            Evidence=fields["compatibleEvidence"].Text.Trim(),SourceRevision=acquisitionFingerprint};
        InvalidatePendingReview();lastResult=null;compatibleMomentDisplayed=null;compatibleMomentOutput.Text=string.Empty;
        await Run(async ct=>{
            var result=await Task.Run(()=>ScientificUncertainty.CompatibleMoments(request,ct),ct);
            // A snapshot of the result is kept so a later language change can re-describe it.
            ct.ThrowIfCancellationRequested();SetReviewResult("uncertainty-compatible-moments",result);compatibleMomentDisplayed=result.Snapshot();
            compatibleMomentOutput.Text=ScientificUncertainty.DescribeCompatibleMoments(result,UiText.Language);
        });
    }
    public Task TestCalculateCompatibleMoments()=>CalculateCompatibleMoments();
    public string CompatibleMomentStatus=>compatibleMomentOutput.Text;
    /// <summary>
    /// Maps English correlation labels to localized names. Unknown labels pass through unchanged,
    /// and the English text is the name itself.
    /// </summary>
    private static string CorrelationSourceName(string name)=>name switch
    {
        "D measured"=>L("D medida",name),
        "b scale"=>L("Escala b",name),
        "reference factor"=>L("Factor patrón",name),
        "thermal factor"=>L("Factor térmico",name),
        "common D scale" or "D common scale"=>L("Escala común D",name),
        "slope a" or "slope"=>L("Pendiente a",name),
        "intercept" or "intercept b"=>L("Intercepto b",name),
        "analyte integral"=>L("Integral analito",name),
        "standard integral"=>L("Integral patrón",name),
        "nominal amount"=>L("Cantidad nominal",name),
        "purity"=>L("Pureza",name),
        _=>name
    };
    private MatrixEditor Correlations(Panel parent,params string[] names)
    {
        parent.Children.Add(Text(L("Correlaciones declaradas: diagonal 1, matriz simétrica y semidefinida positiva. Identidad significa independencia revisada, no ausencia demostrada de correlación.","Declared correlations: unit diagonal, symmetric positive-semidefinite matrix. Identity means reviewed independence, not proven absence of correlation."),13));
        // Any edit in the matrix invalidates the pending review, just like the other inputs.
        var editor=new MatrixEditor(names,InvalidatePendingReview);
        parent.Children.Add(editor.Grid);return editor;
    }
}
