/*
 * Immutable records carrying spectrum metadata, peak entries, sampled ppm/intensity traces and
 * diffusion reference values, with no behaviour beyond record defaults.
 */
namespace PelbeTor.Desktop.SmallMolecules;

internal sealed record CompoundSpectrumRecord(
    long Id,
    string Kind,
    string NuclearSpecies,
    string Solvent,
    double? TemperatureK,
    double? FrequencyMHz,
    string Reference,
    string Experiment,
    string Source,
    string SourceId,
    string SourceUrl,
    string License,
    string SourceHash,
    int PointCount,
    string MetadataJson);

/// <summary>
/// Ppm may be null while PpmMin and PpmMax are required, so a point can carry only a range.
/// </summary>
internal sealed record CompoundSpectrumPoint(
    double? Ppm,
    double PpmMin,
    double PpmMax,
    double? Amplitude,
    string Atom,
    string Multiplicity,
    double? Integral);

/// <summary>
/// Record equality compares these arrays by reference, not by content.
/// </summary>
internal sealed record CompoundSpectrumTrace(
    double[] Ppm,
    double[] Intensity);

internal sealed record CompoundDiffusionReference(
    string Table,
    int Row,
    string Doi,
    string Solvent,
    double TemperatureK,
    string Kind,
    double Reference,
    double PrintedTheory,
    string ModelVariant);
