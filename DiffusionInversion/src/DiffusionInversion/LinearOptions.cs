namespace DiffusionInversion;


/// <summary>
/// Options for the dense linear engines of <see cref="LinearEngines"/>: the method,
/// regularisation weight, iteration limits, Kaczmarz blocks and row seed, OMP support
/// and positivity, and the IRLS exponent.
/// </summary>
/// <param name="Method">one of "kaczmarz" (default), "l1_ls_nonnegative", "l1_ls", "flint_fista", "plss_r", "omp" or "irls"</param>
/// <param name="Regularization">regularisation weight</param>
/// <param name="MaxIterations">cap on the outer iterations</param>
/// <param name="Tolerance">stopping tolerance</param>
/// <param name="InnerIterations">Newton steps per Kaczmarz block</param>
/// <param name="BlockSize">rows per Kaczmarz block</param>
/// <param name="Seed">xorshift32 seed of the Kaczmarz row orders (0 is replaced by a fixed constant)</param>
/// <param name="NoiseRadius">residual norm at which OMP stops</param>
/// <param name="Sparsity">largest OMP support; min(rows, columns) when null</param>
/// <param name="Positive">nonnegative OMP refits</param>
/// <param name="P">IRLS exponent, in [0,2]</param>
/// <param name="Epsilon">IRLS weight floor, positive</param>
public sealed record LinearOptions(
    string Method = "kaczmarz",
    double Regularization = 0.001,
    int MaxIterations = 5000,
    double Tolerance = 1e-8,
    int InnerIterations = 1,
    int BlockSize = 8,
    uint Seed = 15,
    double NoiseRadius = 0.0,
    int? Sparsity = null,
    bool Positive = true,
    double P = 1.0,
    double Epsilon = 1e-5);
