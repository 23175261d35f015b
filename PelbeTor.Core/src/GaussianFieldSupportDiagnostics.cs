/*
 * Measures, without fitting anything, how much of a saved two-dimensional average's
 * continuous-only response lies on ppm/axis cells where every saved Gaussian component shape is
 * zero. Analyze validates the grid and evaluates unit-amplitude shapes row by row, using a Sampler
 * row plus a per-component log-axis profile. It then builds totals, per-row records and contiguous
 * ppm segments into an audit. CreateReview hashes the source, runs Analyze and clones the average
 * into a new child revision. Before returning the child, recipe and audit, it checks by hash that
 * the source, field, projection and non-identity state are unchanged.
 */
using System.IO.Compression;
using DiffusionInversion;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

// Deterministic no-fit support audit for fixed-equation Gaussian mixtures.
// A hard zero cannot be repaired by updating the nonnegative amplitudes.
public static class GaussianFieldSupportDiagnostics
{
    public const string Protocol = "gaussian-field-support-review-v1";

    // It never evaluates downstream observables, solves amplitudes, writes a field, or mutates the input.
    public static GaussianFieldSupportAudit Analyze(Average2D average, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(average);
        ct.ThrowIfCancellationRequested();
        var axis = average.Axis ?? throw new InvalidDataException("Missing saved axis.");
        var axisLength = axis.Length;
        var rows = average.Ppm?.Length ?? 0;
        // Weights and DiscreteWeights are flat row-major arrays of rows × axis cells. The long
        // cast keeps the size product from overflowing int.
        if (axisLength < 2 || rows < 1 || average.WidthPpm == null || average.WidthPpm.Length != rows ||
            average.Weights == null || average.DiscreteWeights == null || average.Weights.Length != (long)axisLength * rows ||
            average.DiscreteWeights.Length != average.Weights.Length)
            throw new InvalidDataException("Saved average dimensions cannot support field coverage diagnostics.");
        if (axis.Any(double.IsInfinity)) throw new InvalidDataException("Infinite diagnostic axis coordinate.");

        double[] widths = DosyGaussianField.LogWidths(axis);
        // Only bins with positive log width count as mapped. Sorting by axis value makes mapped[0]
        // and mapped[^1] the lowest and highest mapped coordinates, whatever the stored order.
        int[] mapped = Enumerable.Range(0, axisLength).Where(i => widths[i] > 0).OrderBy(i => axis[i]).ToArray();
        if (mapped.Length < 2) throw new InvalidDataException("Not enough mapped axis bins for support diagnostics.");
        int lowerMapped = mapped[0], upperMapped = mapped[^1];

        var field = average.Field;
        // A saved component's explicit amplitude remains metadata. Exact shape evaluation uses an
        // internal unit amplitude, so every component is audited equally.
        if (field != null && (field.Components == null || field.Axis == null || !axis.SequenceEqual(field.Axis) ||
            field.Components.Any(c => c == null || !double.IsFinite(c.Amplitude) || !double.IsFinite(c.Ppm) ||
                !double.IsFinite(c.Log10Q) || !double.IsFinite(c.SigmaPpm) || !double.IsFinite(c.SigmaLog10Q) ||
                !double.IsFinite(c.MinimumPpm) ||
                !double.IsFinite(c.MaximumPpm) || c.Amplitude < 0 || c.SigmaPpm <= 0 || c.SigmaLog10Q <= 0 ||
                c.MinimumPpm >= c.MaximumPpm)))
            throw new InvalidDataException("Saved field shapes cannot support exact Sampler diagnostics.");
        // Every component is copied with amplitude 1, so a saved zero-amplitude component still
        // contributes its shape to the support test.
        DosyGaussianField? unitField = field == null ? null : new DosyGaussianField
        {
            Components = field.Components.Select(c => c with { Amplitude = 1 }).ToArray()
        };
        ct.ThrowIfCancellationRequested();
        var sampler = unitField == null ? null : new DosyGaussianField.Sampler(unitField, axis);
        var verticalNonzero = new List<bool[]>();
        if (field != null)
            foreach (var c in field.Components)
            {
                ct.ThrowIfCancellationRequested();
                // For each component and bin, this is true when the bin is positive and lies
                // inside any observed boundary support. Its log10-axis Gaussian factor must also
                // not have underflowed to zero, roughly 38.6 sigma out. This is the second way a
                // cell counts as supported.
                verticalNonzero.Add(axis.Select(q =>
                    double.IsFinite(q) && q > 0 &&
                    (c.ObservedBoundarySupport == null || c.ObservedBoundarySupport.Contains(Math.Log10(q))) &&
                    Math.Exp(-.5 * Math.Pow((Math.Log10(q) - c.Log10Q) / c.SigmaLog10Q, 2)) > 0).ToArray());
            }

        var row = new double[axisLength];
        var rowsOut = new List<GaussianFieldSupportRow>();
        // ck, dk and obs are width-weighted continuous-only, discrete and full response. uns and
        // uns4 are unsupported amplitude and squared weighted density, and pos is response on
        // unmapped bins. maxC and pen are the largest density overall and on unsupported cells.
        // pen4 is the squared weighted density over all mapped cells.
        double ck=0,dk=0,obs=0,uns=0,pos=0,uns4=0,maxC=0,pen=0,pen4=0;
        long posC=0,posD=0,unsC=0,unsO4=0;
        int lastLower=0,lastUpper=0;
        GaussianResidualCell? first=null;
        for(int i=0;i<rows;i++)
        {
            ct.ThrowIfCancellationRequested();
            double ppm=average.Ppm[i], width=average.WidthPpm[i];
            if(!double.IsFinite(ppm)||!double.IsFinite(width)||width<=0) throw new InvalidDataException("Invalid saved ppm cell.");
            sampler?.Row(ppm, row);
            int fields=0, near=0, pre=0;
            var comps = new List<int>();
            if (field != null)
            {
                // fields counts components whose ppm window holds this row, and near those also
                // within 8 sigmaPpm of their centre. pre counts the near ones with a positive
                // saved amplitude. Only near components are consulted for log-axis support.
                for (int k=0;k<field.Components.Length;k++)
                {
                    var c = field.Components[k];
                    if (ppm < c.MinimumPpm || ppm > c.MaximumPpm) continue;
                    fields++;
                    if(Math.Abs((ppm-c.Ppm)/c.SigmaPpm)>8) continue;
                    near++;
                    if(c.Amplitude>0) pre++;
                    comps.Add(k);
                }
            }
            double cCell=0, dCell=0, uCell=0, uMax=0, rowMax=0;
            int zCell=0, oZero=0, oObs=0; int? arg=null;
            for(int k=0;k<axisLength;k++)
            {
                // Cancellation is checked at k = 0, 1024, 2048 and so on, keeping the check cheap
                // on long axes.
                if((k&1023)==0) ct.ThrowIfCancellationRequested();
                int o = i*axisLength+k; double c=average.Weights[o],d=average.DiscreteWeights[o];
                // The discrete deposit may exceed the continuous value only by a relative 1e-10.
                // The 1e-280 floor keeps that tolerance nonzero when c is 0.
                if(!double.IsFinite(c)||!double.IsFinite(d)||c<0||d<0||d>c+1e-10*Math.Max(1e-280,c)) throw new InvalidDataException("Invalid saved response or discrete deposit.");
                // For c = 3, d = 1 and width 0.02, u = 2 and the cell deposits 0.04.
                double u = Math.Max(0, c-d), deposit=u*width;
                cCell+=deposit;dCell+=d*width;obs+=c*width;
                if(u>0) posC++;
                if(d>0) posD++;
                // Unmapped bins add only to the unmapped amount and are excluded from densities,
                // support counts and row maxima.
                if(widths[k]<=0){pos+=deposit;continue;}
                // Dividing by the log width turns the residual into a density per unit log width.
                double r=u/widths[k];
                maxC=Math.Max(maxC,r);
                pen4+=r*r*widths[k]*width;
                // Ties for the row maximum go to the smaller axis coordinate. A tie requires r >
                // 0, so arg is already set when dereferenced.
                if(r>rowMax||r>0&&r==rowMax&&axis[k]<axis[arg!.Value]){rowMax=r;arg=k;}
                if(sampler==null) continue;
                if(!double.IsFinite(row[k])||row[k]<0) throw new InvalidDataException("Non-finite saved shape operator.");
                // A cell is supported when the unit Sampler row is positive there or any near
                // component's log-axis profile is nonzero at this bin.
                bool retained = row[k]>0 || comps.Any(n => verticalNonzero[n][k]);
                if(retained){zCell++;continue;}
                // Every unsupported mapped cell is counted, even with zero residual. The observed
                // counts below add only cells with u > 0.
                unsC++;oZero++;uns+=deposit;uCell+=deposit;
                uns4+=r*r*widths[k]*width;
                if(u>0)
                {
                    unsO4++;oObs++;
                    if(k==lowerMapped) lastLower++;
                    if(k==upperMapped) lastUpper++;
                }
                uMax=Math.Max(uMax,r);
                // The largest unsupported density wins, with ties preferring higher ppm and then
                // smaller axis coordinate. This makes the chosen cell independent of iteration
                // order.
                if(r>pen||r>0&&r==pen&&(first==null||ppm>first.Ppm||ppm==first.Ppm&&axis[k]<first.Q))
                {
                    pen=r;
                    first=new GaussianResidualCell(i,k,ppm,axis[k],Math.Log10(axis[k]),r,0);
                }
            }
            ck+=cCell;dk+=dCell;
            // Rows are recorded only when a field exists, so rowsOut and segments stay empty
            // otherwise.
            if(field!=null) rowsOut.Add(new GaussianFieldSupportRow(i,ppm,width,fields,near,pre,zCell,oZero,oObs,cCell,dCell,uCell,
                uMax,arg,arg==null?null:axis[arg.Value],arg==lowerMapped,arg==upperMapped));
        }
        // All accumulators are nonnegative, so one infinite or NaN term makes this sum non-finite.
        if(!double.IsFinite(ck+dk+obs+uns+pos+uns4+maxC+pen+pen4)) throw new InvalidDataException("Support response/density accumulation is not finite.");
        var segments=new List<GaussianFieldSupportSegment>();
        var group=new List<GaussianFieldSupportRow>();
        // Close turns the pending group into a segment spanning its outermost cell edges. The
        // segment is wholly unsupported only if no row has a supported cell. Close then empties
        // the group for reuse.
        void Close(){
            if(group.Count==0)return;
            segments.Add(new GaussianFieldSupportSegment([.. group.Select(r=>r.PpmIndex)],group.Min(r=>r.Ppm-r.WidthPpm/2),group.Max(r=>r.Ppm+r.WidthPpm/2),
                group.All(r=>r.SupportedAxisCells==0),group.Sum(r=>r.ContinuousObservedAmplitude),group.Sum(r=>r.UnsupportedObservedAmplitude),group.Max(r=>r.MaximumUnsupportedDensity)));group.Clear();}
        // Rows join while each row's upper edge meets the previous row's lower edge. Rows at 5.0
        // and 4.9 ppm with width 0.1 share edge 4.95 and join, but a row at 4.8 ppm (upper edge
        // 4.85) leaves a 0.1 gap and starts a new segment.
        foreach(var r in rowsOut.OrderByDescending(r=>r.Ppm).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            if(group.Count>0)
            {
                double lower=group[^1].Ppm-group[^1].WidthPpm/2, current=r.Ppm+r.WidthPpm/2;
                // The tolerance is 1e-10 times the larger edge magnitude, at least 1e-10.
                // Overlapping rows give a negative gap and stay grouped.
                if(lower-current>1e-10*Math.Max(1,Math.Max(Math.Abs(lower),Math.Abs(current)))) Close();
            }
            group.Add(r);
        }
        // Flushes the last pending group.
        Close();
        // Only dictionary fields carry a target: the larger of twice MinimumPeakFraction and a
        // fifth of TargetRelativeError. For example, 0.01 and 0.2 give max(0.02, 0.04) = 0.04.
        double? threshold=field?.IsDictionary==true?Math.Max(field.Options.MinimumPeakFraction*2,field.Options.TargetRelativeError*.2):null;
        if(threshold.HasValue && (!double.IsFinite(threshold.Value)||threshold.Value<0)) throw new InvalidDataException("Invalid saved positive-peak criterion.");
        ct.ThrowIfCancellationRequested();
        // Field-dependent figures are null without a field. The peak fraction is pen/maxC, or 0
        // when no density is positive. The L2 bound is sqrt(uns4/pen4), so 0.04 over 1 gives 0.2.
        return new GaussianFieldSupportAudit
        {
            AverageRevisionId=average.RevisionId,InputSha256=average.InputSha256,
            FieldSha256=field==null?null:ScientificReliability.Hash(field),
            ProjectionSha256=average.Projection==null?null:ScientificReliability.Hash(average.Projection),
            HasSavedField=field!=null,AxisUnit=average.AxisUnit,AmplitudeUnit=average.AmplitudeUnit,
            PpmRows = rows, MappedAxisBins = mapped.Length, UnmappedAxisBins = axisLength - mapped.Length,
            EligibleCells = (long)rows * mapped.Length,
            PositiveContinuousCells=posC,PositiveDiscreteCells=posD,ZeroSupportCells=field==null?null:unsC,
            ObservedZeroSupportCells=field==null?null:unsO4,ContinuousObservedAmplitude=ck,DiscreteObservedAmplitude=dk,TotalObservedAmplitude=obs,
            UnsupportedObservedAmplitude=field==null?null:uns,UnmappedContinuousObservedAmplitude=pos,
            UnsupportedFractionOfContinuousAmplitude=field==null||ck<=0?null:uns/ck,
            FullyUnsupportedRows=field==null?null:rowsOut.Count(r=>r.SupportedAxisCells==0),
            ObservedFullyUnsupportedRows=field==null?null:rowsOut.Count(r=>r.SupportedAxisCells==0&&r.ObservedZeroSupportCells>0),
            FullyUnsupportedSegments=field==null?null:segments.Count(s=>s.EntireSegmentWithoutShapeSupport),
            ObservedFullyUnsupportedSegments=field==null?null:segments.Count(s=>s.EntireSegmentWithoutShapeSupport&&s.UnsupportedObservedAmplitude>0),
            LowerAxisBoundaryObservedZeroSupportCells=field==null?null:lastLower,
            UpperAxisBoundaryObservedZeroSupportCells=field==null?null:lastUpper,
            OriginalMaximumContinuousDensity=maxC,UnavoidablePositivePeakDensity=field==null?null:pen,UnavoidablePositivePeakFraction=field==null?null:(maxC>0?pen/maxC:0),
            UnavoidableRelativeWeightedL2LowerBound=field==null||pen4<=0?null:Math.Sqrt(uns4/pen4),
            SavedPositivePeakTarget=threshold,FixedShapesCannotMeetSavedPeakTarget=field==null||!threshold.HasValue?null:(maxC>0?pen/maxC:0)>threshold.Value,
            UnavoidablePeakCell=first,Rows=rowsOut.ToArray(),Segments=segments.ToArray() };
    }

