/*
 * Models one peak of a DOSY field as a separable Gaussian in ppm and log10 Q, clipped to a ppm
 * window, and gives its ppm-integrated profile along log Q. When ObservedBoundarySupport is set,
 * both methods return zero at log Q values it does not contain.
 */
using MathNet.Numerics;
using System;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record DosyFieldComponent(
    double Amplitude,
    double Ppm,
    double Log10Q,
    double SigmaPpm,
    double SigmaLog10Q,
    double MinimumPpm,
    double MaximumPpm,
    bool BoundaryLimited)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public DosyFieldObservedBoundarySupport? ObservedBoundarySupport{get;init;}

    public double Value(double ppm,double logQ)
    {
        var support=ObservedBoundarySupport;
        if(support is not null)
        {
            if(!support.Contains(logQ)||ppm<MinimumPpm||ppm>MaximumPpm)return 0;
            var ppmZ=(ppm-Ppm)/SigmaPpm;
            // With support set, only ppm is cut at 8 sigma; log Q is not.
            if(Math.Abs(ppmZ)>8)return 0;
            return Amplitude*Math.Exp(-0.5*ppmZ*ppmZ)*Math.Exp(-0.5*Math.Pow((logQ-Log10Q)/SigmaLog10Q,2));
        }
        if(ppm<MinimumPpm||ppm>MaximumPpm||!double.IsFinite(logQ))return 0;
        var z1=(ppm-Ppm)/SigmaPpm;
        var z2=(logQ-Log10Q)/SigmaLog10Q;
        // A joint 8-sigma radius: for example, z1=6 and z2=6 give 72, which is over 64, so the
        // result is 0.
        return z1*z1+z2*z2<=64?Amplitude*Math.Exp(-0.5*(z1*z1+z2*z2)):0;
    }

    public double Projection(double logQ)
    {
        var support=ObservedBoundarySupport;
        if(support is not null&&!support.Contains(logQ))return 0;
        // Integrating the ppm Gaussian over [MinimumPpm, MaximumPpm] gives
        // SigmaPpm·sqrt(pi/2)·(erf(upper) − erf(lower)), with no 8-sigma cutoff.
        return Amplitude*SigmaPpm*Math.Sqrt(Math.PI/2)*(
            SpecialFunctions.Erf((MaximumPpm-Ppm)/(Math.Sqrt(2)*SigmaPpm))
            -SpecialFunctions.Erf((MinimumPpm-Ppm)/(Math.Sqrt(2)*SigmaPpm)))*Math.Exp(-0.5*Math.Pow((logQ-Log10Q)/SigmaLog10Q,2));
    }
}
