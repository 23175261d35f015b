/*
 * Loads a signed-v2.2 factorization fit exported from MATLAB as JSON and returns it as a
 * DosySignedV22Fit. It first checks four fixed header strings. When the caller does not pass
 * b-values and options, it fills them from dosy_job.json beside the file. It then checks the
 * declared matrix sizes against one another and against b, and checks the diagnostics and the
 * frequency mask. The nested arrays are read into column-major buffers, and the finished fit goes
 * through ValidateShape, AuditNoise and ValidateShape again before it is returned.
 */
namespace PelbeTor.Core;

using System.Text.Json;

public static class DosySignedV22Reference
{
    /// <summary>
    /// Passing null for both b and options means the reader can only succeed if dosy_job.json sits
    /// beside the fit.
    /// </summary>
    public static Task<DosySignedV22Fit> ReadAsync(string path, CancellationToken ct) => ReadAsync(path, null, null, ct);

    /// <summary>
    /// Reads a score fit exported from upstream MATLAB.
    /// The nested JSON arrays carry explicit dimensions; the file does not infer shape from row count.
    /// </summary>
    public static async Task<DosySignedV22Fit> ReadAsync(string path, double[]? bSi, DosyOptions? options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var root = document.RootElement;
        // Each header must be present, must be a JSON string and must equal the expected text
        // exactly, or the read stops here.
        RequireText(root, "schema", "pelbetor.trainmf.fit.v1");
        RequireText(root, "protocol", "signed-v2.2");
        RequireText(root, "upstream_commit", "2f85657b50b752ca6ab3c122026b11288651fe8d");
        RequireText(root, "implementation", "matlab-reference-signed-v2.2");
        // Minimal MATLAB score files rely on the app-owned job file beside them for b and options.
        if (bSi is null || options is null)
        {
            // The job file is looked up in the directory of the resolved full path, so a relative
            // path resolves against the current directory.
            var jobPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "dosy_job.json");
            if (File.Exists(jobPath))
            {
                await using var jobStream = File.OpenRead(jobPath);
                using JsonDocument jobDocument = await JsonDocument.ParseAsync(jobStream, cancellationToken: ct);
                // The ??= operators keep any caller-supplied value and fill only the missing one.
                // A job file that lacks "b" or "options" makes GetProperty throw.
                bSi ??= ReadNumbers(jobDocument.RootElement.GetProperty("b"), "job.b");
                options ??= jobDocument.RootElement.GetProperty("options").Deserialize<DosyOptions>(JsonDefaults.Options)
                    ?? throw new InvalidDataException("Missing signed-v2.2 job options.");
            }
        }

        // This throws when no job file was found and either value is still null.
        if (bSi is null || options is null)
            throw new InvalidDataException("Physical b and original options are required: provide them explicitly or retain dosy_job.json beside the reference fit.");
        if (!options.IsSignedV22Mf)
            throw new InvalidDataException("A signed-v2.2 reference cannot be loaded under a legacy or penalized MF protocol.");

        var dim = root.GetProperty("dimensions");
        var x = ReadSize(dim, "x");
        var s = ReadSize(dim, "s");
        var a = ReadSize(dim, "a");
        var y = ReadSize(dim, "prediction");
        // The shapes are x = diffusion×frequency, s = diffusion×rank, a = rank×frequency and
        // prediction = gradient×frequency.
        var diffusionCount = x[0];
        var frequencyCount = x[1];
        var rank = s[1];
        var gradientCount = y[0];
        // At least 256 diffusion nodes, one frequency and three gradients are required, and b must
        // have one value per gradient. Rank may be zero. Products are computed as long, so 256 ×
        // 125,000 = 32,000,000 passes while 256 × 125,001 is rejected without int overflow.
        if (diffusionCount < 256 || frequencyCount < 1 || gradientCount < 3
            || s[0] != diffusionCount || a[0] != rank || a[1] != frequencyCount || y[1] != frequencyCount
            || bSi.Length != gradientCount || (long)diffusionCount * frequencyCount > 32_000_000L
            || (long)diffusionCount * rank > 32_000_000L || (long)rank * frequencyCount > 32_000_000L)
            throw new InvalidDataException("Invalid signed-v2.2 reference matrix dimensions.");

