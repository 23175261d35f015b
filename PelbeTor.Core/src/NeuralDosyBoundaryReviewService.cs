/*
 * Builds, checks, saves and reloads a boundary review supplement for a neural DOSY revision. For
 * each spectral column it normalizes the signed observations to the row with the smallest b value
 * and records their shape. When a physical or predictive refinement is present, it also rebuilds
 * the kernel prediction from the stored weights and computes fixed-coefficient counterfactuals at
 * a doubled upper and a halved lower grid coordinate. Analyze validates a JSON copy of the parent
 * and hashes the review. Validate rebuilds the review from the parent and requires an exact match.
 * SaveNewAsync and LoadAsync add a SHA-256 sidecar file, and Describe and DescribeColumn render
 * Spanish or English text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace PelbeTor.Core
{
public static class NeuralDosyBoundaryReviewService
{
    /// <summary>
    /// Byte cap on a supplement, 20,000,000 bytes. It is checked against the indented JSON on save
    /// and against the file length on load, before any bytes are read.
    /// </summary>
    private const int MaximumBytes=20_000_000;
    private static string Hash(object value) => ScientificReliability.Hash(value);
    /// <summary>
    /// Every failed check throws InvalidDataException. DoesNotReturnIf(false) tells nullable
    /// analysis that the condition holds after the call, so later dereferences such as r.Input need
    /// no extra guards.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition,string message) { if(!condition) throw new InvalidDataException(message); }
    /// <summary>
    /// Checks run in a fixed order: schema and product, presence of the arrays, input validation,
    /// then the input hash. Output and runner are checked only after that, and refinements last,
    /// because refinement validation receives the whole revision.
    /// </summary>
    private static void ValidateParent(NeuralDosyRevision r,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Require(r is not null && r.Schema=="pelbetor.neural-dosy.revision.v1" && !string.IsNullOrWhiteSpace(r.Product),"Invalid boundary parent revision.");
        Require(r.Input is not null && r.Output is not null,"Missing boundary parent arrays.");
        r.Input.Validate(true);
        // The request hash is recomputed from the JSON serialization of Input. Convert.ToHexString
        // yields uppercase hex and == is ordinal, so the stored value must match in case too.
        Require(Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(r.Input)))==r.RequestSha256,"Boundary parent input/hash mismatch.");
        r.Output.Validate(r.Input,r.RequestSha256);
        Require(r.Output.Runtime.TryGetProperty("RunnerSha256",out var runner) && runner.GetString()==r.RunnerSha256,"Boundary parent runner mismatch.");
        // Build prefers the predictive refinement's axis and weights over the physical one, so a
        // parent carrying both is refused here.
        Require(r.PhysicalRefinement is null || r.PredictiveRefinement is null,"Parent has two incompatible physical refinements.");
        r.QualityAssessment?.Validate(r.Input,r.Output);
        r.PhysicalRefinement?.Validate(r);
        r.PredictiveRefinement?.Validate(r);
        ct.ThrowIfCancellationRequested();
    }
    private static double Norm(IEnumerable<double> values)
    {
        var v=values.ToArray();
        Require(v.All(double.IsFinite),"Nonfinite boundary diagnostic.");
        // Scaled Euclidean norm, not naive sum of squares, preventing spurious overflow.
        double scale=v.Select(Math.Abs).DefaultIfEmpty(0).Max();
        // Example: for [3e200, 4e200] the scale is 4e200 and the ratios are 0.75 and 1, giving
        // 4e200·sqrt(1.5625) = 5e200, while squaring 3e200 directly would overflow. An empty input
        // gives 0 through DefaultIfEmpty.
        double result=scale==0?0:scale*Math.Sqrt(v.Sum(x=>(x/scale)*(x/scale)));
        Require(double.IsFinite(result),"Boundary diagnostic norm cannot be represented.");
        return result;
    }
    /// <summary>
    /// Kernel value exp(-(b-baseline)·d). It is 1 at the baseline row and decays with b for
    /// positive d. For example, b-baseline = 2 and d = 0.5 give e^-1 ≈ 0.368.
    /// </summary>
    private static double[] KernelColumn(double[] b,double baseline,double d)
        =>b.Select(value=>Math.Exp(-(value-baseline)*d)).ToArray();
    /// <summary>
    /// Null when doubling overflows to infinity or fails to increase the value, which covers zero
    /// and negative d.
    /// </summary>
    private static double? Twice(double d)=>double.IsFinite(d*2) && d*2>d ? d*2 : null;
    /// <summary>
    /// Null unless d is positive and its half is a strictly smaller positive number. This rejects
    /// the smallest subnormal, whose half rounds to zero.
    /// </summary>
    private static double? Half(double d)=>d>0 && d/2>0 && d/2<d ? d/2 : null;
    /// <summary>
    /// Walks the rows in ascending b order and records every strictly positive consecutive step as
    /// a (lower row, upper row, amount) triple. Example: sorted y = [1, 0.6, 0.7, -0.1] gives one
    /// upward step of about 0.1, one negative row and a negative-part norm of 0.1.
    /// </summary>
    private static NeuralDosySignedShape Shape(double[] y,int[] sorted)
    {
        var lower=new List<int>(); var upper=new List<int>(); var amount=new List<double>();
        for(int index=1;index<sorted.Length;index++){ double step=y[sorted[index]]-y[sorted[index-1]]; Require(double.IsFinite(step),"Unrepresentable signed acquisition difference."); if(step>0){ lower.Add(sorted[index-1]); upper.Add(sorted[index]); amount.Add(step); } }
        return new(y.ToArray(),Enumerable.Range(0,y.Length).Where(i=>y[i]<0).ToArray(),Enumerable.Range(0,y.Length).Where(i=>y[i]==0).ToArray(),lower.ToArray(),upper.ToArray(),amount.ToArray(),
            Norm(y.Select(v=>Math.Min(v,0))),amount.DefaultIfEmpty(0).Max());
    }
    /// <summary>
    /// Swaps a boundary node's kernel column for one at the alternative coordinate while keeping
    /// its weight fixed, so delta = amount·(new - old). sseDelta equals Σ((p+δ-y)² - (p-y)²). For
    /// example, p-y = 0.1 and δ = 0.05 give 0.05·0.25 = 0.0125. The alternative residual is
    /// compared against the caller's budget plus slack.
    /// </summary>
    private static NeuralDosyBoundaryCounterfactual Counterfactual(double original,double? alternative,double amount,double[] originalKernel,double[] b,double baseline,double[] prediction,double[] y,double budget)
    {
        // Reached when Twice or Half returned null. The original coordinate is kept, and every
        // numeric field is null or empty.
        if(alternative is not double d) return new("unavailable-unrepresentable-coordinate","fixed-coefficient-coordinate-counterfactual-not-refit",original,null,[],null,null,null,null);
        double[] column=KernelColumn(b,baseline,d);
        double[] delta=column.Select((v,i)=>amount*(v-originalKernel[i])).ToArray();
        double deltaNorm=Norm(delta);
        double originalResidual=Norm(prediction.Select((v,i)=>v-y[i]));
        double alternativeResidual=Norm(prediction.Select((v,i)=>v+delta[i]-y[i]));
        double sseDelta=delta.Select((v,i)=>v*(2*(prediction[i]-y[i])+v)).Sum();
        // Use residuals and directional derivative rather than subtracting two nearly equal SSE scalars.
        Require(double.IsFinite(sseDelta) && double.IsFinite(originalResidual),"Unrepresentable boundary counterfactual SSE.");
        return new("calculated-sensitivity-only","fixed-coefficient-coordinate-counterfactual-not-refit",original,alternative,delta,
            deltaNorm,alternativeResidual,sseDelta,alternativeResidual<=budget);
    }
    /// <summary>
    /// The creation time is a parameter, so Validate can rebuild an identical review using the
    /// stored timestamp.
    /// </summary>
    private static NeuralDosyBoundaryReview Build(NeuralDosyRevision r,DateTimeOffset created,CancellationToken ct)
    {
        // The row with the smallest b value becomes both the normalization baseline and the origin
        // of every kernel. Among equal b values, the stable OrderBy keeps the lowest index first.
        var req=r.Input; var b=req.BSi; var sorted=Enumerable.Range(0,b.Length).OrderBy(i=>b[i]).ToArray();
        int first=sorted[0],last=sorted[^1];
        bool physical=r.PredictiveRefinement is not null || r.PhysicalRefinement is not null;
        // The grid axis comes from the predictive refinement, else the physical refinement, else
        // the native output. resultKind and the weights follow the same precedence.
        var axis=r.PredictiveRefinement?.MeasuredDSi ?? r.PhysicalRefinement?.MeasuredDSi ?? r.Output.MeasuredDSi;
        var weights=r.PredictiveRefinement?.Weights ?? r.PhysicalRefinement?.Weights;
        string resultKind=r.PredictiveRefinement is not null?"predictive-v1":r.PhysicalRefinement is not null?"physical-v1":"native";
        var globalLower=KernelColumn(b,b[first],axis[0]);
        var globalUpper=KernelColumn(b,b[first],axis[^1]);
        double? twice=Twice(axis[^1]),half=Half(axis[0]);
        // The upper distance compares K(Dmax) with an impulse, which is 1 at the first row and 0
        // elsewhere. The lower distance compares K(Dmin) with all ones. The last two fields
        // measure how far the kernel moves when the end coordinate is doubled or halved, and they
        // are null when that change is unavailable.
        var geometry=new NeuralDosyBoundaryGeometry(axis.ToArray(),Hash(axis),sorted.ToArray(),first,last,b[first],b[last],globalLower,globalUpper,
            Norm(globalUpper.Select((v,i)=>v-(i==first?1.0:0.0))),Norm(globalLower.Select(v=>v-1.0)),
            twice is double d2 ? Norm(globalUpper.Zip(KernelColumn(b,b[first],d2),(a,z)=>a-z)) : null,
            half is double d1 ? Norm(globalLower.Zip(KernelColumn(b,b[first],d1),(a,z)=>a-z)) : null);
        var physicalOutputs=NeuralDosyDiagnostics.InspectOutput(r.Output); var columns=new List<NeuralDosyBoundaryColumn>();
        for(int column=0;column<req.Ppm.Length;column++)
        {
            ct.ThrowIfCancellationRequested();
            // Dividing by the first row's value makes y[first] equal 1. A zero baseline produces
            // infinity or NaN, which the next check rejects rather than replacing.
            double baseline=req.SignedSpectra[first][column];
            var y=req.SignedSpectra.Select(row=>row[column]/baseline).ToArray();
            Require(y.All(double.IsFinite),"Nonfinite signed observations; no clipping or replacement.");
            var shape=Shape(y,sorted);
            // These four flags are attached to every column. Further reasons are appended
            // depending on the shape and the branch taken.
            var reasons=new List<string>{ "requires-review","noise-compatibility-unknown","reference-role-not-inferred","grid-coordinate-not-estimated-D"};
            if(shape.NegativeOriginalRows.Length>0) reasons.Add("negative-original-observations-retained");
            if(shape.UpwardStepAmounts.Length>0) reasons.Add("observed-increases-not-statistical-significance");
            NeuralDosyBoundaryContribution? lower=null,upper=null;NeuralDosyBoundaryCounterfactual? lc=null,uc=null;double? total=null,fullResidual=null,budget=null,slack=null;
            double[] prediction=Array.Empty<double>();double[] interior=Array.Empty<double>();
            if(physical)
            {
                var w=weights![column];
                // Each column's weights must have one entry per grid node and be finite and
                // nonnegative. That keeps total and the amplitude fractions meaningful.
                Require(w.Length==axis.Length && w.All(v=>double.IsFinite(v) && v>=0),"Invalid physical boundary coefficient.");
                total=w.Sum(); Require(double.IsFinite(total.Value),"Unrepresentable conditional amplitude sum.");
                prediction=new double[b.Length];interior=new double[b.Length];
                // Prediction is Σ w[node]·exp(-(b-b0)·axis[node]), and interior omits the first
                // and last nodes. Example: w = [0.2, 0.5, 0.3] at the first row, where every
                // exponential is 1, gives prediction 1.0 and interior 0.5.
                for(int observation=0;observation<b.Length;observation++) for(int node=0;node<axis.Length;node++)
                {
                    double contribution=w[node]*Math.Exp(-(b[observation]-b[first])*axis[node]);
                    prediction[observation]+=contribution;
                    if(node!=0 && node!=axis.Length-1) interior[observation]+=contribution;
                }
                Require(prediction.All(double.IsFinite) && interior.All(double.IsFinite),"Unrepresentable boundary reconstruction.");
                double maximum=w.Max();
                // The amplitude fraction is w/total, or 0 when the total is zero. The dominant
                // flag is set only for a positive weight equal to the column maximum, so tied
                // nodes can all be flagged.
                NeuralDosyBoundaryContribution Contribution(int index,string side,double[] kernel)
                    =>new(index,side,axis[index],w[index],total>0?w[index]/total.Value:0,kernel.Select(v=>w[index]*v).ToArray(),w[index]>0 && w[index]==maximum,w[index]>0);
                lower=Contribution(0,"lower",globalLower);upper=Contribution(axis.Length-1,"upper",globalUpper);
                double[] stored;
                // Budget, slack and stored prediction come from whichever refinement was chosen.
                // The predictive branch also flags that the bmin and bmax rows are always used in
                // training.
                if(r.PredictiveRefinement is {} p){ budget=p.Columns[column].UnslackedResidualBudget; slack=p.Columns[column].NumericalResidualSlack; stored=p.Columns[column].PredictedSignedNormalized; reasons.Add("bmin-bmax-always-train-no-independent-anchor-test");}
                else {var old=r.PhysicalRefinement!.Columns[column];budget=old.UnslackedResidualBudget;slack=old.NumericalResidualSlack;stored=old.PredictedSignedNormalized;}
                // The recomputed prediction must agree with the stored one under
                // NeuralDosyPhysical.Near. This ties the review to the parent's actual result.
                Require(stored.Length==prediction.Length && prediction.Zip(stored).All(pair=>NeuralDosyPhysical.Near(pair.First,pair.Second)),"Boundary prediction differs from stored physical result.");
                // Budget plus slack forms the residual cap that both counterfactuals are judged
                // against, so the sum must be finite.
                Require(budget is >=0 && slack is >=0 && double.IsFinite(budget.Value+slack.Value),"Invalid original residual cap.");
                fullResidual=Norm(prediction.Select((v,i)=>v-y[i]));
                // The lower boundary is tested at half the smallest coordinate and the upper
                // boundary at twice the largest, each using its own node weight.
                lc=Counterfactual(axis[0],half,w[0],globalLower,b,b[first],prediction,y,budget.Value+slack.Value);
                uc=Counterfactual(axis[^1],twice,w[^1],globalUpper,b,b[first],prediction,y,budget.Value+slack.Value);
                if(lower.PositiveAmountPresent) reasons.Add("lower-boundary-contribution-no-finite-D-estimate");
                if(upper.PositiveAmountPresent) reasons.Add("upper-boundary-contribution-no-finite-D-estimate");
                reasons.Add("conditional-node-amplitude-not-molecular-fraction");
                reasons.Add("counterfactual-not-refit-or-accepted-model");
            }
            else reasons.Add("native-ordinates-not-physical-coefficients-no-forward-amplitude-claim");
            // The native first and last signed ordinates are the output mean's first and last
            // entries for this column. They are recorded in both branches.
            columns.Add(new(column,req.Ppm[column],req.WidthPpm[column],shape,physicalOutputs[column],r.Output.Mean[column][0],r.Output.Mean[column][^1],lower,upper,
                total,prediction,interior,fullResidual,budget,slack,lc,uc,reasons.ToArray()));
        }
        // The refinement evidence hash is an empty string for native results. The coefficient hash
        // covers the weights when physical and the native mean otherwise. EvidenceSha256 is filled
        // in by the callers.
        var created_review=new NeuralDosyBoundaryReview{CreatedUtc=created,Product=r.Product,SourceLabel=req.SourceLabel,Method=req.Method,ResultKind=resultKind,
            ParentRevisionSha256=Hash(r),InputFingerprint=req.Fingerprint,OutputSha256=Hash(r.Output),
            RefinementEvidenceSha256=r.PredictiveRefinement?.EvidenceSha256 ?? r.PhysicalRefinement?.EvidenceSha256 ?? "",
            CoefficientsSha256=Hash(physical ? weights! : r.Output.Mean),ReferenceFactor=req.ReferenceFactor,TemperatureFactor=req.TemperatureFactor,
            AcquisitionCount=b.Length,Geometry=geometry,Columns=columns.ToArray()};
        return created_review;
    }
    public static NeuralDosyBoundaryReview Analyze(NeuralDosyRevision parent,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();Require(parent is not null && parent.Input is not null && parent.Output is not null,"Missing boundary parent.");parent.Input.Validate(true);
        // Serializing the parent and deserializing it again gives Build its own object graph.
        // Parents larger than 150,000,000 bytes are refused before that copy is made.
        var parentBytes=JsonSerializer.SerializeToUtf8Bytes(parent);Require(parentBytes.Length<=150_000_000,"Boundary parent exceeds the existing neural archive resource limit.");
        var isolated=JsonSerializer.Deserialize<NeuralDosyRevision>(parentBytes) ?? throw new InvalidDataException("Missing boundary parent.");ValidateParent(isolated,ct);
        var review=Build(isolated,DateTimeOffset.UtcNow,ct);
        // The evidence hash is computed over the review returned by Build. Validate checks it by
        // hashing the review with the field set to an empty string.
        return review with{EvidenceSha256=Hash(review)};
    }
    public static void Validate(NeuralDosyBoundaryReview review,NeuralDosyRevision parent,CancellationToken ct=default)
    {
        Require(review is not null,"Missing boundary supplement.");
        ValidateParent(parent,ct);
        // The review is rebuilt with the supplement's own CreatedUtc, so every computed field,
        // including the timestamp, can be compared exactly.
        var recomputed=Build(parent,review.CreatedUtc,ct);recomputed=recomputed with{EvidenceSha256=Hash(recomputed)};
        Require(review.EvidenceSha256==Hash(review with{EvidenceSha256=""}),"Boundary supplement evidence hash changed.");
        // Equivalence with the recomputed review means any edited array, cap or reason list in the
        // supplement is rejected.
        Require(NeuralDosyPhysical.Equivalent(recomputed,review),"Boundary supplement differs from its exact parent arrays, cap or protocol.");
    }
    public static async Task SaveNewAsync(string path,NeuralDosyBoundaryReview review,NeuralDosyRevision parent,CancellationToken ct=default)
    {
        Validate(review,parent,ct);path=Path.GetFullPath(path);var sidecar=path+".sha256";
        // Existing files are never replaced. Both the payload and its sidecar must be absent.
        if(File.Exists(path)||File.Exists(sidecar)) throw new IOException("El suplemento anterior no se sobrescribe. / An existing supplement is never overwritten.");
        var bytes=JsonSerializer.SerializeToUtf8Bytes(review,new JsonSerializerOptions{WriteIndented=true});if(bytes.Length>MaximumBytes) throw new InvalidDataException("Boundary supplement exceeds its 20 MB resource limit.");
        // The sidecar text is the uppercase hex SHA-256 of the exact bytes written. The staging
        // names carry a fresh GUID, so concurrent saves do not collide.
        string hash=Convert.ToHexString(SHA256.HashData(bytes)),stage=path+"."+Guid.NewGuid().ToString("N")+".partial",stageHash=stage+".sha256";
        bool publishedHash=false;
        try
        {
            // FileMode.CreateNew with FileShare.None fails if a staging file somehow exists, and
            // prevents other handles from touching it while it is written.
            await using(var stream=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);}
            await using(var stream=new FileStream(stageHash,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await stream.WriteAsync(Encoding.ASCII.GetBytes(hash+"\n"),ct);await stream.FlushAsync(ct);}
            // Cancellation is checked only before publishing. The sidecar is moved first, then the
            // payload, and publishedHash records that the sidecar is in place.
            ct.ThrowIfCancellationRequested();File.Move(stageHash,sidecar);publishedHash=true;File.Move(stage,path);
        }
        catch{if(publishedHash && File.Exists(sidecar) && File.ReadAllText(sidecar).Trim()==hash)File.Delete(sidecar);throw;}
        finally{if(File.Exists(stage))File.Delete(stage);if(File.Exists(stageHash))File.Delete(stageHash);}
    }
    public static async Task<NeuralDosyBoundaryReview> LoadAsync(string path,NeuralDosyRevision parent,CancellationToken ct=default)
    {
        // The length is checked before reading, so oversized files are never loaded into memory.
        if(new FileInfo(path).Length>MaximumBytes) throw new InvalidDataException("Boundary supplement exceeds its 20 MB resource limit.");
        byte[] bytes=await File.ReadAllBytesAsync(path,ct);
        // The sidecar comparison trims whitespace and ignores case. This accepts the trailing
        // newline written by SaveNewAsync.
        Require(string.Equals((await File.ReadAllTextAsync(path+".sha256",ct)).Trim(),Convert.ToHexString(SHA256.HashData(bytes)),StringComparison.OrdinalIgnoreCase),"Boundary supplement SHA256 mismatch.");
        var review=JsonSerializer.Deserialize<NeuralDosyBoundaryReview>(bytes) ?? throw new InvalidDataException("Empty boundary supplement.");
        // Comparing the typed object with the raw JSON document rejects fields that
        // deserialization would drop or default.
        using var document=JsonDocument.Parse(bytes);Require(NeuralDosyPhysical.Equivalent(review,document.RootElement),"Boundary supplement contains missing, unknown or inconsistent computed facts.");
        Validate(review,parent,ct);
        return review;
    }
    public static string Describe(NeuralDosyBoundaryReview review,string language)
    {
        // The code "es" selects Spanish and any other value gives English. Physical wording is
        // used whenever ResultKind is not "native".
        bool es=language=="es";bool physical=review.ResultKind!="native";
        int negative=review.Columns.Count(c=>c.Shape.NegativeOriginalRows.Length>0);
        string text=(es?"FRONTERAS · revisión necesaria; suplemento calculado sin ajustar ni modificar el mapa. ":"BOUNDARIES · review required; calculated supplement without fitting or changing the map. ")+
                    review.AcquisitionCount+(es?" adquisiciones con signo; ":" signed acquisitions; ")+review.Columns.Length+(es?" columnas; ":" columns; ")+negative+(es?" con observaciones negativas.\n":" with negative observations.\n");
        // The counts cover columns whose Dmin or Dmax node carries a positive weight. Build
        // creates Lower and Upper in every column of a physical review.
        text+=physical ? review.Columns.Count(c=>c.Lower.PositiveAmountPresent)+(es?" con contribución en Dmín y ":" with a Dmin contribution and ")+review.Columns.Count(c=>c.Upper.PositiveAmountPresent)+(es?" en Dmáx. La coordenada de malla NO es un D determinado; la amplitud se conserva.\n":" at Dmax. The grid coordinate is NOT a determined D; amplitude is retained.\n")
              : es?"Red original: sus ordenadas con signo no son coeficientes físicos; no se calculan contribuciones ni fracciones moleculares.\n":"Native network: signed ordinates are not physical coefficients; no physical contributions or molecular fractions are calculated.\n";
        return text+(es?"Las distancias del núcleo y los cambios D×2/D÷2 son sensibilidad, no ruido medido, identificación ni otro ajuste. No hay masas, calibración ni aceptación. La identidad TTMS no se infiere por ppm.":"Kernel distances and D×2/D÷2 changes are sensitivity, not measured noise, identification or another fit. No masses, calibration or acceptance. TTMS identity is not inferred from ppm.");
    }
    public static string DescribeColumn(NeuralDosyBoundaryReview review,int index,string language)
    {
        if(index<0 || index>=review.Columns.Length) throw new ArgumentOutOfRangeException(nameof(index));
        // Numbers use six significant digits, G6, in es-ES or en-GB formatting, so the decimal
        // separator follows the chosen language.
        bool es=language=="es";var c=review.Columns[index];var culture=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");string F(double value)=>value.ToString("G6",culture);
        string text=c.Ppm.ToString("F5",culture)+" ppm · "+c.Shape.NegativeOriginalRows.Length+(es?" observaciones negativas; ":" negative observations; ")+
                    c.Shape.UpwardStepAmounts.Length+(es?" incrementos observados (sin significación estadística establecida).\n":" observed increases (statistical significance not established).\n");
        text+=(es?"Red original · primera/última ordenada con signo: ":"Native network · first/last signed ordinate: ")+F(c.NativeFirstSignedOrdinate)+" / "+F(c.NativeLastSignedOrdinate)+(es?"; ordenadas negativas: ":"; negative ordinates: ")+c.NativeOutput.NegativeOrdinates
              +(es?"; máximo en D=0/Dmáx: ":"; maximum at D=0/Dmax: ")+c.NativeOutput.AtZeroEndpoint+" / "+c.NativeOutput.AtUpperEndpoint+(es?". No son amplitudes físicas.\n":". These are not physical amplitudes.\n");
        // Upper is null only for native columns. Returning here keeps the later .Value reads of
        // residual and cap fields on the physical path.
        if(c.Upper is null) return text+(es?"Ordenadas neuronales originales; ningún extremo se convierte en coeficiente físico o D identificado.":"Original neural ordinates; no endpoint is converted into a physical coefficient or identified D.");
        foreach(var item in new[]{c.Lower,c.Upper}) text+=(item.Side=="lower"?"Dmin":"Dmax")+(es?" · coordenada de malla medida ":" · measured grid coordinate ")+F(item.GridCoordinateMeasuredDSi)+" m²/s; "+(es?"amplitud condicional ":"conditional amplitude ")+F(item.ConditionalNodeAmplitude)+(es?"; NO es un D determinado.\n":"; NOT a determined D.\n");
        // This distance belongs to the shared geometry, so it is the same for every column of the
        // review.
        text+=(es?"Distancia K(Dmax) a impulso del primer nivel: ":"K(Dmax) distance to first-level impulse: ")+F(review.Geometry.UpperToFirstRowImpulseL2)+".\n";
        // The cap is shown as its unslacked budget plus numerical slack. That is the same sum the
        // counterfactuals were judged against.
        text+=(es?"Residuo completo: ":"Full residual: ")+F(c.FullResidualL2!.Value)+(es?"; límite original: ":"; original cap: ")+F(c.OriginalUnslackedResidualCap!.Value)+" + "+F(c.OriginalNumericalSlack!.Value)+".\n";
        return text+(es?"No se elimina señal ni se cambia de eje. Duplicar/dividir la coordenada sólo compara predicciones con coeficientes fijos; no prueba resolución ni compatibilidad con ruido.":"No signal is removed and no axis is changed. Doubling/halving the coordinate only compares fixed-coefficient predictions; it does not establish resolution or noise compatibility.");
    }
}
}
