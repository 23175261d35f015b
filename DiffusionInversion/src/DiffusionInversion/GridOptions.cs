namespace DiffusionInversion;


/// <summary>
/// Options for the grid diffusion recovery: the method, regularisation weight,
/// order of the regularising operator, optional L^1 term, noise radius and
/// iteration limits.
/// </summary>
/// <param name="Method">one of "tikhonov" (default), "entropy" or "lowrank"</param>
/// <param name="Regularization">regularisation weight</param>
/// <param name="Order">order of the tikhonov regulariser (2 by default)</param>
/// <param name="L1">weight of the L^1 regulariser (0 for none)</param>
/// <param name="MaxIterations">cap on the iterations of the inner optimiser</param>
/// <param name="Tolerance">stopping tolerance</param>
/// <param name="NoiseRadius">optional noise radius</param>
/// <param name="EntropyWeight">initial entropy weight for "entropy"</param>
/// <param name="OuterIterations">number of outer iterations</param>
/// <param name="LowRank">strength for "lowrank"</param>
/// <param name="EntropyReference">optional entropy reference probabilities</param>
/// <param name="EntropyScale">optional scale of the entropy term</param>
public sealed record GridOptions(
    string Method = "tikhonov",
    double Regularization = 0.001,
    int Order = 2,
    double L1 = 0.0,
    int MaxIterations = 5000,
    double Tolerance = 1e-8,
    double? NoiseRadius = null,
    double EntropyWeight = 0.1,
    int OuterIterations = 10,
    double LowRank = 0.1,
    double[]? EntropyReference = null,
    double? EntropyScale = null);
