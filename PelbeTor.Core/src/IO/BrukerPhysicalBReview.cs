/*
 * Mutable review record holding confirmation flags, hash and fingerprint strings, row identities,
 * SI b-values, resolved issue codes and a timestamp, all starting from non-null defaults.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core.IO;

public sealed class BrukerPhysicalBReview {
  public int SchemaVersion { get; set; } = 1;
  public string Mode { get; set; } = "explicit-b-si";
  public string Units { get; set; } = "s/m2";
  public string Model { get; set; } = "";
  public string Reviewer { get; set; } = "";
  public string Evidence { get; set; } = "";
  public bool ConfirmedPhysicalEncoding { get; set; }
  public bool ConfirmedRows { get; set; }
  public string SourceReviewSha256 { get; set; } = "";
  public string SourceFingerprint { get; set; } = "";
  /// <summary>
  /// Arrays start empty rather than null, so callers can iterate them unchecked unless someone
  /// assigns null.
  /// </summary>
  public string[] RowIdentities { get; set; } = Array.Empty<string>();
  public double[] BValuesSi { get; set; } = Array.Empty<double>();
  public string[] ResolvedIssueCodes { get; set; } = Array.Empty<string>();
  /// <summary>
  /// Defaults to the moment of construction, with a zero UTC offset, when never set.
  /// </summary>
  public DateTimeOffset ReviewedAtUtc { get; set; } = DateTimeOffset.UtcNow;
  public string Fingerprint { get; set; } = "";
}
