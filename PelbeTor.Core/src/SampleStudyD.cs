namespace PelbeTor.Core;

/// <summary>
/// Corrected sample result from the measurement and override estimates.
/// </summary>
/// <param name="EntryId">Study entry identifier.</param>
/// <param name="PreparationId">Preparation grouping identifier.</param>
/// <param name="State">Closed preparation state.</param>
/// <param name="MeasuredDSi">Measured D mean in SI units.</param>
/// <param name="ReferenceFactor">Reference-value factor.</param>
/// <param name="TemperatureFactor">Temperature factor when present.</param>
/// <param name="TotalFactor">Combined correction factor.</param>
/// <param name="CorrectedDSi">Corrected D value in SI units.</param>
/// <param name="MeasuredStandardUncertaintySi">Measured uncertainty when present.</param>
/// <param name="CorrectedStandardUncertaintySi">Corrected uncertainty when present.</param>
/// <param name="FailedControls">Failed control labels.</param>
public sealed record SampleStudyDResult(
  string EntryId,
  string PreparationId,
  string State,
  double MeasuredDSi,
  double ReferenceFactor,
  double TemperatureFactor,
  double TotalFactor,
  double CorrectedDSi,
  double? MeasuredStandardUncertaintySi,
  double? CorrectedStandardUncertaintySi,
  string[] FailedControls);

/// <summary>
/// Consensus control contrast for one sample result.
/// </summary>
/// <param name="CurrentEntryId">Sample entry identifier.</param>
/// <param name="ControlEntryIds">Control entries contributing to the consensus.</param>
/// <param name="IndependentControlPreparations">Independent control preparation count.</param>
/// <param name="ControlMeanDSi">Consensus control mean.</param>
/// <param name="BetweenPreparationSdSi">Between-preparation standard deviation when present.</param>
/// <param name="DifferenceDSi">Sample minus control consensus.</param>
/// <param name="Ratio">Sample corrected value divided by control consensus.</param>
/// <param name="DifferenceStandardUncertaintySi">Difference uncertainty when present.</param>
/// <param name="RatioStandardUncertainty">Ratio uncertainty when present.</param>
/// <param name="DescriptiveZ">Descriptive randomness z score when present.</param>
/// <param name="DepartureFlag">Descriptive departure flag.</param>
/// <param name="Notice">Diagnostic or blocked reason.</param>
public sealed record SampleStudyContrast(
  string CurrentEntryId,
  string[] ControlEntryIds,
  int IndependentControlPreparations,
  double ControlMeanDSi,
  double? BetweenPreparationSdSi,
  double DifferenceDSi,
  double Ratio,
  double? DifferenceStandardUncertaintySi,
  double? RatioStandardUncertainty,
  double? DescriptiveZ,
  bool DepartureFlag,
  string Notice);

/// <summary>
/// Selected residual coefficient from a study report.
/// </summary>
/// <param name="Name">Coefficient name.</param>
/// <param name="Unit">Coefficient unit.</param>
/// <param name="Center">Coefficient center.</param>
/// <param name="Value">Effective coefficient value.</param>
/// <param name="StandardUncertainty">Coefficient uncertainty when present.</param>
public sealed record SampleResidualCoefficient(
  string Name,
  string Unit,
  double Center,
  double Value,
  double? StandardUncertainty);
