namespace PelbeTor.Core;

/// <summary>
/// These are the levels a help item can carry.
/// </summary>
public enum HelpSeverity { Error, Warning, Observation, Guide }
/// <summary>
/// These are the support states a projection band can have.
/// </summary>
public enum ProjectionBandStatus { ObservedSupported, FitOnly, Censored, Sensitive, Discrete, Unverified, Boundary,
    // Names that callers of another version use for the same values.
    Matched = ObservedSupported, NoOriginalMaximum = FitOnly, AxisTruncated = Censored,
    RepresentationSensitive = Sensitive, DiscreteSupport = Discrete, RegistryConflict = Unverified }
public enum ReportScope { ResinTable, SingleRamp, Batch, SummaryTable }
