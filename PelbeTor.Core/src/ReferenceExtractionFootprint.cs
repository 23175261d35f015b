/*
 * Groups an extraction spec with integer, floating-point and hash arrays and two string fields
 * into one record.
 */
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Record equality compares the array members by reference, so equal contents in separate arrays
/// are unequal.
/// </summary>
public sealed record ReferenceExtractionFootprint(
    ReferenceExtractionSpec Spec,
    int[] IndicesZeroBased,
    double[] Ppm,
    double[] Weights,
    int[] Experiments,
    double[] BSi,
    ReferenceInputHash[] InputHashes,
    string InputSetSha256,
    string FootprintSha256);
