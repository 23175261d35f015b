using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Linq;
namespace DiffusionInversion;

/// <summary>The exponential-decay kernel and measured data.</summary>
/// <param name="B">Nonnegative acquisition weightings with at least two distinct values.</param>
/// <param name="Y">Y[a,m] value measured at acquisition a of window m.</param>
/// <param name="Sigma">Scalar noise standard deviation of the diffusion dataset.</param>
/// <param name="SigmaByAcquisition">Acquisition-specific standard deviations used when no covariance is supplied.</param>
/// <param name="Covariance">Shared positive definite acquisition covariance matrix W. If supplied it is symmetric.</param>
public sealed class DiffusionProblem {
  /// <summary>Acquisition weightings.</summary>
  public double[] B{get;}
  /// <summary>Measured trace windows.</summary>
  public Matrix<double> Y{get;}
  /// <summary>Per-acquisition standard deviations when no covariance is supplied.</summary>
  public double[] Sigma{get;}
  /// <summary>Symmetric positive definite acquisition noise covariance.</summary>
  public Matrix<double>? Covariance{get;}
  /// <summary>True when B only labels the rows and the kernel comes as an explicit measured operator.</summary>
  public bool BDisplayOnly{get;private init;}
  /// <summary>A problem whose b values are display labels; fit it with an explicit operator (Solvers.FitOperator).</summary>
  public static DiffusionProblem FromOperator(double[] b,double[,] y,double sigma=1,double[]? sigmaByAcquisition=null,double[,]? covariance=null)=>new(b,y,sigma,sigmaByAcquisition,covariance){BDisplayOnly=true};
  /// <summary>Constructs and validates a problem.</summary>
  public DiffusionProblem(double[] b,double[,] y,double sigma=1,double[]? sigmaByAcquisition=null,double[,]? covariance=null){B=(double[])b.Clone();Y=Matrix<double>.Build.DenseOfArray(y);Sigma=sigmaByAcquisition==null?Enumerable.Repeat(sigma,b.Length).ToArray():(double[])sigmaByAcquisition.Clone();
    // At least two distinct weightings are required, e.g. {0,0} is rejected but {0,1000} is
    // accepted.
    if(b.Length<2||Y.RowCount!=b.Length||Y.ColumnCount<1||b.Any(x=>!double.IsFinite(x)||x<0)||b.Distinct().Count()<2||Y.Enumerate().Any(x=>!double.IsFinite(x)))throw new ArgumentException("Expected finite b[n] >=0 and signed y[n,windows]");
    // The Cholesky call is made only to validate the covariance: a matrix that is not positive
    // definite throws here, not later during whitening. Symmetry is checked relative to the
    // Frobenius norm.
    if(covariance!=null){Covariance=Matrix<double>.Build.DenseOfArray(covariance);if(Covariance.Enumerate().Any(v=>!double.IsFinite(v))||Covariance.RowCount!=b.Length||Covariance.ColumnCount!=b.Length||(Covariance-Covariance.Transpose()).FrobeniusNorm()>1e-10*Math.Max(1,Covariance.FrobeniusNorm()))throw new ArgumentException("Shared acquisition covariance must be finite symmetric n by n");Covariance.Cholesky();}
    else if(Sigma.Length!=b.Length||Sigma.Any(x=>!double.IsFinite(x)||x<=0))throw new ArgumentException("Positive scalar or acquisition sigma required");}
  /// <summary>Whitens the kernel and observations with the covariance's Cholesky factor or the per-acquisition sigma.</summary>
  internal (Matrix<double>,Matrix<double>) Whiten(Matrix<double> k){Matrix<double> ka,ya;if(Covariance!=null){var factor=Covariance.Cholesky().Factor;ka=factor.Solve(k);ya=factor.Solve(Y);}else{ka=Matrix<double>.Build.Dense(k.RowCount,k.ColumnCount,(i,j)=>k[i,j]/Sigma[i]);ya=Matrix<double>.Build.Dense(Y.RowCount,Y.ColumnCount,(i,j)=>Y[i,j]/Sigma[i]);}if(ka.Enumerate().Any(v=>!double.IsFinite(v))||ya.Enumerate().Any(v=>!double.IsFinite(v)))throw new ArgumentException("Whitened kernel and observations must be finite; check noise scaling");return (ka,ya);}}
