/*
 * Declares immutable records for benchmark scoring: a window over a D9 range, the amplitude result
 * per window, and counts from matching estimated modes to truth modes.
 */
using System.Formats.Tar;
using System.Buffers.Binary;
using System.IO.Compression;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>
/// Minor defaults to false when omitted.
/// </summary>
public sealed record BenchmarkScoringWindow(string Id, double MinimumD9, double MaximumD9, bool Minor = false);

/// <summary>
/// RelativeAmplitudeError is nullable, so a metric may carry no relative error.
/// </summary>
public sealed record BenchmarkWindowMetric(
    string Id,
    bool Minor,
    double TruthAmplitude,
    double EstimatedAmplitude,
    double AmplitudeError,
    double? RelativeAmplitudeError);

/// <summary>
/// Holds three counts: false modes, missed truth modes and matched modes.
/// </summary>
public sealed record BenchmarkModeMatch(int FalseModes, int MissedTruthModes, int Matched);
