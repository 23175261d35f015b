namespace PelbeTor.Core;

/// <summary>Current sample plus selected controls.</summary>
public sealed record LotJob(SampleFingerprint Current, SampleFingerprint[] Controls, double ZLimit = 3);
