/*
 * Builds two normalized least-squares problems over a DOSY map's eligible cells for fitting
 * Gaussian field components. RefinementProblem packs the amplitude, centre and log-width of every
 * seed atom into one bounded parameter vector, with coordinates measured in median cell widths.
 * Its Evaluate returns the objective, gradient and reciprocal curvature estimates, and Components
 * maps a parameter vector back to physical components. PeakProblem freezes the parent components'
 * shapes and precomputes a unit-norm operator, its Gram matrix and its correlation with the
 * target, so only amplitudes remain; it also supplies peak-cut constraint rows and error metrics.
 * Zero norms, nonfinite values and inconsistent inputs raise InvalidDataException.
 */
namespace PelbeTor.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public static partial class GaussianFieldDictionary
{
    private sealed partial class RefinementProblem
    {
        /// <summary>
        /// Sorts the diffusion axis, rescales both coordinates, normalizes the target density and
        /// derives start values and box bounds for the 5*m parameters from the seed components.
        /// </summary>
        public RefinementProblem(DosyMapResult map,double[] axis,DosyGaussianField seed,DosyFieldOptions options,CancellationToken ct)
        {
            this.map=map; this.ct=ct; seeds=seed.Components; nx=map.Ppm.Length; ny=axis.Length; m=seeds.Length;
            var nativeWidths=DosyGaussianField.LogWidths(axis);
            // Rows with a nonpositive or nonfinite axis value sort last, and ties keep their
            // native order; order[i] maps a sorted row back to its native row for the Weights
            // lookup below.
            var order=Enumerable.Range(0,ny).OrderBy(i=>double.IsFinite(axis[i])&&axis[i]>0?axis[i]:double.PositiveInfinity).ThenBy(i=>i).ToArray();
            this.axis=order.Select(i=>axis[i]).ToArray(); widths=order.Select(i=>nativeWidths[i]).ToArray();
            xmin=map.Ppm.Min(); ymin=this.axis.Where(v=>double.IsFinite(v)&&v>0).Min(Math.Log10);
            // Steps are medians: with nx=5 the width at sorted index 2 is taken, and ystep uses
            // only positive log widths.
            xstep=map.WidthPpm.Order().ElementAt(nx/2); ystep=widths.Where(v=>v>0).Order().ElementAt(widths.Count(v=>v>0)/2);
            // Rows with an invalid axis value get q=NaN and are kept out of every fit sum by their
            // zero width.
            x=map.Ppm.Select(v=>(v-xmin)/xstep).ToArray(); q=this.axis.Select(v=>v>0&&double.IsFinite(v)?(Math.Log10(v)-ymin)/ystep:double.NaN).ToArray();
            scale=seed.MaximumDensity; target=new double[nx*ny]; double query=0;
            // Target is the density divided by the parent maximum, and query accumulates its
            // squared norm weighted by cell area.
            for(int k=0;k<nx;k++)if(!DosyGaussianField.SkipFit(map,k))for(int i=0;i<ny;i++)if(widths[i]>0){double t=map.Weights[k*ny+order[i]]/widths[i]/scale;target[k*ny+i]=t;query+=t*t*map.WidthPpm[k]*widths[i];}
            root=Math.Sqrt(query); if(!(root>0))throw new InvalidDataException("No continuous field norm for refinement.");
            // After this division the target has unit weighted norm, so sse is a relative squared
            // error.
            for(int t=0;t<target.Length;t++)target[t]/=root;
            // Parameter layout: [0,m) amplitudes, [m,2m) x centres, [2m,3m) q centres, [3m,4m) log
            // x widths, [4m,5m) log y widths.
            lambda=options.RegularizationRelative; Initial=new double[5*m]; Lower=new double[5*m]; Upper=new double[5*m]; FloorX=new double[m]; FloorY=new double[m];
            for(int a=0;a<m;a++)
            {
                var c=seeds[a]; int col=Enumerable.Range(0,nx).Where(k=>!DosyGaussianField.SkipFit(map,k)).MinBy(k=>Math.Abs(map.Ppm[k]-c.Ppm));
                int row=Enumerable.Range(0,ny).Where(i=>widths[i]>0).MinBy(i=>Math.Abs(Math.Log10(this.axis[i])-c.Log10Q));
                // Width floors are 55% of the cell width nearest the seed centre, so an atom
                // cannot shrink below about one cell.
                FloorX[a]=.55*map.WidthPpm[col]; FloorY[a]=.55*widths[row]; Initial[a+m]=(c.Ppm-xmin)/xstep; Initial[a+2*m]=(c.Log10Q-ymin)/ystep;
                Initial[a+3*m]=Math.Log(c.SigmaPpm/xstep); Initial[a+4*m]=Math.Log(c.SigmaLog10Q/ystep);
                Lower[a]=0; Upper[a]=1; Lower[a+m]=(c.MinimumPpm-xmin)/xstep; Upper[a+m]=(c.MaximumPpm-xmin)/xstep; Lower[a+2*m]=0;
                Upper[a+2*m]=q.Where(double.IsFinite).Max(); Lower[a+3*m]=Math.Log(FloorX[a]/xstep); Upper[a+3*m]=Math.Log(Math.Max(FloorX[a],options.MaximumSigmaPpm)/xstep);
                Lower[a+4*m]=Math.Log(FloorY[a]/ystep); Upper[a+4*m]=Math.Log(Math.Max(FloorY[a],options.MaximumSigmaLog10)/ystep);
                // Atoms are unit-norm, so the seed amplitude is multiplied by the raw profile norm
                // and divided by scale and root; Components applies the inverse.
                double ratio=Factors(Initial,a).norm; Initial[a]=c.Amplitude/scale*ratio/root;
            }
            // Seeds may overshoot a bound by 1e-10 through rounding and are then clamped; anything
            // farther out is rejected.
            for(int i=0;i<Initial.Length;i++){if(Initial[i]<Lower[i]-1e-10||Initial[i]>Upper[i]+1e-10)throw new InvalidDataException("Seed outside unchanged refinement support/width bounds.");Initial[i]=Math.Clamp(Initial[i],Lower[i],Upper[i]);}
        }
        /// <summary>
        /// Builds the separable profiles of atom k, each scaled to unit weighted norm, and returns
        /// the product of the unscaled norms for amplitude conversion.
        /// </summary>
        private (double[] p,double[] q,double[] u,double[] v,double norm) Factors(double[] p,int k)
        {
            double a=Math.Exp(p[k+3*m]),b=Math.Exp(p[k+4*m]);var px=new double[nx];var qy=new double[ny];var u=new double[nx];var v=new double[ny];
            // The x profile is zero outside the seed's ppm support, on skipped columns and beyond
            // 8 widths; u is still filled everywhere for the gradient.
            double nx2=0,ny2=0;for(int i=0;i<nx;i++){u[i]=(x[i]-p[k+m])/a;if(!DosyGaussianField.SkipFit(map,i)&&!(map.Ppm[i]<seeds[k].MinimumPpm)&&!(map.Ppm[i]>seeds[k].MaximumPpm)&&!(Math.Abs(u[i])>8)){px[i]=Math.Exp(-0.5*u[i]*u[i]);nx2+=map.WidthPpm[i]*px[i]*px[i];}}
            for(int j=0;j<ny;j++)if(widths[j]>0){v[j]=(q[j]-p[k+2*m])/b;qy[j]=Math.Exp(-0.5*v[j]*v[j]);ny2+=widths[j]*qy[j]*qy[j];}
            double norm=Math.Sqrt(nx2),normY=Math.Sqrt(ny2);if(!(norm>0&&normY>0))throw new InvalidDataException("Zero norm bounded refinement atom.");
            for(int i=0;i<nx;i++)px[i]/=norm;for(int j=0;j<ny;j++)qy[j]/=normY;return(px,qy,u,v,norm*normY);
        }
        public GaussianFieldDictionary.Evaluation Evaluate(double[] p)
        {
            ct.ThrowIfCancellationRequested(); Evaluations++;
            // pred starts as a copy of the target and becomes the residual after every atom is
            // subtracted.
            var pred=target.ToArray(); var f=new (double[] a,double[] b,double[] u,double[] v,double c)[m];
            for(int k=0;k<m;k++){ct.ThrowIfCancellationRequested();f[k]=Factors(p,k);for(int i=0;i<nx;i++)if(f[k].a[i]!=0)for(int j=0;j<ny;j++)pred[i*ny+j]-=p[k]*f[k].a[i]*f[k].b[j];}
            // maxR starts at 0, so it tracks the largest positive (underfit) residual, rescaled by
            // root to the scale-relative density.
            double sse=0,maxR=0;for(int i=0;i<nx;i++)if(!DosyGaussianField.SkipFit(map,i))for(int j=0;j<ny;j++)if(widths[j]>0){double r=pred[i*ny+j];sse+=r*r*map.WidthPpm[i]*widths[j];maxR=Math.Max(maxR,r*root);}
            double[] grad=new double[5*m],diag=new double[5*m];
            for(int k=0;k<m;k++)
            {
                ct.ThrowIfCancellationRequested();var part=f[k];var uu=new double[nx];var vv=new double[ny];double cx=0;
                // uu and vv project the residual onto the y and x profiles; cx is then the
                // residual's correlation with the whole atom.
                for(int i=0;i<nx;i++)if(part.a[i]!=0)for(int j=0;j<ny;j++){uu[i]+=widths[j]*part.b[j]*pred[i*ny+j];vv[j]+=map.WidthPpm[i]*part.a[i]*pred[i*ny+j];}
                for(int i=0;i<nx;i++)cx+=map.WidthPpm[i]*part.a[i]*uu[i];
                double a=Math.Exp(p[k+3*m]),b=Math.Exp(p[k+4*m]);double da=0,db=0,wa=0,wb=0;double ca=0,cb=0,sa=0,sb=0,qa=0,qb=0;
                // The ca, sa and qa sums are profile moments whose subtraction accounts for
                // renormalization when the centre or width moves.
                for(int i=0;i<nx;i++){double h=map.WidthPpm[i]*part.a[i],u=part.u[i];da+=h*uu[i]*u/a;wa+=h*uu[i]*u*u;ca+=h*part.a[i]*u/a;sa+=h*part.a[i]*u*u;qa+=h*part.a[i]*u*u*u*u;}
                for(int j=0;j<ny;j++){double h=widths[j]*part.b[j],v=part.v[j];db+=h*vv[j]*v/b;wb+=h*vv[j]*v*v;cb+=h*part.b[j]*v/b;sb+=h*part.b[j]*v*v;qb+=h*part.b[j]*v*v*v*v;}
                // Chain rule on a normalized profile: its centre derivative is profile*(u/a-ca)
                // and its log-width derivative is profile*(u*u-sa); the amplitude gradient adds
                // the L1 penalty lambda.
                grad[k]=-cx+lambda;grad[k+m]=-p[k]*(da-cx*ca);grad[k+2*m]=-p[k]*(db-cx*cb);grad[k+3*m]=-p[k]*(wa-cx*sa);grad[k+4*m]=-p[k]*(wb-cx*sb);
                // Entries are reciprocals of Gauss-Newton curvature estimates floored at 1e-8, so
                // a vanishing amplitude gives large but finite values.
                double pa=p[k]*p[k];diag[k]=1;diag[k+m]=1/Math.Max(pa*(sa/(a*a)-ca*ca),1e-8);diag[k+2*m]=1/Math.Max(pa*(sb/(b*b)-cb*cb),1e-8);diag[k+3*m]=1/Math.Max(pa*(qa-sa*sa),1e-8);diag[k+4*m]=1/Math.Max(pa*(qb-sb*sb),1e-8);
            }
            double obj=.5*sse;for(int k=0;k<m;k++)obj+=lambda*p[k];
            if(!double.IsFinite(obj)||grad.Any(v=>!double.IsFinite(v)))throw new InvalidDataException("Nonfinite refinement objective/derivative.");
            return new(obj,sse,maxR,grad,diag);
        }
        /// <summary>
        /// Converts parameters to physical units, clamps centres into the seed support and the axis
        /// range, and marks atoms whose 3-sigma extent leaves the support or whose width sits
        /// within 1% of its floor.
        /// </summary>
        public DosyFieldComponent[] Components(double[] p)
        {
            return Enumerable.Range(0,m).Select(k=>{
                double a=Math.Exp(p[k+3*m])*xstep,b=Math.Exp(p[k+4*m])*ystep;
                double center=Math.Clamp(p[k+m]*xstep+xmin,seeds[k].MinimumPpm,seeds[k].MaximumPpm);
                double log=Math.Clamp(p[k+2*m]*ystep+ymin,ymin,axis.Where(v=>v>0&&double.IsFinite(v)).Max(Math.Log10));
                var part=seeds[k] with{Amplitude=p[k]*root*scale/Factors(p,k).norm,Ppm=center,Log10Q=log,SigmaPpm=a,SigmaLog10Q=b,
                    BoundaryLimited=center-3*a<seeds[k].MinimumPpm||center+3*a>seeds[k].MaximumPpm||log-3*b<ymin||log+3*b>ymin+q.Where(double.IsFinite).Max()*ystep||a<=FloorX[k]*1.01||b<=FloorY[k]*1.01};
                return part;
            }).ToArray();
        }
    }
    /// <summary>
    /// Fixed-shape amplitude fit over the parent components, in which the cost depends on the
    /// amplitudes only through Hessian and Correlation.
    /// </summary>
    private sealed class PeakProblem
    {
        private readonly DosyMapResult map;
        private readonly double[] axis;
        private readonly double[] widths;
        private readonly double[] raw;
        private readonly double[] weights;
        private readonly double[] target;
        private readonly double[] operatorValues;
        private readonly int cells;
        private readonly int n;
        private readonly CancellationToken ct;
        private readonly double maximum;
        private readonly double root;
        private readonly double area;
        private readonly double lambda;
        public double[] Initial{get;}
        public double[] AmplitudeScale{get;}
        public double[] Hessian{get;}
        public double[] Correlation{get;}
        public double PeakTarget{get;}
        public PeakProblem(DosyMapResult map,double[] axis,DosyGaussianField parent,DosyFieldOptions options,CancellationToken ct)
        {
            this.map=map;this.axis=axis;this.ct=ct;n=parent.Components.Length;cells=map.Ppm.Length*axis.Length;
            widths=DosyGaussianField.LogWidths(axis);raw=new double[cells];weights=new double[cells];target=new double[cells];
            operatorValues=new double[cells*n];maximum=parent.MaximumDensity;lambda=options.RegularizationRelative;
            // Peak tolerance is twice the minimum peak fraction or a fifth of the target error,
            // whichever is larger.
            PeakTarget=Math.Max(2*options.MinimumPeakFraction,.2*options.TargetRelativeError);
            double query=0,area=0,qmax=0;
            for(int r=0;r<map.Ppm.Length;r++)if(!DosyGaussianField.SkipFit(map,r))for(int c=0;c<axis.Length;c++)if(widths[c]>0)
            {
                int i=r*axis.Length+c;raw[i]=map.Weights[i]/widths[c];weights[i]=map.WidthPpm[r]*widths[c];query+=raw[i]*raw[i]*weights[i];area+=raw[i]*weights[i];qmax=Math.Max(qmax,raw[i]);
            }
            // Exact comparison: the parent maximum must come from these same eligible cells.
            if(qmax!=maximum)throw new InvalidDataException("Parent maximum density does not match the original eligible cells.");
            if(!(query>0&&maximum>0&&area>0))throw new InvalidDataException("No original continuous density for peak QP.");
            // root*maximum equals the weighted density norm, so the target again has unit weighted
            // norm.
            root=Math.Sqrt(query)/maximum;this.area=area;for(int i=0;i<cells;i++)target[i]=raw[i]/maximum/root;
            Initial=new double[n];AmplitudeScale=new double[n];
            for(int k=0;k<n;k++)
            {
                ct.ThrowIfCancellationRequested();var part=parent.Components[k];double qn=0;
                for(int r=0;r<map.Ppm.Length;r++)
                {
                    // Uses the same masking as Factors: skipped columns, outside the ppm support,
                    // or more than 8 widths away.
                    double u=(map.Ppm[r]-part.Ppm)/part.SigmaPpm;if(DosyGaussianField.SkipFit(map,r)||map.Ppm[r]<part.MinimumPpm||map.Ppm[r]>part.MaximumPpm||Math.Abs(u)>8)continue;
                    for(int c=0;c<axis.Length;c++)if(widths[c]>0)
                    {
                        int i=r*axis.Length+c;double v=Math.Exp(-.5*(u*u+Math.Pow((Math.Log10(axis[c])-part.Log10Q)/part.SigmaLog10Q,2)));operatorValues[i*n+k]=v;qn+=weights[i]*v*v;
                    }
                }
                if(!(qn>0))throw new InvalidDataException("Zero-norm fixed V4 atom in peak continuation.");
                // AmplitudeScale converts a normalized coefficient back to the parent's physical
                // amplitude, and Initial starts from the parent amplitudes.
                double ratio=Math.Sqrt(qn);AmplitudeScale[k]=maximum*root/ratio;Initial[k]=part.Amplitude/AmplitudeScale[k];
                for(int i=0;i<cells;i++)operatorValues[i*n+k]/=ratio;
            }
            Hessian=new double[n*n];Correlation=new double[n];
            for(int i=0;i<cells;i++)if(weights[i]>0)
            {
                ct.ThrowIfCancellationRequested();for(int k=0;k<n;k++)
                {
                    // Only the lower triangle (j<=k) is accumulated, and zero operator entries are
                    // skipped.
                    double a=operatorValues[i*n+k];Correlation[k]+=weights[i]*a*target[i];if(a!=0)for(int j=0;j<=k;j++)Hessian[k*n+j]+=weights[i]*a*operatorValues[i*n+j];
                }
            }
            // Mirrors the lower triangle so Hessian is the full symmetric weighted Gram matrix.
            for(int r=0;r<n;r++)for(int c=0;c<r;c++)Hessian[c*n+r]=Hessian[r*n+c];
        }
        private double Prediction(int cell,double[] u){double y=0;for(int j=0;j<n;j++)y+=operatorValues[cell*n+j]*u[j];return y;}
        public bool HasSupport(int cell)
        {
            for(int k=0;k<n;k++)if(operatorValues[cell*n+k]>0)return true;
            return false;
        }
        /// <summary>
        /// Peak height of one atom at the given coefficient, relative to the parent maximum.
        /// </summary>
        public double SlotPeak(int slot,double coefficient)
        {
            double y=0;
            for(int i=0;i<cells;i++)
            {
                // Cancellation is polled every 256 cells to keep the per-cell cost low.
                if((i&255)==0)ct.ThrowIfCancellationRequested();
                if(weights[i]>0)y=Math.Max(y,operatorValues[i*n+slot]*coefficient*root);
            }
            return y;
        }
        /// <summary>
        /// Returns the largest positive residual relative to the maximum, or index 0 with value 0
        /// when no cell is underfit.
        /// </summary>
        public (int Index,double Residual) WorstCell(double[] u)
        {
            int worst=0;double value=0;
            for(int i=0;i<cells;i++)
            {
                if((i&255)==0)ct.ThrowIfCancellationRequested();
                if(weights[i]<=0)continue;
                double e=(target[i]-Prediction(i,u))*root;if(e>value){value=e;worst=i;}
            }
            return (worst,value);
        }
        public DosyFieldPeakMetrics Metrics(double[] u)
        {
            double sse=0,worst=0,mass=0,neg=0,pos=0;
            for(int i=0;i<cells;i++)
            {
                if((i&255)==0)ct.ThrowIfCancellationRequested();
                if(weights[i]<=0)continue;
                double physical=Prediction(i,u)*root*maximum,r=raw[i]-physical;
                sse+=r*r*weights[i];worst=Math.Max(worst,r/maximum);mass+=physical*weights[i];neg+=Math.Max(0,-r)*weights[i];pos+=Math.Max(0,r)*weights[i];
            }
            // Dividing by root*maximum, the density norm, turns the residual norm into a relative
            // L2 error.
            double err=Math.Sqrt(sse)/root/maximum;
            // Mass and residual terms are fractions of the total density area, and the last value
            // is the same penalized objective as the QP.
            return new(err,worst,mass/area-1,neg/area,pos/area,.5*err*err+lambda*u.Sum());
        }
        /// <summary>
        /// Rows are read as A·u ≥ b: the first n give u ≥ 0, the next n give u ≤ 1, and each cut
        /// cell adds one row.
        /// </summary>
        public (double[] Rows,double[] Bounds) ConstraintRows(List<int> cuts,double margin)
        {
            var A=new double[(2*n+cuts.Count)*n];var b=new double[2*n+cuts.Count];
            for(int k=0;k<n;k++){A[k*n+k]=1;A[(n+k)*n+k]=-1;b[n+k]=-1;}
            for(int j=0;j<cuts.Count;j++)
            {
                int cell=cuts[j],row=2*n+j;double norm=0;for(int k=0;k<n;k++){double v=operatorValues[cell*n+k];norm+=v*v;}
                double d=Math.Sqrt(norm);if(!(d>0))throw new InvalidDataException("Peak cell has no fixed-shape operator support.");
                for(int k=0;k<n;k++)A[row*n+k]=operatorValues[cell*n+k]/d;
                // The cut row requires prediction ≥ target − (PeakTarget − margin)/root, so that
                // cell's relative residual stays below PeakTarget minus the margin; row and bound
                // share the scale 1/d.
                b[row]=(target[cell]-(PeakTarget-margin)/root)/d;
            }
            return(A,b);
        }
    }
    /// <summary>
    /// Primal and dual values with stationarity, complementarity and combined KKT measures, plus
    /// the constraint multipliers.
    /// </summary>
    private sealed record QpCertificate(double Primal,double Dual,double Stationarity,double Complementarity,double Kkt,double[] Multipliers);
    // QpSolution is declared once, in GaussianFieldDictionary.ObservedSupportProblem.cs.
}
