/*
 * Holds the projection-decomposition settings and checks that the protocol, the component limits,
 * the thresholds and the recipe objects fit together. The setters record whether JSON supplied the
 * protocol and the maximum component count. A deserialized document that omits them therefore gets
 * a null protocol and a limit of 6, while an object built in code keeps the audited protocol and
 * 10. Validate is separate from deserialization and must be called to enforce these rules.
 */
using System.Text.Json.Serialization;
using static PelbeTor.Core.GaussianComponentPolicy;

namespace PelbeTor.Core;

/// <summary>Explicit supplementary-review projection policy.</summary>
public sealed class DosyProjectionOptions : IJsonOnDeserialized
{
  public const string LateralModesProtocol = "lateral-modes-v1";
  public const string AuditedLateralModesProtocol = "lateral-modes-v2-audited";
  public const string MixtureLobesProtocol = "gaussian-mixture-lobes-v1";
  public const string ObservedSupportProtocol = "gaussian-mixture-lobes-observed-support-v2";
  public const string DictionaryMarginalProtocol = "dictionary-marginal-v1";
  public const string FreeGaussianOrderProtocol = "ppm-block-gaussian-1se-v1";
  /// <summary>
  /// A null protocol is left out when writing. On reading it back the flag stays unset, and
  /// OnDeserialized restores null, so null survives a round trip.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? DecompositionProtocol
  {
    get => _decompositionProtocol;
    // The flag is set even when null is assigned explicitly, which keeps that null instead of
    // applying a default.
    set { _decompositionProtocol = value; _decompositionProtocolSupplied = true; }
  }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? PreserveMolecularProtocol { get; set; }
  public int MaximumComponents
  {
    get => _maximumComponents;
    set { _maximumComponents = value; _maximumComponentsSupplied = true; }
  }
  public int Components { get; set; }
  public double TargetError { get; set; } = 0.03;
  public double MinimumProminenceFraction { get; set; } = 0.005;
  public double MinimumRelativeProminence { get; set; } = 0.10;
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public DosyProjectionMixtureOptions? MixtureOptions { get; set; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public DosyProjectionObservedSupportOptions? ObservedSupportOptions { get; set; }
  private string? _decompositionProtocol = AuditedLateralModesProtocol;
  private int _maximumComponents = 10;
  private bool _decompositionProtocolSupplied;
  private bool _maximumComponentsSupplied;
  /// <summary>Existing documents may explicitly set the null protocol; supplied limits must
  /// satisfy validation rather than silently becoming the general policy cap.</summary>
  void IJsonOnDeserialized.OnDeserialized()
  {
    // MaximumComponents is always written, so only documents that lack it fall back to 6.
    if (!_maximumComponentsSupplied) _maximumComponents = 6;
    if (!_decompositionProtocolSupplied) _decompositionProtocol = null;
  }
  public void Validate()
  {
    GaussianComponentPolicy.Validate(MaximumComponents);
    // A Components value of 0 means automatic selection. TargetError must lie strictly between 0
    // and 0.5, and both prominence values strictly between 0 and 1; NaN and infinity fail.
    if (DecompositionProtocol is not (null or LateralModesProtocol
      or AuditedLateralModesProtocol or DictionaryMarginalProtocol
      or MixtureLobesProtocol or ObservedSupportProtocol
      or FreeGaussianOrderProtocol) ||
      Components < 0 ||
      Components > MaximumComponents ||
      !double.IsFinite(TargetError) || TargetError <= 0 || TargetError >= .5 ||
      !double.IsFinite(MinimumProminenceFraction) || MinimumProminenceFraction <= 0 ||
      MinimumProminenceFraction >= 1 || !double.IsFinite(MinimumRelativeProminence) ||
      MinimumRelativeProminence <= 0 || MinimumRelativeProminence >= 1)
      throw new ArgumentException(
        "Review projection protocol, component count (auto=0, max 64), target error and mode prominence (0–100%)."
      );
    if (DecompositionProtocol == FreeGaussianOrderProtocol && Components != 0)
      throw new ArgumentException(
        "Ppm-block order selection requires an automatic component count."
      );
    // Mixture options are required by both mixture protocols and refused by every other protocol,
    // including null.
    if (DecompositionProtocol is MixtureLobesProtocol or ObservedSupportProtocol)
    {
      if (Components != 0 || MixtureOptions is null)
        throw new ArgumentException(
          "Mixture lobes require their explicit automatic bounded-basis recipe."
        );
      MixtureOptions!.Validate();
    }
    else if (MixtureOptions is not null)
      throw new ArgumentException(
        "A mixture recipe cannot silently reinterpret a historical projection protocol."
      );
    // Observed-support options are required by exactly one protocol and rejected everywhere else.
    if (DecompositionProtocol == ObservedSupportProtocol)
    {
      if (ObservedSupportOptions is null)
        throw new ArgumentException("Observed support requires its explicit policy.");
      ObservedSupportOptions.Validate();
    }
    else if (ObservedSupportOptions is not null)
      throw new ArgumentException(
        "Observed support cannot reinterpret a historical recipe."
      );
  }
}
