namespace PelbeTor.Core.Analysis;

/// <summary>
/// Comparación explícita de dos bloques de condiciones experimentales.
/// </summary>
public sealed record ContextComparison(
    bool Compatible,
    IReadOnlyList<string> Differences,
    IReadOnlyList<string> Unknowns)
{
    /// <summary>
    /// Fixed text: Compatible only reports that the declared conditions coincide, never that the
    /// species or experiments match.
    /// </summary>
    public string Meaning =>
        "Coincidencia de condiciones declaradas; no demuestra misma especie ni equivalencia experimental.";
}
