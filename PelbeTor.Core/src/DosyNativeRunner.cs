/*
 * Runs one DOSY inversion job from its directory. It reads the JSON options and axes, loads a raw
 * Float64 gradient-by-frequency matrix and validates everything, then hands the data to one solver
 * picked by option flags and algorithm name. It then checks the returned weights, writes them to
 * map.bin and records hashed JSON results. Reading Runtime sets up the Math.NET provider the first
 * time, and RunAsync does this before the solve starts.
 */
using System.Text.Json;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>
/// Native path. Large matrices stay in raw little-endian Float64 files instead of JSON;
/// validation, the forward calculation, and all algorithms run in C#.
/// </summary>
public static class DosyNativeRunner
{
    /// <summary>
    /// Lazy runs the Control setup once, on first read of Runtime. Parallelism is half the cores,
    /// clamped to 1..8: 12 cores give 6 threads, 1 core gives 1 and 32 cores give 8.
    /// </summary>
    private static readonly Lazy<string> Provider = new(() =>
    {
        Control.MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 8); return Control.TryUseNativeMKL() ? "Math.NET MKL (bundled), no MATLAB/Python" : "Math.NET managed"; });
    public const string Version = "dosy-native-csharp-4-shared-train";
    public static string Runtime => Provider.Value;

    /// <summary>
    /// job is the path of the job JSON. input.bin is read from its directory and every output is
    /// written there. The token is checked while reading the job, copying sources and solving.
    /// </summary>
    public static async Task RunAsync(string job, IProgress<string>? progress, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(job, ct));
        var root = doc.RootElement;
        var o = JsonSerializer.Deserialize<DosyOptions>(root.GetProperty("options"), JsonDefaults.Options)!; o.Validate();
        var b = ReadDoubles(root, "b"); var d = ReadDoubles(root, "d"); var ppm = ReadDoubles(root, "ppm");
        var gradients = root.GetProperty("rows").GetInt32(); var frequencies = root.GetProperty("columns").GetInt32();
        var directory = Path.GetDirectoryName(job)!; var values = new double[gradients * frequencies];
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(directory, "input.bin"))))
        {
            // The file must hold exactly one 8-byte double per cell. With 20 gradients and 4096
            // frequencies that is 655,360 bytes, and any other size is rejected before reading.
            if (r.BaseStream.Length != 8L * values.Length) throw new InvalidDataException("Invalid native matrix byte count.");
            for (int i = 0; i < values.Length; i++) values[i] = r.ReadDouble();
        }
        // Column-major order puts value i at row i % gradients and column i / gradients, so each
        // column is one frequency's decay across all gradients.
        var y = DenseMatrix.OfColumnMajor(gradients, frequencies, values);
        // b must match the rows, ppm the columns, and d must have Bins entries. All values must be
        // finite, b non-negative and d positive and strictly increasing. An all-zero matrix is
        // accepted only for signed v22 MF.
        if (b.Length != gradients || ppm.Length != frequencies || d.Length != o.Bins || values.Any(v => !double.IsFinite(v)) ||
            (!o.IsSignedV22Mf && !values.Any(v => v != 0)) || b.Any(v => !double.IsFinite(v) || v < 0) || d.Any(v => !double.IsFinite(v) || v <= 0) ||
            d.Zip(d.Skip(1)).Any(pair => pair.First >= pair.Second) || ppm.Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid native DOSY input.");
        // apiKernel stays null unless an API-grid job also has the operator file. In that case the
        // solver receives the operator's kernel rows.
        double[][]? apiKernel = null; var apiOperatorPath = Path.Combine(directory, "forward_observation_model.json");
        if (o.IsApiGrid && File.Exists(apiOperatorPath))
        {
            var op = JsonSerializer.Deserialize<ForwardObservationModel>(await File.ReadAllTextAsync(apiOperatorPath, ct), JsonDefaults.Options) ?? throw new InvalidDataException("Missing exact measured map operator.");
            op.Validate();
            // SequenceEqual compares doubles exactly, so the operator's axes must match the job's
            // axes value for value.
            if (!op.BDisplaySi.SequenceEqual(b) || !op.MeasuredDSi.SequenceEqual(d)) throw new InvalidDataException("Map job and exact forward operator have different measured axes.");
            apiKernel = op.KernelRows;
        }
        // Interpolating Runtime forces the provider setup before the solver thread starts.
        progress?.Report($"C# · {o.Algorithm} · {Runtime}");
        var started = System.Diagnostics.Stopwatch.StartNew(); DosyNativeFit fit;
        DosyNativeSupport.Output? support = null; var asm = typeof(DosyNativeRunner).Assembly;
        // Persist the embedded C# sources of the implementation that runs.
        var sourceDir = Path.Combine(directory, "native_source"); Directory.CreateDirectory(sourceDir);
        // Sources are chosen by name fragments. The API-grid files are added only for API-grid
        // jobs, and each resource name is used directly as the output file name.
        foreach (var resource in asm.GetManifestResourceNames().Where(n => n.EndsWith(".cs") && (n.Contains("DosyNative") ||
            n.Contains("MatlabCompatibleNnls") || n.Contains("NativeTrain") || n.Contains("LocalSignalAnalysis") || n.Contains("TrainMfV22") || n.Contains("DosySignedV22") || n.Contains("InversionSupportPreflight") || (o.IsApiGrid && (n.Contains("DosyGridApiAdapter") || n.Contains("DiffusionAlgorithmCatalogue") || n.EndsWith("NativeInversion.cs") || n.EndsWith("InversionSettings.cs") || n.EndsWith("EntropyInversion.cs"))))))
        { using var source = asm.GetManifestResourceStream(resource)!; await using var destination = File.Create(Path.Combine(sourceDir, resource)); await source.CopyToAsync(destination, ct); }
        // The checks run in order: SILT, API grid, support, then the two named algorithms, then
        // independent TRAIn. Any other algorithm throws instead of falling back. The support
        // branch also keeps its output, which the residual and column_acceptance steps use later.
        fit = await Task.Run(() => { ct.ThrowIfCancellationRequested(); if (o.IsSilt) return DosyNativeSilt.Solve(y, b, d, o, progress, ct); if (o.IsApiGrid) return DosyGridApiAdapter.Solve(y, b, d, o, progress, ct, apiKernel); if (o.IsSupport) { support = DosyNativeSupport.Solve(y, b, ppm, d, o, progress, ct); return support.Fit; } if (o.Algorithm == "mf-nnls256") return DosyNativeMf.Solve(y, b, d, o, progress, ct); if (o.Algorithm == "train-mf-historical") return DosyNativeHistorical.Solve(y, b, d, o, progress, ct); if (!o.IsIndependentTrain) throw new ArgumentException("No C# implementation for this algorithm; nothing substituted."); return DosyNativeTrain.Solve(y, b, d, o, progress, ct); }, ct);
        ct.ThrowIfCancellationRequested();
        // The weights must be bins by frequencies, finite and non-negative before anything is
        // written.
        if (fit.Weights.RowCount != d.Length || fit.Weights.ColumnCount != frequencies || fit.Weights.Enumerate().Any(v => !double.IsFinite(v) || v < 0)) throw new ArithmeticException("Native DOSY returned invalid coefficients.");
        // Upstream resources are copied only after a successful fit. The prefix is stripped so the
        // rest of each name becomes a subpath under upstream.
        if (o.IsSignedV22Mf) foreach (var resource in asm.GetManifestResourceNames().Where(n => n.StartsWith("TrainMfV22.Upstream/", StringComparison.Ordinal)))
        { ct.ThrowIfCancellationRequested(); var destination = Path.Combine(sourceDir, "upstream", resource["TrainMfV22.Upstream/".Length..]); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); using var source = asm.GetManifestResourceStream(resource)!; await using var output = File.Create(destination); await source.CopyToAsync(output, ct); }
        // map.bin uses the same column-major layout as the input, with the diffusion bins down
        // each column.
        using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "map.bin")))) foreach (var v in fit.Weights.ToColumnMajorArray()) writer.Write(v);
        var diagnostics = JsonSerializer.SerializeToElement(fit.Diagnostics, JsonDefaults.Options);
        // The residual comes from the signed v22 diagnostics first. Failing that, API-grid jobs
        // read relativeMapResidual and support jobs read relativeResidual from the serialized
        // diagnostics. Otherwise it is computed as the Frobenius norm of kernel times weights
        // minus y, divided by the norm of y.
        double residual = fit.SignedV22?.Diagnostics.RelativeResidual ?? ((o.IsApiGrid || support is not null) ? diagnostics.GetProperty(o.IsApiGrid ? "relativeMapResidual" : "relativeResidual").GetDouble() : (DosyNativeMath.Kernel(b, d) * fit.Weights - y).FrobeniusNorm() / y.FrobeniusNorm());
        if (fit.SignedV22 is not null) await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, "signed_v22_fit.json"), fit.SignedV22, ct);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, "native_diagnostics.json"), fit.Diagnostics, ct);
        if (support is not null) await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, "column_acceptance.json"), new { support.Rates, support.Amplitudes, support.Accepted, support.Relative, support.HeldoutRelative }, ct);
        // Rank and lambda are null when the diagnostics lack them. Lambda is also null when
        // selectedLambdaS is not a JSON number, for example an explicit null.
        var rank = fit.SignedV22?.Diagnostics.SelectedRank ?? (diagnostics.TryGetProperty("selectedRank", out var rankProp) ? rankProp.GetInt32() : (int?)null); var lambda = diagnostics.TryGetProperty("selectedLambdaS", out var lambdaProp) && lambdaProp.ValueKind == JsonValueKind.Number ? lambdaProp.GetDouble() : (double?)null;
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, "solver.json"), new { fit.Status, RelativeResidual = residual, SelectedRank = rank, SelectedLambdaS = lambda, Engine = "native", Version, Runtime, ElapsedSeconds = started.Elapsed.TotalSeconds, Note = "Signed attenuations; only legacy-v1 TRAIn-MF subtracts minima. signed-v2 preserves signs and signal tails. No silent method substitution.", fit.Diagnostics }, ct);
        // The engine record holds the assembly version, the SHA-256 of the running assembly file
        // and the Math.NET version.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, "native_engine.json"), new { Version, AssemblyVersion = typeof(DosyNativeRunner).Assembly.GetName().Version?.ToString(), AssemblySha256 = TraceabilityService.ComputeFileSha256(typeof(DosyNativeRunner).Assembly.Location), MathNetVersion = typeof(DenseMatrix).Assembly.GetName().Version?.ToString() }, ct);
        progress?.Report($"C# completado · {fit.Status} · residual {residual:P2} · {started.Elapsed.TotalSeconds:F1} s");
    }
    /// <summary>
    /// GetProperty throws if the key is missing, and GetDouble throws for any element that is not a
    /// number.
    /// </summary>
    internal static double[] ReadDoubles(JsonElement j, string key) => j.GetProperty(key).EnumerateArray().Select(v => v.GetDouble()).ToArray();
}
