/*
 * Lists numbered experiment folders under a Bruker sample directory with their acquisition
 * parameters, and loads a chosen experiment's processed 1r spectrum. Load runs the 2D guard first,
 * then passes the procs and 1r bytes to DecodeProcessed. DecodeProcessed validates the binary
 * layout parameters, decodes the int32 points and scales them by 2^NC_PROC. It then divides them
 * by their largest magnitude and rebuilds a descending ppm axis from OFFSET, SW_p and SF. Because
 * DecodeProcessed is static and works on byte arrays, it can decode data that did not come from
 * the folder layout.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;

namespace PelbeTor.Core;

public sealed class BrukerSpectrumService
{
    /// <summary>
    /// Returns one entry per subfolder whose name parses as an integer; a folder without acqus is
    /// still listed, with empty strings, nulls and zeros.
    /// </summary>
    public IReadOnlyList<NumericExperimentInfo> Discover(
        string rootDirectory,
        int processNumber = 1,
        IEnumerable<CalibrationProfile>? profiles = null)
    {
        if (!Directory.Exists(rootDirectory))
            throw new DirectoryNotFoundException($"No existe la carpeta: {rootDirectory}");

        var results = new List<NumericExperimentInfo>();
        foreach (string directory in Directory.EnumerateDirectories(rootDirectory))
        {
            string folderName = Path.GetFileName(directory);
            if (!int.TryParse(folderName, out int experimentNumber))
                continue;

            string acqusPath = Path.Combine(directory, "acqus");
            BrukerJcampDocument? acqus = null;
            if (File.Exists(acqusPath))
                acqus = BrukerJcampReader.Read(acqusPath);

            // The title is optional and becomes an empty string when that processing folder has
            // none.
            string titlePath = Path.Combine(directory, "pdata", processNumber.ToString(), "title");
            string title = File.Exists(titlePath)
                ? TextEncoding.Decode(File.ReadAllBytes(titlePath), false).Trim()
                : string.Empty;

            // Parameter arrays are indexed zero-based below: GPZ[6], D[20], D[16] and P[30], each
            // falling back to null or 0 when the array is too short.
            double[] allGradients = acqus?.GetDoubleArray("GPZ") ?? Array.Empty<double>();
            double[] diffusionDelays = acqus?.GetDoubleArray("D") ?? Array.Empty<double>();
            double[] pulseWidths = acqus?.GetDoubleArray("P") ?? Array.Empty<double>();
            // HasProcessedSpectrum needs both 1r and procs. RegisteredDiffusion is true only when
            // some reviewed profile matches the probe header, pulse program and GPNAM6, and it is
            // false when profiles is null.
            results.Add(new NumericExperimentInfo
            {
                Number = experimentNumber,
                Directory = directory,
                HasProcessedSpectrum = File.Exists(Path.Combine(directory, "pdata", processNumber.ToString(), "1r"))
                    && File.Exists(Path.Combine(directory, "pdata", processNumber.ToString(), "procs")),
                TemperatureK = acqus?.GetDouble("TE"),
                GradientPercent = allGradients.Length >= 7 ? allGradients[6] : null,
                PulseProgram = acqus?.GetString("PULPROG") ?? string.Empty,
                ObservedNucleus = acqus?.GetString("NUC1") ?? string.Empty,
                Solvent = acqus?.GetString("SOLVENT") ?? string.Empty,
                ReceiverGain = acqus?.GetDouble("RG"),
                ScanCount = acqus?.GetDouble("NS"),
                RegisteredDiffusion = profiles?.Any(p => p.Reviewed
                    && p.Matches(acqus?.GetString("PROBHD") ?? "", acqus?.GetString("PULPROG") ?? "", acqus?.GetString("GPNAM6") ?? "")) == true,
                ProbeHeader = acqus?.GetString("PROBHD") ?? string.Empty,
                Title = title,
                GradientShape = acqus?.GetString("GPNAM6") ?? string.Empty,
                BigDeltaSeconds = diffusionDelays.Length > 20 ? diffusionDelays[20] : 0,
                PulseMicroseconds = pulseWidths.Length > 30 ? pulseWidths[30] : 0,
                RecoverySeconds = diffusionDelays.Length > 16 ? diffusionDelays[16] : 0
            });
        }

        // Entries are sorted by experiment number because directory enumeration order is not
        // fixed.
        return results.OrderBy(item => item.Number).ToArray();
    }

    public SpectrumData Load(string rootDirectory, int experimentNumber, int processNumber = 1)
    {
        // The guard runs before the file checks, so a 2D experiment raises
        // InvalidOperationException rather than FileNotFoundException.
        Bruker2DImportGuard.RequireOneDimensionalSeries(rootDirectory, [experimentNumber], processNumber);
        string processDirectory = Path.Combine(
            rootDirectory,
            experimentNumber.ToString(),
            "pdata",
            processNumber.ToString());

        string spectrumPath = Path.Combine(processDirectory, "1r");
        string procsPath = Path.Combine(processDirectory, "procs");
        if (!File.Exists(spectrumPath) || !File.Exists(procsPath))
            throw new FileNotFoundException($"El experimento {experimentNumber} no contiene pdata/{processNumber}/1r y procs.");

        return DecodeProcessed(File.ReadAllBytes(procsPath), File.ReadAllBytes(spectrumPath), experimentNumber, spectrumPath);
    }

    public static SpectrumData DecodeProcessed(
        byte[] procsBytes,
        byte[] spectrumBytes,
        int experimentNumber = 1,
        string source = "retained-bruker-processed",
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(procsBytes);
        ArgumentNullException.ThrowIfNull(spectrumBytes);
        ct.ThrowIfCancellationRequested();

        // Latin-1 maps every byte to exactly one character, so no byte of procs is rejected during
        // decoding.
        var procs = BrukerJcampReader.Parse(System.Text.Encoding.Latin1.GetString(procsBytes));
        byte[] spectrumData = spectrumBytes;
        // Counts only whole 4-byte words; a length that is not a multiple of 4 is rejected further
        // down.
        int availableWords = spectrumData.Length / 4;

        static double Number(string name, double? absentDefault, BrukerJcampDocument procs)
        {
            // The default applies only when the key is absent; a present but non-numeric or
            // non-finite value throws.
            if (!procs.Contains(name) && absentDefault is double d)
                return d;
            if (!double.TryParse(procs.GetString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                throw new InvalidDataException($"Invalid or missing {name}: a finite numeric processed parameter is required.");
            return value;
        }

        static int ExactInteger(string name, int? absentDefault, BrukerJcampDocument procs)
        {
            double value = Number(name, absentDefault, procs);
            // "16384" passes, while "16384.5" or a value outside the int range throws instead of
            // being rounded.
            if (value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue)
                throw new InvalidDataException($"Invalid {name}: an exact integer is required; rounding a binary layout parameter is not allowed.");
            return (int)value;
        }

        // A missing DTYPP counts as 0.
        int dtype = ExactInteger("DTYPP", 0, procs);
        if (dtype != 0)
            throw new InvalidDataException("Only DTYPP=0 (int32) processed spectra are supported. No binary reinterpretation is allowed.");

        int requestedCount = ExactInteger("SI", null, procs);
        // SI must be between 1 and the number of available words; for a 65536-byte file that is at
        // most 16384, and any words past SI are ignored.
        if (requestedCount < 1 || requestedCount > availableWords || spectrumData.Length % 4 != 0)
            throw new InvalidDataException($"Incomplete spectrum: SI={requestedCount}, available int32 points={availableWords}.");
        int byteOrder = ExactInteger("BYTORDP", null, procs);
        if (byteOrder is not (0 or 1))
            throw new InvalidDataException("Invalid or missing BYTORDP.");

        bool bigEndian = byteOrder != 0;
        // A missing NC_PROC gives a scale of 1; with NC_PROC = 2, a raw value of 800 becomes 3200.
        double amplitudeScale = Math.Pow(2.0, Number("NC_PROC", 0, procs));
        if (!double.IsFinite(amplitudeScale) || amplitudeScale <= 0)
            throw new InvalidDataException("NC_PROC produces a nonfinite or zero intensity scale; no invalid spectrum is returned.");
        var points = new double[requestedCount];
        for (int i = 0; i < requestedCount; i++)
        {
            // Cancellation is checked once every 4096 points to keep the loop cheap.
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            var bytes = spectrumData.AsSpan(i * 4, 4);
            int raw = bigEndian
                ? BinaryPrimitives.ReadInt32BigEndian(bytes)
                : BinaryPrimitives.ReadInt32LittleEndian(bytes);
            points[i] = raw * amplitudeScale;
            if (!double.IsFinite(points[i]))
                throw new InvalidDataException("NC_PROC-scaled spectrum overflows; original response cannot be represented as a finite double.");
        }

        // Points are divided by the largest magnitude, and that divisor is returned as
        // ProcessedIntensityScale so scaled values can be recovered. An all-zero spectrum uses 1
        // and stays zero.
        double displayMaximum = points.Select(Math.Abs).DefaultIfEmpty(1.0).Max();
        if (displayMaximum <= 0 || !double.IsFinite(displayMaximum)) displayMaximum = 1.0;
        for (int i = 0; i < points.Length; i++) points[i] /= displayMaximum;
        double carrier = Number("OFFSET", null, procs);
        double widthHz = Number("SW_P", null, procs);
        double carrierMHz = Number("SF", null, procs);
        if (!double.IsFinite(carrier) || !double.IsFinite(widthHz) || widthHz <= 0
            || !double.IsFinite(carrierMHz) || carrierMHz <= 0)
            throw new InvalidDataException("Invalid or missing OFFSET, SW_p or SF: the ppm axis cannot be reconstructed.");
        double widthPpm = widthHz / carrierMHz;
        if (!double.IsFinite(widthPpm) || widthPpm <= 0)
            throw new InvalidDataException("SW_p/SF produces a nonfinite or zero ppm width; no invalid axis is returned.");
        var axis = new double[requestedCount];
        // With SI = 1 the divisor stays 1, so the single point sits at OFFSET instead of dividing
        // by zero.
        int lastIndex = Math.Max(1, requestedCount - 1);
        for (int i = 0; i < requestedCount; i++)
        {
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            // The first point is at OFFSET and the last at OFFSET − SW_p/SF. With OFFSET 12, SW_p
            // 6000, SF 600 and SI 5, the axis is 12, 9.5, 7, 4.5, 2.
            axis[i] = carrier - widthPpm * i / lastIndex;
            // A strictly descending check catches neighbouring coordinates that become equal at
            // double precision.
            if (!double.IsFinite(axis[i]) || (i > 0 && axis[i - 1] <= axis[i]))
                throw new InvalidDataException("Processed ppm coordinates overflow or collapse at this precision; a finite descending axis is required.");
        }

        return new SpectrumData
        {
            ExperimentNumber = experimentNumber,
            Ppm = axis,
            Intensity = points,
            ProcessedIntensityScale = displayMaximum,
            SourcePath = source
        };
    }
}
