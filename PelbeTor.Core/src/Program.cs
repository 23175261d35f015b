/*
 * Declares an immutable positional record holding one audited acquisition row: numeric
 * identifiers, a measured value, text fields, and nullable doubles for parameters that may be
 * missing.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Record equality compares Warnings by array reference, so rows whose separate arrays hold
/// identical texts are unequal.
/// </summary>
public sealed record DiffusionAcquisitionRowAudit(
    int Row,
    int Experiment,
    double MeasuredBSi,
    string Sequence,
    string Nucleus,
    string Solvent,
    string ProbeHeader,
    string GradientShape,
    double? GradientPercent,
    double? CalibratedGradientTeslaPerMeter,
    string GradientSource,
    double? BigDeltaSeconds,
    double? Pulse30Microseconds,
    double? RecoverySeconds,
    double? TemperatureK,
    double? ReceiverGain,
    double? ScanCount,
    double? RelaxationDelaySeconds,
    double? DateUnixSeconds,
    double? DateStartUnixSeconds,
    double? FidDurationSeconds,
    string FidDurationSource,
    string AcqusPath,
    string AcqusSha256,
    string MetadataStatus,
    string[] Warnings);
