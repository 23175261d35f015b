/*
 * Static helpers for fitting Gaussian atoms to a sampled residual: candidate width scales, a
 * coarse-to-fine index order, peak width and prominence estimates, and inner products weighted by
 * a per-sample measure. No state is shared between them.
 */
namespace PelbeTor.Core;
public static partial class GaussianFieldDictionary
{
    static double[] ScalesV2(double floor,double observed,double upper)
    {
        var values=new List<double>{floor,observed,upper,Math.Clamp(observed*0.7,floor,upper),Math.Clamp(observed*1.4,floor,upper)};
        // Doublings start at floor and stop after the first value past upper/2. With floor 1,
        // observed 3 and upper 10, this adds 1, 2, 4 and 8, so the result is 1, 2, 2.1, 3, 4, 4.2,
        // 8, 10.
        for(double z=floor;z<upper;z*=2)
        {
            values.Add(z);
            if(z>upper/2)
                break;
        }
        return values.Order().Aggregate(
            new List<double>(),
            (current,scale)=>
            {
                // After sorting, a value is dropped when it lies within a relative 1e-9 of the
                // last value kept.
                if(current.Count==0||scale>current[^1]*(1+1e-9))
                    current.Add(scale);
                return current;
            }).ToArray();
    }
    static int[] SpaceOrderV2(int count)
    {
        var result=new List<int>();
        var todo=new Queue<(int Lo,int Hi)>();
        if(count>0)
            todo.Enqueue((0,count-1));
        // Midpoints are taken breadth-first, so early indices spread across the range. For count 7
        // the order is 3, 1, 5, 0, 2, 4, 6. Count zero or less gives an empty array.
        while(todo.Count>0)
        {
            var (lo,hi)=todo.Dequeue();
            var middle=(lo+hi)/2;
            result.Add(middle);
            if(lo<middle)
                todo.Enqueue((lo,middle-1));
            if(middle<hi)
                todo.Enqueue((middle+1,hi));
        }
        return result.ToArray();
    }
    // A discrete residual can peak between grid samples. Estimate its
    // width at half prominence rather than trusting the sample spacing.
    static (double Sigma,double Amplitude) ShapeV2(
        double[] y,double[] x,int peak,double width)
    {
        double lower=y[peak],upper=y[peak];
        // Each side is scanned outward, keeping its lowest sample, until a sample rises above the
        // peak. Prominence is measured from the higher of the two minima.
        for(int i=peak-1;i>=0;i--)
        {
            lower=Math.Min(lower,y[i]);
            if(y[i]>y[peak])
                break;
        }
        for(int i=peak+1;i<y.Length;i++)
        {
            upper=Math.Min(upper,y[i]);
            if(y[i]>y[peak])
                break;
        }
        var prominence=y[peak]-Math.Max(lower,upper);
        var half=y[peak]-prominence/2;
        double Crossing(int sign)
        {
            int inner=peak,outer=peak+sign;
            // A peak on the array edge has no sample on that side, so half the given width is used
            // there.
            if(outer<0||outer>=y.Length)
                return x[peak]+sign*width/2;
            while(outer>0&&outer<y.Length-1&&y[outer]>half)
            {
                inner=outer;
                outer+=sign;
            }
            // Walks outward until a sample drops to half height or the array ends, then
            // interpolates linearly between the last two samples.
            return y[outer]==y[inner]
                ? x[outer]
                : x[inner]+Math.Clamp((half-y[inner])/(y[outer]-y[inner]),0,1)
                  *(x[outer]-x[inner]);
        }
        // A tenth of width is added, and the sum is divided by 2√(2 ln 2) to turn full width at
        // half maximum into a Gaussian sigma.
        return ((Math.Abs(Crossing(1)-Crossing(-1))+width*0.1)/2.354820045,
            prominence);
    }
    static double Correlation(
        Atom atom,double[] residual,double[] measure)
    {
        var sum=0.0;
        // Sums over the atom's sparse rows only, weighting each product by measure.
        for(int i=0;i<atom.Indices.Length;i++)
        {
            int row=atom.Indices[i];
            sum+=atom.Values[i]*residual[row]*measure[row];
        }
        return sum;
    }
    static double Dot(double[] a,double[] b,double[] measure)
    {
        var sum=0.0;
        // Runs over a's length, so b and measure must be at least that long.
        for(int i=0;i<a.Length;i++)
            sum+=a[i]*b[i]*measure[i];
        return sum;
    }
    static (double Width,double Peak) Shape(
        double[] y,double[] x,int peak,double width)
    {
        double lower=y[peak],upper=y[peak];
        for(int i=peak-1;i>=0;i--)
        {
            lower=Math.Min(lower,y[i]);
            if(y[i]>y[peak])
                break;
        }
        for(int i=peak+1;i<y.Length;i++)
        {
            upper=Math.Min(upper,y[i]);
            if(y[i]>y[peak])
                break;
        }
        var prominence=y[peak]-Math.Max(lower,upper);
        var half=y[peak]-prominence/2;
        double Crossing(int sign)
        {
            int inner=peak,outer=peak+sign;
            if(outer<0||outer>=y.Length)
                return x[peak]+sign*width/2;
            while(outer>0&&outer<y.Length-1&&y[outer]>half)
            {
                inner=outer;
                outer+=sign;
            }
            return y[outer]==y[inner]
                ? x[outer]
                : x[inner]+Math.Clamp((half-y[inner])/(y[outer]-y[inner]),0,1)
                  *(x[outer]-x[inner]);
        }
        // The tuple fields named Width and Peak hold the sigma and the prominence.
        return ((Math.Abs(Crossing(1)-Crossing(-1))+width*0.1)/2.354820045,
            prominence);
    }
}
