/*
 * Two records: a spectral region that ties a ppm axis to one spectrum per acquisition, with a
 * source hash and evidence, and that can be deep-copied and validated; and a per-method review
 * that holds settings, fit statistics, distribution arrays and warnings. Its optional
 * forward-model and regularization properties are left out of System.Text.Json output when null.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace PelbeTor.Core;

public sealed record WorkbenchSpectralRegion(double[] Ppm, double[][] Spectra,
                                             string SourceHash, string Evidence) {
    /// <summary>
    /// `with` alone would share the arrays, so the axis and every spectrum row are copied; later
    /// changes to the source arrays do not reach the snapshot.
    /// </summary>
    public WorkbenchSpectralRegion Snapshot() => this with {
        Ppm = Ppm.ToArray(),
        Spectra = Spectra.Select(r => r.ToArray()).ToArray()
    };
    public void Validate(int acquisitions) {
        ArgumentNullException.ThrowIfNull(Ppm);
        ArgumentNullException.ThrowIfNull(Spectra);
        // Null arrays throw ArgumentNullException, and every other failure throws a single
        // ArgumentException.
        int n = Ppm.Length;
        // The long cast keeps the size product from overflowing: 10000 points × 400 acquisitions
        // is exactly 4,000,000 and passes, while 401 acquisitions throws.
        if (n < 2 || n > 10000 || Spectra.Length != acquisitions || (long)Ppm.Length*acquisitions > 4000000 || Ppm.Any(p=>!double.IsFinite(p)) ||
            Spectra.Any(r=>r is null || r.Length!=Ppm.Length || r.Any(v=>!double.IsFinite(v))) ||
            (!Ppm.Zip(Ppm.Skip(1)).All(p=>p.First>p.Second) && !Ppm.Zip(Ppm.Skip(1)).All(p=>p.First<p.Second)) || SourceHash is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(SourceHash,@"\A[0-9A-Fa-f]{64}\z") || string.IsNullOrWhiteSpace(Evidence))
            throw new ArgumentException("Linked spectral region requires a strictly monotonic ppm axis, matching signed acquisitions and source evidence.");
    }
}
public sealed record MethodReview(string Method,string SettingsHash,AnalysisSettings Settings,bool Converged,string Status,double? MeanD,double? PeakD,
                                  double? MeanRhAngstrom,double? RelativeResidual,double? HeldOutError,double? EdgeFraction,double? ResidualCorrelation,
                                  int? Components,int? Unresolved,double[] Axis,double[] Weights,double[] Prediction,string[] Warnings) {
    public DistributionMeasure DistributionContract { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public ForwardObservationModel? ForwardModel { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public ResidualSupportReview? ForwardDiagnostics { get; init; }
    /// <summary>
    /// Defaults to an empty array, unlike the nullable properties around it.
    /// </summary>
    public WorkbenchHoldoutReservation[] HoldoutReservations { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public double? SelectedRegularizationAlpha { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? SelectedRegularizationParameter { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public AlphaCandidate[]? RegularizationSearch { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public ReservedRegularizationSelection[]? ReservedRegularizationSelections { get; init; }
}
