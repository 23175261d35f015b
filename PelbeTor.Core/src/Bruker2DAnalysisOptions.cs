/*
 * Defines the settings for a native Bruker 2-D series analysis: a ppm window, the spectral bin
 * size and the inversion settings. Two optional annotations are included only when they are set.
 */
namespace PelbeTor.Core;
/// <summary>Options for native Bruker 2-D series analysis.</summary>
public sealed record Bruker2DAnalysisOptions
{
    /// <summary>
    /// When this value is null, System.Text.Json leaves it out of the serialized output. The same
    /// applies to ProcessingReview below.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NumericalBackend{get;init;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Bruker2DProcessingDeclaration? ProcessingReview{get;init;}
    public required double MinimumPpm{get;init;}
    public required double MaximumPpm{get;init;}
    public int SpectralBinPoints{get;init;}=64;
    /// <summary>
    /// The defaults ask for native "train" inversion on a 256-point log-spaced diffusion grid from
    /// 0.01 to 10, with at most 1000 iterations.
    /// </summary>
    public required AnalysisSettings Inversion{get;init;}=new()
    {InversionEngine="native",InversionMethod="train",InversionAxisMode="diffusion",GridSpacing="log",GridSize=256,MinimumDiffusion=.01,MaximumDiffusion=10,MaxIterations=1000,TrainTerminationFactor=1.05};
}
