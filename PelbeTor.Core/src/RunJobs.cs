/*
 * Declares immutable records that bundle the inputs for each job kind, down to a generic job that
 * carries its input as raw JSON.
 */
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record KineticsJob(KineticPoint[] Points, bool QuantitativeProtocolReviewed);
public sealed record FamilyCalibrationJob(string Family, string Conditions, CalibrationSample[] Samples);
public sealed record FamilyCalibrationProfileJob(FamilyCalibrationRequest Request, FamilyCalibrationPartition Partition);
public sealed record ProcessingJob(RawFid Fid, ProcessingRecipe Recipe);
public sealed record AcquisitionJob(double SlowestD, double FastestD, int Points = 24, double TargetFinalFraction = .05,
    bool EvolvingSample = false, int Seed = 73019);
/// <summary>
/// Selection and Frozen default to null, so a benchmark job can be built from Stage and Plan alone.
/// </summary>
public sealed record ScientificBenchmarkJob(string Stage, BenchmarkPlan Plan, BenchmarkPhaseResult? Selection = null,
    BenchmarkFrozenProtocol? Frozen = null);
/// <summary>
/// Input is kept as a JsonElement, so this record fixes no shape for it.
/// </summary>
public sealed record ScientificJob(string Schema, string Operation, bool Synthetic, JsonElement Input);
