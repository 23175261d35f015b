namespace PelbeTor.Core;

/// <summary>Names of the bases a stored distribution contract can rest on.</summary>
public static class DistributionContractEntry
{
    /// <summary>The contract was computed from the run's own embedded resin distribution.</summary>
    public const string EmbeddedResinBasis = "embedded-resin-run";
}
