/*
 * One fit point, its log value, inclusion flag and optional reason.
 */
namespace PelbeTor.Core;

public sealed record LogFitPoint(int Index, int Experiment, double BSi, double Intensity, double? X, double? LogRatio, bool Included, string? Reason);
