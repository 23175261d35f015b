/*
 * Describes one documented uncertainty source and checks it before use. Validate gathers every
 * rule into a single flag, and each later check runs only while nothing has failed yet. If any
 * rule is broken it throws one ArgumentException, and it never changes the fields.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Traceable, documented uncertainty source.
/// </summary>
public sealed record ScientificUncertaintySource
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "fit";
    public string Effect { get; init; } = "scale";
    public string Unit { get; init; } = "";
    public double Value { get; init; }
    public double? StandardUncertainty { get; init; }
    public string Evidence { get; init; } = "";
    public string ValueEvidence { get; init; } = "";
    public string SharedGroup { get; init; } = "";
    public string Distribution { get; init; } = "gaussian";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceHash { get; init; }

    public void Validate()
    {
        bool bad = string.IsNullOrWhiteSpace(Id) || Id.Length > 160 ||
                   string.IsNullOrWhiteSpace(Unit) || Unit.Length > 120 ||
                   Kind is not ("fit" or "gradient" or "reference" or "viscosity" or "temperature" or "molecular-calibration" or "model-bias") ||
                   Effect is not ("scale" or "shape" or "model-bias") ||
                   Distribution is not ("gaussian" or "unknown");
        // Model bias must appear in both Kind and Effect or in neither, so a kind of model-bias
        // with an effect of scale is rejected.
        if (!bad &&
            (Kind == "model-bias") != (Effect == "model-bias"))
            bad = true;
        // StandardUncertainty may be absent; when present it must be finite and not negative, so
        // zero passes.
        if (!bad && (!double.IsFinite(Value) || (StandardUncertainty is { } u &&
                     (!double.IsFinite(u) || u < 0))))
            bad = true;
        // Evidence fields may be empty but not null, and SourceHash, if given, must be exactly 64
        // hexadecimal characters.
        if (!bad && (Evidence is null || Evidence.Length > 20000 ||
                     ValueEvidence is null || ValueEvidence.Length > 20000 ||
                     SharedGroup is null || SharedGroup.Length > 500 ||
                     (SourceHash is not null && !Regex.IsMatch(SourceHash, @"\A[0-9A-Fa-f]{64}\z"))))
            bad = true;
        if (bad)
            throw new ArgumentException(
                "Invalid documented uncertainty source: kind, effect, units, finite value/u and provenance hash are required.");
    }
}