        var diagnostics = root.GetProperty("diagnostics").Deserialize<TrainMfV22Diagnostics>(JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing signed-v2.2 reference diagnostics.");
        // ActiveRank must equal the file's rank, while SelectedRank may be larger.
        if (diagnostics.Protocol != "signed-v2.2" || diagnostics.UpstreamCommit != "2f85657b50b752ca6ab3c122026b11288651fe8d"
            || diagnostics.Implementation != "matlab-reference-signed-v2.2" || diagnostics.ActiveRank != rank || diagnostics.SelectedRank < rank)
            throw new InvalidDataException("Reference diagnostics disagree with the frozen protocol or active-factor dimensions.");
        // The label is replaced only after the checks against the file's own label, so the
        // returned diagnostics carry the same label as the fit.
        diagnostics = diagnostics with { Implementation = "upstream-matlab-0.2.1" };
        var mask = ReadBooleans(root.GetProperty("mask"), "mask");
        var selected = ReadIndices(root.GetProperty("selected_frequency_indices"), "selected_frequency_indices");
        // The indices must be exactly the true positions of the mask, in ascending order, and
        // there must be one per frequency. A mask [true, false, true] requires [0, 2] and
        // frequencyCount 2.
        if (selected.Length != frequencyCount || !selected.SequenceEqual(Enumerable.Range(0, mask.Length).Where(i => mask[i])))
            throw new InvalidDataException("Reference selected-column indices disagree with its explicit mask.");

        // Each ReadMatrix call checks the nested array against the dimensions already validated
        // above.
        var fit = new DosySignedV22Fit
        {
            Implementation = "upstream-matlab-0.2.1",
            GradientCount = gradientCount,
            DiffusionCount = diffusionCount,
            FrequencyCount = frequencyCount,
            Rank = rank,
            X = ReadMatrix(root.GetProperty("x"), diffusionCount, frequencyCount, "x", ct),
            S = ReadMatrix(root.GetProperty("s"), diffusionCount, rank, "s", ct),
            A = ReadMatrix(root.GetProperty("a"), rank, frequencyCount, "a", ct),
            Prediction = ReadMatrix(root.GetProperty("prediction"), gradientCount, frequencyCount, "prediction", ct),
            DiffusionGridSi = ReadNumbers(root.GetProperty("diffusion_grid_si"), "diffusion_grid_si"),
            BValuesSi = bSi.ToArray(),
            SelectedFrequencyIndices = selected,
            SignalMask = mask,
            Diagnostics = diagnostics
        };
        // Apply the same shape and noise audit to imported and in-run fits.
        fit.ValidateShape();
        DosySignedV22.AuditNoise(fit, options);
        fit.ValidateShape();
        ct.ThrowIfCancellationRequested();
        return fit;
    }

    private static void RequireText(JsonElement root, string field, string expected)
    {
        // Missing fields, non-string values and different text all give the same error.
        if (!root.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String || value.GetString() != expected)
            throw new InvalidDataException($"Unsupported reference {field}; expected {expected}.");
    }

    private static int[] ReadSize(JsonElement dimensions, string field)
    {
        // The sizes go through ReadIndices, so negative or non-integer sizes are rejected before
        // the length check.
        var value = ReadIndices(dimensions.GetProperty(field), "dimensions." + field);
        if (value.Length != 2) throw new InvalidDataException("Reference " + field + " must have two explicit dimensions.");
        return value;
    }

    private static double[] ReadMatrix(JsonElement value, int rows, int columns, string name, CancellationToken ct)
    {
        // Rows must match exactly, including zero rows, which leaves an empty result.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != rows)
            throw new InvalidDataException("Reference " + name + " row count does not match its explicit dimensions.");
        // Store in MATLAB's column-major order.
        var result = new double[checked(rows * columns)];
        var r = 0;
        foreach (var row in value.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            // Each row must be an array of exactly the declared width. A zero-width factor must
            // still appear as a list of empty rows.
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != columns)
                throw new InvalidDataException("Reference " + name + " must retain nested rows including zero-width factors.");
            var c = 0;
            foreach (var entry in row.EnumerateArray())
            {
                // Factor and prediction entries must be finite and non-negative.
                if (entry.ValueKind != JsonValueKind.Number || !entry.TryGetDouble(out var number) || !double.IsFinite(number) || number < 0)
                    throw new InvalidDataException("Reference " + name + " contains a nonfinite, negative or nonnumeric coefficient.");
                // Row r, column c lands at c·rows + r. With rows = 3, the entry in row 1, column 2
                // goes to index 7.
                result[c++ * rows + r] = number;
            }
            r++;
        }
        return result;
    }

    private static double[] ReadNumbers(JsonElement value, string name)
    {
        // Unlike matrix entries, these values may be negative. An empty array yields an empty
        // result.
        if (value.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Reference " + name + " must be an array.");
        return value.EnumerateArray().Select(entry =>
        {
            if (entry.ValueKind != JsonValueKind.Number || !entry.TryGetDouble(out var number) || !double.IsFinite(number))
                throw new InvalidDataException("Reference " + name + " contains a nonfinite or nonnumeric coordinate.");
            return number;
        }).ToArray();
    }

    private static int[] ReadIndices(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Reference " + name + " must be an integer array.");
        return value.EnumerateArray().Select(entry =>
        {
            // TryGetInt32 rejects fractional values and values outside the int range, and
            // negatives are rejected too.
            if (entry.ValueKind != JsonValueKind.Number || !entry.TryGetInt32(out var number) || number < 0)
                throw new InvalidDataException("Reference " + name + " contains an invalid dimension/index.");
            return number;
        }).ToArray();
    }

    private static bool[] ReadBooleans(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Reference " + name + " must be a boolean array.");
        // Only JSON true and false are accepted. Numbers such as 0 or 1 throw.
        return value.EnumerateArray().Select(entry => entry.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException("Reference " + name + " contains a non-boolean value.")
        }).ToArray();
    }
}