    // The source parent is immutable.  The state is copied only after the no-fit audit completes.
    public static GaussianFieldSupportReviewResult CreateReview(Average2D source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ct.ThrowIfCancellationRequested();
        // Both hashes are taken before any other work, so the later checks compare against the
        // untouched source.
        string parentHash = ScientificReliability.Hash(source), preserved = PreservedStateHash(source);
        var audit = Analyze(source, ct);
        var child = AnalysisRunner.Clone(source);
        child.ParentRevisionId = source.RevisionId;
        // The new identifier is a fresh 32-hex-digit GUID string without hyphens.
        child.RevisionId = Guid.NewGuid().ToString("N");
        child.CreatedUtc = DateTimeOffset.UtcNow;
        // The audit is relabelled so AverageRevisionId names the review copy, not the source.
        audit = audit with { AverageRevisionId = child.RevisionId };
        ct.ThrowIfCancellationRequested();
        // The child must match the source in all but the three identity fields. Its field and
        // projection hashes must also equal those recorded by Analyze, and any mismatch throws
        // instead of returning the child.
        if (ScientificReliability.Hash(source) != parentHash || PreservedStateHash(child) != preserved
            || (child.Field == null ? null : ScientificReliability.Hash(child.Field)) != audit.FieldSha256
            || (child.Projection == null ? null : ScientificReliability.Hash(child.Projection)) != audit.ProjectionSha256)
            throw new InvalidDataException("No-fit support review changed preserved source or model state.");
        // AuditSha256 is taken from the relabelled audit, so it matches the audit actually
        // returned.
        var recipe = new GaussianFieldSupportRecipe
        {
            ParentAverageRevisionId = source.RevisionId,ParentAverageSha256 = parentHash,
            ReviewAverageRevisionId = child.RevisionId,ReviewAverageSha256 = ScientificReliability.Hash(child),
            PreservedAverageStateSha256 = preserved,PreservedFieldSha256 = audit.FieldSha256,
            PreservedProjectionSha256 = audit.ProjectionSha256,AuditSha256 = ScientificReliability.Hash(audit)
        };
        return new GaussianFieldSupportReviewResult(child, recipe, audit);
    }

    private static string PreservedStateHash(Average2D average)
    {
        // Serializing with the shared options and dropping identity and timestamp keys makes
        // source and child hash equal when nothing else differs. The removed names must match the
        // serialized property names, because removing an absent key leaves that value in the hash.
        var clone = JsonSerializer.SerializeToNode(average, JsonDefaults.Options)!.AsObject();
        clone.Remove("revisionId");
        clone.Remove("parentRevisionId");
        clone.Remove("createdUtc");
        return ScientificReliability.Hash(clone);
    }
}
