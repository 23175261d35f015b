namespace PelbeTor.Core;

/// <summary>
/// These are the levels a help item can carry.
/// </summary>
public enum HelpSeverity { Error, Warning, Observation, Guide }
/// <summary>
/// These are the support states a projection band can have.
/// </summary>
public enum ProjectionBandStatus { ObservedSupported, FitOnly, Censored, Sensitive, Discrete, Unverified }
public enum ReportScope { ResinTable, SingleRamp, Batch, SummaryTable }
