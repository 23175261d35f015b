using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Neutral workflow facts read by consumers rather than private review-state
/// fields.
/// </summary>
public sealed record ScientificWorkflowFacts(
    string ReviewId,
    string Kind,
    string ReviewState,
    bool CurrentContext,
    string[] ApplicationIds,
    double? Ppm,
    double? ReferenceFactor,
    double? TemperatureFactor,
    double? TotalFactor,
    ScientificWorkflowMethod[] Methods,
    string Calibration,
    string Uncertainty,
    bool NumericEvidenceAvailable,
    bool RequiresReview,
    string[] FailedControls,
    string Notice);
