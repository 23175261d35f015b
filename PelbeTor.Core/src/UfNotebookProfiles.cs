namespace PelbeTor.Core;

/// <summary>
/// Raw-unit profile matrix that exactly follows the notebook's processing chain.
/// Shape: magnitude[spatial_index][echo_index].
/// </summary>
public sealed record UfNotebookProfiles(
    string InputHash,
    string SourceHash,
    UfNotebookRecipe Recipe,
    int RawComplexPoints,
    int ProcessedComplexPoints,
    int[] SpatialIndices,
    int[] EchoIndices,
    double[] FrequencyHz,
    double[] BSi,
    double[] EchoTimesSeconds,
    double[][] MagnitudeByPosition,
    string Notice);
