using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Result of one native DOSY solver: the non-negative weights (diffusion bins × frequencies), the
/// solver's status and its diagnostics object, written by DosyNativeRunner as JSON. SignedV22 is
/// set only by the TRAIn-MF signed-v2.2 path.
/// </summary>
public sealed record DosyNativeFit(Matrix<double> Weights, string Status, object Diagnostics)
{
    public DosySignedV22Fit? SignedV22 { get; init; }
}
