namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Peak-QP objective in normalised units: the target has unit weighted norm, so
    /// ½‖t − Pu‖² = ½(1 − 2cᵀu + uᵀHu), plus the L1 penalty λΣu; the same value PeakProblem.Metrics
    /// reports as Objective.
    /// </summary>
    private static double Objective(double[] u, double[] hessian, double[] correlation, double lambda)
    {
        int n = u.Length; double quadratic = 0, linear = 0;
        for (int i = 0; i < n; i++)
        {
            linear += correlation[i] * u[i];
            for (int j = 0; j < n; j++) quadratic += u[i] * hessian[i * n + j] * u[j];
        }
        return .5 * (1 - 2 * linear + quadratic) + lambda * u.Sum();
    }
}
