using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>The recommended native inversion choices shared by every ramp spectrum.</summary>
public static class RampMapAlgorithmSelection
{
    /// <summary>Distinguishes actually executing the current configuration from selecting a combo choice.</summary>
    public const string Current = "current";

    /// <summary>Applies the shipped recommended parameters for one of the advertised native choices.</summary>
    public static DosyOptions Apply(DosyOptions original, string selection)
    {
        // The original is validated before cloning, so an invalid input is rejected even for the
        // current selection.
        original.Validate();
        var options = AnalysisRunner.Clone(original);
        // This returns a clone, never the caller's instance, so callers can change the result
        // freely.
        if (selection == Current) return options;
        // The train grid entry is mapped onto the native per-bin train choice rather than the grid
        // API.
        if (selection == "grid:train") selection = "train-per-bin";
        else if (selection.StartsWith("grid:", StringComparison.Ordinal))
        {
            // The text after the five-character "grid:" prefix names the method, so "grid:x"
            // becomes "x".
            string method = selection[5..];
            if (!InversionSettings.GridMethods.Contains(method) || method == "train") throw new ArgumentException("Unknown explicit grid algorithm.");
            options.Engine = "native";
            options.Algorithm = "grid-api";
            options.TrainProtocol = "shared-signed-maxabs-v1";
            // Only the requested bin count is clamped to 64..512; the other grid settings come
            // from the standard catalogue for the method.
            options.Bins = Math.Clamp(options.Bins, 64, 512);
            options.MaxIterations = 700;
            options.ApiGridSettings = DiffusionAlgorithmCatalogue.StandardGridSettings(options, method);
            // Both branches reset the v2.2 MF state, so signal masks or sigma sources from an
            // earlier run are not carried over.
            options.MfV22 = new();
            options.MfV22SignalMask = null; options.MfV22SigmaSource = ""; options.MfV22SigmaIndependentReviewed = false; options.MfV22NoiseModel = "unknown";
            options.Validate();
            return options;
        }
        if (!NativeChoices.Contains(selection, StringComparer.Ordinal)) throw new ArgumentException("Unknown ramp-batch inversion selection.");
        // A fresh DosyOptions supplies the shipped default values that are copied below.
        var d = new DosyOptions();
        options.Engine = "native"; options.ApiGridSettings = null;
        // Both signed MF selections run the historical train algorithm and differ only in
        // MfProtocol.
        options.Algorithm = selection.StartsWith("train-mf-signed-", StringComparison.Ordinal) ? "train-mf-historical" : selection;
        options.MfProtocol = selection == "train-mf-signed-v2.2" ? "signed-v2.2" : "signed-v2";
        options.TrainProtocol = "shared-signed-maxabs-v1";
        options.TrainGridSpacing = "log";
        options.Rank = d.Rank;
        options.Starts = d.Starts;
        options.MaxIterations = selection switch
        {
            "train-per-bin" => 700,
            "silt-dosy" => 500,
            "rai-s" or "dome-s" => 100,
            _ => 1000
        };
        // The historical MF algorithm runs without the S and A penalties; all other choices use
        // the defaults.
        options.LambdaS = options.Algorithm == "train-mf-historical" ? 0 : d.LambdaS;
        options.LambdaA = options.Algorithm == "train-mf-historical" ? 0 : d.LambdaA;
        options.TermFac = d.TermFac;
        options.FastNnls = true;
        options.MfAutoPenalty = options.MfAutoRank = true;
        options.MfDiscrepancyFactor = d.MfDiscrepancyFactor;
        options.SiltLambdaLowRank = selection == "silt-original" ? 0.05 : d.SiltLambdaLowRank;
        options.SiltLambdaSparse = d.SiltLambdaSparse; options.SiltMu = d.SiltMu; options.SiltTolerance = d.SiltTolerance;
        options.SiltAutoLambda = false; options.SiltLambdaTrials = d.SiltLambdaTrials;
        options.NoiseRelative = d.NoiseRelative; options.SupportAlpha = d.SupportAlpha; options.SupportMaxEvaluations = d.SupportMaxEvaluations;
        options.MfV22 = new();
        options.MfV22SignalMask = null; options.MfV22SigmaSource = ""; options.MfV22SigmaIndependentReviewed = false; options.MfV22NoiseModel = "unknown";
        // Bins come from the original request and are clamped per mode: independent train uses
        // 64..8192, signed v2.2 MF uses 256..2048, and everything else uses 256..512. The Is*
        // flags are read after Algorithm and MfProtocol are set.
        options.Bins = Math.Clamp(original.Bins, options.IsIndependentTrain ? 64 : 256, options.IsIndependentTrain ? 8192 : options.IsSignedV22Mf ? 2048 : 512);
        // Support methods always use a fixed D range of 0.1..15.
        if (options.IsSupport) { options.MinimumD = .1; options.MaximumD = 15; }
        options.Validate();
        return options;
    }

