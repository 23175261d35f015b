/*
 * Declares immutable records for compound spectrum data: peak points with a ppm window, traces as
 * two arrays, diffusion reference rows with solvent and temperature, and links to outside spectrum
 * sources.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Ppm, Amplitude and Integral are nullable, so a point can carry only its PpmMin to PpmMax range.
/// </summary>
public sealed record CompoundSpectrumPoint(
    double? Ppm,
    double PpmMin,
    double PpmMax,
    double? Amplitude,
    string Atom,
    string Multiplicity,
    double? Integral);

public sealed record CompoundSpectrumTrace(double[] Ppm, double[] Intensity);

public sealed record CompoundDiffusionReference(
    string Table,
    int Row,
    string Doi,
    string Solvent,
    double TemperatureK,
    string ReferenceKind,
    double ReferenceM2S,
    double PrintedTheoryM2S,
    string Variant);

public sealed record SpectrumSourceLink(
    string Source,
    string Identifier,
    string Url,
    string License);
