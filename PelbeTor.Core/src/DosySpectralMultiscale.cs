/*
 * Chooses how many Gaussian components describe the continuous part of a DOSY mass projection by
 * cross-validating over ppm blocks, and builds the projection source those fits read.
 * DosyProjectionSource sums map weights into continuous and discrete projections, from either the
 * observed map or a Gaussian field model, and serves rows one ppm column at a time. Fit groups the
 * occupied ppm columns into blocks and hands them to FitOccupied. FitOccupied cross-validates
 * nested mixtures over those blocks, applies a one-standard-error threshold, then refits the
 * chosen order on the total projection. ValidateSource recomputes the blocks, folds and status
 * from the map so that a stored audit can be checked against it.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

internal static class DosyProjectionPpmSelection
{
    internal const string Protocol = "ppm-block-gaussian-1se-v1";
    internal const double BlockWidth = 0.1;
    /// <summary>
    /// The seed is fixed so that AssignBlocks returns the same fold membership for the same block
    /// count, which ValidateSource relies on.
    /// </summary>
    private const int Seed = 22026;
    private static readonly DosyProjectionMixtureOptions Optimizer = new()
    {
        MaximumIterations = 90,
        GradientTolerance = 1e-7,
        RelativeObjectiveTolerance = 1e-9
    };

    /// <summary>
    /// Only bins with a positive log width are used, ordered by axis value so that x (log10 of the
    /// axis) rises. When the continuous projection has no positive value, or fewer than 6 bins
    /// remain, Unsupported is returned before any fitting. Each occupied column's row is multiplied
    /// by its ppm width, divided by the bin's log width and added into its block's spectrum.
    /// </summary>
    internal static (DosyProjectionGaussianBasis[] Selected, DosyPpmSelectionAudit Audit) Fit(
        DosyMapResult map,double[] axis,DosyProjectionSource source,int maximumComponents,
        IProgress<string>? progress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        GaussianComponentPolicy.Validate(maximumComponents);
        double[] allWidths=DosyGaussianField.LogWidths(axis);
        int[] index=Enumerable.Range(0,axis.Length).Where(i=>allWidths[i]>0).OrderBy(i=>axis[i]).ToArray();
        double[] x=index.Select(i=>Math.Log10(axis[i])).ToArray();
        double[] widths=index.Select(i=>allWidths[i]).ToArray();
        double[] b=index.Select(i=>source.Continuous[i]).ToArray();
        if(b.Length==0||b.Max()<=0)return Unsupported("no_continuous_signal");
        if(index.Length<6)return Unsupported("insufficient_mass_bins");
        // The sorted keys keep the block ids and the spectra in the same ascending order, so
        // spectra[n] lines up with membership[n].
        var blocks=new SortedDictionary<int,double[]>();
        VisitOccupiedRows(map,source,index,ct,(id,j,row)=>{
            if(!blocks.TryGetValue(id,out double[]? a))blocks[id]=a=new double[x.Length];
            for(int c=0;c<index.Length;c++)a[c]+=row[index[c]]*map.WidthPpm[j]/widths[c];
        });
        return FitOccupied(x,widths,b,blocks,maximumComponents,progress,ct);
    }

    /// <summary>
    /// Returns an empty selection carrying a status. ValidateSource expects EffectiveMaximum to be
    /// 0 for these statuses.
    /// </summary>
    internal static (DosyProjectionGaussianBasis[], DosyPpmSelectionAudit) Unsupported(string status,int[]? ids=null)=>([],new(){SelectionStatus=status,BlockIds=ids??[]});

    internal static (DosyProjectionGaussianBasis[] Selected,DosyPpmSelectionAudit Audit) FitOccupied(
        double[] x,double[] widths,double[] total,SortedDictionary<int,double[]> blocks,
        int maximumComponents,IProgress<string>? progress,CancellationToken ct)
    {
        int[] ids=[.. blocks.Keys];
        // At least 3 blocks are needed; the ids are still recorded so that ValidateSource can
        // compare them.
        if(ids.Length<3)return Unsupported("insufficient_ppm_blocks",ids);
        // There are at most 5 folds, so with 3 blocks each block is its own fold.
        int folds=Math.Min(5,ids.Length);
        int[] membership=AssignBlocks(ids.Length,folds);
        // Each component has three parameters, so the order is capped below a third of the bin
        // count: 20 bins give (20-1)/3 = 6.
        int limit=Math.Min(maximumComponents,(x.Length-1)/3);
        var foldLoss=new double[folds][];
        var spectra=blocks.Values.ToArray();
        progress?.Report($"Gaussianas / Gaussians: CV, {ids.Length} ppm blocks, 1–{limit}");
        // Each fold sums its own blocks into heldOut and all the others into training, fits every
        // order on training and scores each order on heldOut. Each fold writes only its own
        // foldLoss slot.
        Parallel.For(0,folds,new ParallelOptions{CancellationToken=ct,MaxDegreeOfParallelism=Math.Min(4,folds)},fold=>{
            var training=new double[x.Length];var heldOut=new double[x.Length];
            for(int n=0;n<spectra.Length;n++){
                double[] destination=membership[n]==fold?heldOut:training;
                for(int f=0;f<destination.Length;f++)destination[f]+=spectra[n][f];
            }
            double[][] nested=FitSequence(x,widths,training,limit,ct);
            foldLoss[fold]=nested.Select(p=>ShapeError(DosyProjectionMixtureOptimizer.Profile(x,p),heldOut,widths)).ToArray();
        });
        var candidates=Enumerable.Range(0,limit).Select(i=>{
            double[] errors=foldLoss.Select(f=>f[i]).ToArray();
            (double mean,double uncertainty)=DosyPpmSelectionAudit.Scores(errors);
            return new DosyPpmOrderCandidate(i+1,errors,mean,uncertainty);
        }).ToArray();
        DosyPpmOrderCandidate best=candidates.MinBy(c=>c.MeanError)!;
        // The threshold is the lowest mean error plus that candidate's standard error, and it is
        // passed to SelectSmallest with all candidates.
        double one=best.MeanError+best.StandardError;
        int order=DosyPpmSelectionAudit.SelectSmallest(candidates,one);
        var audit=new DosyPpmSelectionAudit
        {
            SelectedOrder=order,Candidates=candidates,EffectiveMaximum=limit,
            FoldCount=folds,BlockIds=ids,BlockFolds=membership,
            OneStandardErrorThreshold=one,SelectionStatus="selected_one_standard_error"
        };
        // FitSequence scales total to a maximum of 1, so amplitudes are multiplied back by this
        // maximum. The last nested fit has exactly order components, and its stored log width is
        // exponentiated.
        double amplitude=total.Max();
        double[][] all=FitSequence(x,widths,total,order,ct);
        double[] solution=all[^1];
        var selected=Enumerable.Range(0,order).Select(k=>new DosyProjectionGaussianBasis(
            solution[3*k]*amplitude,solution[3*k+1],Math.Exp(solution[3*k+2]))).OrderBy(b=>b.LogCenter).ToArray();
        audit.Validate(selected.Length,maximumComponents);
        return (selected,audit);
    }

    /// <summary>
    /// Recomputes, without fitting, what Fit would decide, and throws when the audit's status,
    /// effective maximum, block ids or fold membership differ. The checks run in the same order as
    /// in Fit.
    /// </summary>
    internal static void ValidateSource(DosyMapResult map,double[] axis,DosyProjectionSource source,
        DosyPpmSelectionAudit audit,int maximumComponents)
    {
        double[] widths=DosyGaussianField.LogWidths(axis);
        int[] valid=Enumerable.Range(0,axis.Length).Where(i=>widths[i]>0).ToArray();
        var ids=new SortedSet<int>();
        string expected;int expectedOrder=0;
        if(!valid.Any(i=>source.Continuous[i]>0))expected="no_continuous_signal";
        else if(valid.Length<6)expected="insufficient_mass_bins";
        else{
            VisitOccupiedRows(map,source,valid,default,(id,_,_)=>ids.Add(id));
            expected=ids.Count<3?"insufficient_ppm_blocks":"selected_one_standard_error";
            if(ids.Count>=3)expectedOrder=Math.Min(maximumComponents,(valid.Length-1)/3);
        }
        // Fold membership is only compared for the selected status, the only case where
        // expectedOrder is positive.
        if(audit.SelectionStatus!=expected||audit.EffectiveMaximum!=expectedOrder
            ||!ids.SequenceEqual(audit.BlockIds)
            ||(expectedOrder>0&&!AssignBlocks(ids.Count,Math.Min(5,ids.Count)).AsSpan().SequenceEqual(audit.BlockFolds)))
            throw new InvalidDataException("Spectral blocks, fold membership or admissible orders do not match the observed mass projection.");
    }

    /// <summary>
    /// Calls visit for each column that is not excluded, not discrete, and has a positive
    /// continuous value at some valid bin.
    /// </summary>
    private static void VisitOccupiedRows(DosyMapResult map,DosyProjectionSource source,int[] valid,
        CancellationToken ct,Action<int,int,double[]> visit)
    {
        // One buffer is reused for every column, so visit must finish with the row before it
        // returns.
        var row=new double[source.Continuous.Length];
        for(int b=0;b<map.Ppm.Length;b++)
        {
            ct.ThrowIfCancellationRequested();
            if(DosyGaussianField.Excluded(map,b)||map.IsDiscrete(b))continue;
            source.Row(b,row,false);
            if(!valid.Any(i=>row[i]>0))continue;
            // The block id is the floor of ppm / BlockWidth, so 7.26 gives 72 and -0.05 gives -1.
            // checked makes an out-of-range id throw instead of wrapping.
            visit(checked((int)Math.Floor(map.Ppm[b]/BlockWidth)),b,row);
        }
    }

    /// <summary>
    /// Each run of folds consecutive blocks gets a shuffled permutation of the fold numbers, so
    /// fold sizes differ by at most one. For example, 7 blocks with 5 folds use a full permutation
    /// for blocks 0–4 and the first two values of a second one for blocks 5–6.
    /// </summary>
    private static int[] AssignBlocks(int count,int folds)
    {
        var result=new int[count];
        var random=new Random(Seed);
        for(int start=0;start<count;start+=folds)
        {
            var values=Enumerable.Range(0,folds).ToArray();
            random.Shuffle(values.AsSpan());
            Array.Copy(values,0,result,start,Math.Min(folds,count-start));
        }
        return result;
    }

    /// <summary>
    /// Scores shape only. measured is scaled to a peak of 1 and predicted is rescaled to the same
    /// width-weighted area. The result is the weighted RMS difference relative to the measured
    /// norm, so a prediction equal to twice the measured shape scores 0.
    /// </summary>
    private static double ShapeError(double[] predicted,double[] measured,double[] widths)
    {
        double left=0,right=0,max=measured.Max();
        for(int i=0;i<widths.Length;i++){left+=predicted[i]*widths[i];right+=measured[i]/max*widths[i];}
        double error=0,scale=0;
        for(int i=0;i<widths.Length;i++)
        {
            double y=measured[i]/max;
            double difference=predicted[i]*(right/left)-y;
            error+=widths[i]*difference*difference;scale+=widths[i]*y*y;
        }
        return Math.Sqrt(error/scale);
    }

    /// <summary>
    /// result[k] holds k+1 components, each stored as amplitude, log10 center and natural-log
    /// width, fitted to raw scaled to a peak of 1. Each order starts from the previous best fit,
    /// either with a component added at the largest residual or with a broad component split in
    /// two. The start with the lowest objective is kept.
    /// </summary>
    private static double[][] FitSequence(double[] x,double[] widths,double[] raw,int limit,
        CancellationToken ct)
    {
        double scale=raw.Max();double[] y=raw.Select(v=>v/scale).ToArray();
        double range=x[^1]-x[0];
        // The lower width bound is the smaller of range/3 and 1.5 times the upper-median bin
        // width; the upper bound is the range. For example, a range of 2 and a median width of
        // 0.05 give bounds of 0.075 and 2.
        double minimum=Math.Min(range/3,1.5*widths.Order().ElementAt(widths.Length/2));
        double maximum=range;
        int peak=Array.IndexOf(y,y.Max());
        // The first order starts from a single unit-amplitude component at the highest bin, with
        // width range/9 clamped into the bounds.
        var starts=new List<double[]>{new[]{1.0,x[peak],Math.Log(Math.Clamp(range/9,minimum,maximum))}};
        var result=new double[limit][];
        for(int order=1;order<=limit;order++)
        {
            ct.ThrowIfCancellationRequested();
            var lower=new double[3*order];var upper=new double[3*order];
            // For every component, the amplitude is limited to 1e-12..2 of the normalized peak and
            // the center to the axis span.
            for(int i=0;i<3*order;i+=3)
            {
                lower[i]=1e-12;lower[i+1]=x[0];lower[i+2]=Math.Log(minimum);
                upper[i]=2;upper[i+1]=x[^1];upper[i+2]=Math.Log(maximum);
            }
            DosyProjectionMixtureOptimizer.Result? best=null;
            foreach(double[] start in starts)
            {
                var fit=DosyProjectionMixtureOptimizer.Fit(x,y,widths,start,lower,upper,Optimizer,ct);
                if(best==null||fit.Objective<best.Objective)best=fit;
            }
            double[] p=best!.Parameters;result[order-1]=p;
            if(order==limit)break;
            double[] modeled=DosyProjectionMixtureOptimizer.Profile(x,p);
            // Picks the largest gap of data over model; if the model is above everywhere it picks
            // the smallest overshoot. The 1e-3 floor below keeps the new amplitude positive.
            int residualIndex=Enumerable.Range(0,x.Length).MaxBy(i=>y[i]-modeled[i]);
            starts.Clear();
            foreach(double fraction in new[]{0.027,0.09})
            {
                double width=Math.Clamp(range*fraction,minimum,maximum);
                // Widths of 2.7% and 9% of the range give 0.054 and 0.18 for a range of 2, before
                // clamping.
                starts.Add([.. p,Math.Max(1e-3,y[residualIndex]-modeled[residualIndex]),x[residualIndex],Math.Log(width)]);
            }
            // The components with the largest amplitude × width (only one when order is 1) are
            // each split into a pair at center ±0.45 width with 0.65 of the amplitude. This gives
            // 3 starts for order 2 and 4 starts after that.
            foreach(int k in Enumerable.Range(0,order).OrderByDescending(c=>p[3*c]*Math.Exp(p[3*c+2])).Take(2))
            {
                int o=3*k;double amplitude=p[o]*.65;double center=p[o+1];double width=Math.Exp(p[o+2]);
                double[] split=[.. p,amplitude,center+.45*width,Math.Log(.69*width)];
                split[o]=amplitude;split[o+1]=center-.45*width;split[o+2]=Math.Log(.62*width);
                starts.Add(split);
            }
        }
        return result;
    }
}

/// <summary>
/// A stable projection–slice view of a positive observed Diff map. Discrete and continuous
/// masses remain separate; no negative residuals are fitted as Gaussian components.
/// </summary>
public sealed class DosyProjectionSource
{
    private readonly DosyMapResult _map;
    private readonly DosyFieldDisplay? _display;
    /// <summary>
    /// These are log widths per axis bin; bins without a positive width are skipped everywhere.
    /// </summary>
    private readonly double[] _widths;

    public string Representation { get; }
    public string Sha256 { get; }
    public double[] Continuous { get; }
    public double[] Discrete { get; }

    /// <summary>
    /// Sha256 is the map-and-axis fingerprint for the original representation. For the model
    /// representation it hashes that fingerprint together with the field's algorithm, options and
    /// components, so it changes whenever the decomposition changes.
    /// </summary>
    public DosyProjectionSource(
        DosyMapResult map,double[] axis,string mode,
        DosyGaussianField? field=null,string representation="original")
    {
        if(representation is not ("original" or "model"))
            throw new InvalidOperationException("Los residuos son un diagnóstico con signo; seleccione Original o Modelo para descomponer / Signed residuals cannot be decomposed as a positive mixture.");
        _map=map;Representation=representation;_widths=DosyGaussianField.LogWidths(axis);
        string fingerprint=DosyGaussianField.Fingerprint(map,axis);
        Sha256=fingerprint;
        if(representation=="model")
        {
            if(field==null)throw new InvalidOperationException("Calculate the Gaussian field first.");
            field.Validate();
            if(field.InputSha256!=fingerprint||field.AxisMode!=mode
                ||!field.Axis.AsSpan().SequenceEqual(axis))
                throw new InvalidDataException("Gaussian source belongs to another map/axis.");
            _display=new DosyFieldDisplay(map,axis,field,representation);
            // The whole Options object is hashed when IsDictionary is set; otherwise only these
            // six settings are hashed.
            object returnType=field.IsDictionary?field.Options:new{field.Options.MaximumComponents,field.Options.MaximumPpmPoints,
                field.Options.TargetRelativeError,field.Options.MinimumPeakFraction,
                field.Options.MaximumSigmaPpm,field.Options.MaximumSigmaLog10};
            Sha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                fingerprint+JsonSerializer.Serialize(new{representation,
                    decomposition="gaussian-plus-positive-residual-v1",
                    field.Algorithm,options=returnType,field.Components},JsonDefaults.Options))));
        }
        Continuous=new double[axis.Length];Discrete=new double[axis.Length];
        for(int b=0;b<map.Ppm.Length;b++)
        {
            if(DosyGaussianField.Excluded(map,b))continue;
            // Descriptive discrete weights, when present, go into Discrete for every non-excluded
            // column, whether or not the column is discrete.
            double[]? strongly=map.DescriptiveDiscreteWeights;
            if(strongly!=null)for(int f=0;f<axis.Length;f++)
                if(_widths[f]>0)Discrete[f]+=strongly[b*axis.Length+f]*map.WidthPpm[b]/_widths[f];
            // Under model, continuous columns are skipped because Continuous is replaced from the
            // display below.
            if(representation=="model"&&!map.IsDiscrete(b))continue;
            double[] destination=map.IsDiscrete(b)?Discrete:Continuous;
            for(int f=0;f<axis.Length;f++)
                if(_widths[f]>0)destination[f]+=map.Weights[b*axis.Length+f]*map.WidthPpm[b]/_widths[f];
        }
        // The model continuous projection is the display's total projection minus its discrete
        // part.
        if(_display!=null)for(int f=0;f<axis.Length;f++)
            if(_widths[f]>0)Continuous[f]=_display.Projection[f]-_display.DiscreteProjection[f];
    }

    /// <summary>
    /// Fills destination with one column's per-bin mass. destination's length also sets the column
    /// stride, so it must equal the axis length.
    /// </summary>
    public void Row(int column,double[] destination,bool? discretePart=null)
    {
        double[]? strongly=_map.DescriptiveDiscreteWeights;
        if(strongly!=null)
        {
            for(int f=0;f<destination.Length;f++)
            {
                double d=strongly[column*destination.Length+f];
                double r=_display==null?_map.Weights[column*destination.Length+f]
                    :_display.Density[column*destination.Length+f]*_widths[f]-d;
                // discretePart selects d (true), the remainder clipped at 0 (false) or their sum
                // (null). For example, d = 0.2 and r = -0.1 give 0.2, 0 and 0.2.
                destination[f]=discretePart==true?d:discretePart==false?Math.Max(0,r):Math.Max(0,r)+d;
            }
            return;
        }
        // Without descriptive weights, discretePart is ignored: original and discrete columns copy
        // the raw weights. Model continuous columns turn display density back into mass by
        // multiplying by the log width.
        if(_display==null||_map.IsDiscrete(column))
        {
            Array.Copy(_map.Weights,column*destination.Length,destination,0,destination.Length);return;
        }
        for(int f=0;f<destination.Length;f++)
            destination[f]=_display.Density[column*destination.Length+f]*_widths[f];
    }
}