    /// <summary>Compares every user-supplied inversion option, ignoring only the separate JCAMP attenuation profile.</summary>
    public static bool Matches(DosyOptions actual, DosyOptions requested)
    {
        var a = AnalysisRunner.Clone(actual); var b = AnalysisRunner.Clone(requested);
        // Attenuation is cleared on the clones only, so the caller's objects are left unchanged.
        a.Attenuation = b.Attenuation = null;
        // Equality is checked on the serialized JSON, so every serialized option counts, while
        // members the serializer skips are ignored.
        return JsonSerializer.Serialize(a, JsonDefaults.Options) == JsonSerializer.Serialize(b, JsonDefaults.Options);
    }

    /// <summary>After a valid support run is automatically completed, compares the user's request and the axis actually used.</summary>
    public static bool Matches(DosyMapResult actual, DosyOptions requested)
    {
        actual.Validate();
        requested.Validate();
        // Without automatic support, a result that carries a support review is not a match.
        if (requested.AutomaticSupport is null) return actual.AutomaticSupportReview is null && Matches(actual.Options, requested);
        var review = actual.AutomaticSupportReview;
        // The review must record exactly the range and bins that were requested before its
        // effective values are substituted.
        if (review is null || review.RequestedMinimumD != requested.MinimumD || review.RequestedMaximumD != requested.MaximumD || review.RequestedBins != requested.Bins) return false;
        var options = AnalysisRunner.Clone(requested);
        // The request is compared with the axis that was actually used, so an automatically
        // widened range still matches its own request.
        options.MinimumD = review.EffectiveMinimumD;
        options.MaximumD = review.EffectiveMaximumD;
        options.Bins = review.EffectiveBins;
        return Matches(actual.Options, options);
    }

    /// <summary>The recommended native methods for comparison across the common axis. Grid is run separately over all grids.</summary>
    public static readonly string[] NativeChoices = ["train-per-bin", "mf-nnls256", "train-mf-signed-v2", "train-mf-signed-v2.2", "rai-s", "dome-s", "silt-dosy", "silt-original"];
}

/// <summary>One evidence-driven ramp spectrum and ordinary-9.3 projections used for a comparable map.</summary>
public sealed record RampMapSource
{
    /// <summary>Native ramp experiment row, or the sentinel used for an ordinary result.</summary>
    public required string Id { get; init; }

    /// <summary>User-facing spectrum label.</summary>
    public required string Label { get; init; }

    /// <summary>The spectrum's own 256-point ordinary-9.3 result.</summary>
    public required DosyMapResult Map { get; init; }

    /// <summary>Eligible gradient value of this source (y coordinate).</summary>
    [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double[] Axis { get; init; } = [];

    /// <summary>Actual lower bins' cell edges. null marks an old saved file with only the required centered proxy.</summary>
    [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double[]? AxisLowerEdges { get; init; }

    /// <summary>Actual upper bins' cell edges.</summary>
    [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double[]? AxisUpperEdges { get; init; }

    /// <summary>Native axis mode: the default D, D^0.5, or Logarithmic bins.</summary>
    public string AxisMode { get; init; } = "DOSY";

    /// <summary>Fixed bins, D limits, axis mode, background policy and axis-recipe hash. null marks an unsafe old/unverified file.</summary>
    public string? CompatibilityKey { get; init; }

    /// <summary>Exact source identity of this spectrum's 256×256 matrix and vectors.</summary>
    public string? SourceFingerprint { get; init; }

    /// <summary>Component gate, realizable scans, axis grid, Version/Build and exact-source tuple that produced the map.</summary>
    public Dictionary<string, string> AxisRecipe { get; init; } = [];

    /// <summary>Intersection or one declared embargoed independent-TRAIN personality completed for the comparable axis.</summary>
    public string AxisSupportPolicy { get; init; } = "complete";
}
