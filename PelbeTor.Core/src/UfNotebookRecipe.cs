namespace PelbeTor.Core;

/// <summary>
/// Exact spatial encoding recipe used by the notebook when reconstructing UF profiles.
/// Gmax is the measured nominal/calibrated field gradient.
/// </summary>
public sealed record UfNotebookRecipe(double GmaxTeslaPerMeter,
    double ChirpSweepHz, bool RemoveDigitalFilter, bool LegacyEndpoints, int DiscardFirstEchoes,
    int CropEachEdge, bool ReverseEncoding, double SpatialCenterHz,
    bool ExploratoryAssumptionsAccepted);
