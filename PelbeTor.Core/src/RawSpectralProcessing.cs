/*
 * Reads a one-dimensional Bruker complex FID and its acqus parameters into a RawFid, then turns a
 * RawFid and a reviewed ProcessingRecipe into a ProcessedFid spectrum. ReadBrukerFid checks the
 * header and file size, splits the interleaved raw values into real and imaginary arrays, and
 * attaches a hash of both source files. Process drops the integer group delay, applies exponential
 * apodization and zero fill, and runs an unscaled forward FFT. It then reorders the bins onto a
 * ppm axis, applies zero-order, first-order and fractional-delay phase, and can subtract a
 * least-squares straight baseline from the real part.
 */
namespace PelbeTor.Core;

using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

public static class RawSpectralProcessing
{
    public static RawFid ReadBrukerFid(string file, bool AcquisitionModeReviewed)
    {
        if (!AcquisitionModeReviewed)
            throw new ArgumentException(
                "Revise modo cuadratura, eje/frecuencia y secuencia antes de importar.");

        // Only a file named fid, compared without regard to letter case, is accepted; acqus is
        // then read from the same directory.
        if (!string.Equals(
                Path.GetFileName(file),
                "fid",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Este lector acepta FID 1D Bruker; ser multidimensional requiere " +
                "un manifiesto de orden/stride, no se adivina.");

        string parameters = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(file))!,
            "acqus");

        BrukerJcampDocument headers =
            BrukerJcampReader.Read(parameters);

        // TD counts raw stored values with real and imaginary interleaved, so it must be even and
        // gives TD/2 complex points; a missing DTYPA, BYTORDA or AQ_mod becomes -1 and fails the
        // checks below.
        int td = headers.GetInt("TD") ?? throw new InvalidDataException("Falta TD.");
        int type = headers.GetInt("DTYPA") ?? -1;
        int endian = headers.GetInt("BYTORDA") ?? -1;

        int acquisitionMode = headers.GetInt("AQ_mod") ?? -1;

        // Only AQ_mod values 1 and 3 are read as complex pairs; any other value, including a
        // missing one, throws.
        bool supported =
            acquisitionMode is 1 or 3;

        if (!supported)
            throw new InvalidDataException(
                "Sólo FID complejo QSIM/DQD explícito; no se interpreta QF/QSEQ " +
                "como pares complejos.");

        bool invalidSupportedMetadata =
            td < 16 ||
            td > 4194304 ||
            td % 2 != 0 ||
            type is not (0 or 2) ||
            endian is not (0 or 1);

        if (invalidSupportedMetadata)
            throw new InvalidDataException(
                "TD, DTYPA o BYTORDA no compatibles.");

        // DTYPA 0 is read as 4-byte integers and DTYPA 2 as 8-byte doubles; BYTORDA 0 selects
        // little-endian and 1 big-endian decoding in RawAt.
        int bytes = type == 0 ? 4 : 8;

        using FileStream stream = File.OpenRead(file);

        // The file may exceed TD*bytes by at most 4096 trailing bytes, which are never read; for
        // example TD=32768 with DTYPA 0 needs 131072 to 135168 bytes.
        bool notExactlyOneRecord =
            stream.Length < (long)td * bytes ||
            stream.Length > (long)td * bytes + 4096;

        if (notExactlyOneRecord)
            throw new InvalidDataException(
                "Tamaño no compatible con un solo FID; no se interpretan " +
                "registros concatenados.");

        // Because TD is capped at 4194304, td*bytes stays within int range even for 8-byte values.
        byte[] data = new byte[td * bytes];

        stream.ReadExactly(data);

        // Decodes the raw value at the given index: integers are widened to double, and 8-byte
        // values are reinterpreted bit for bit as doubles.
        double RawAt(int index)
        {
            Span<byte> span =
                data.AsSpan(index * bytes, bytes);

            if (type == 0)
                return endian == 0
                    ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span)
                    : System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span);

            return BitConverter.Int64BitsToDouble(
                endian == 0
                    ? System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(span)
                    : System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(span));
        }

        // Even raw positions hold the real part and odd positions the imaginary part of each
        // complex point.
        double[] real =
            Enumerable.Range(0, td / 2)
                .Select(i => RawAt(2 * i))
                .ToArray();

        double[] imaginary =
            Enumerable.Range(0, td / 2)
                .Select(i => RawAt(2 * i + 1))
                .ToArray();

        double sw = headers.GetDouble("SW_h")
            ?? throw new InvalidDataException("Falta SW_h.");
        double sfo1 = headers.GetDouble("SFO1")
            ?? throw new InvalidDataException("Falta SFO1.");
        double o1 = headers.GetDouble("O1")
            ?? throw new InvalidDataException("Falta O1.");
        double bf1 = headers.GetDouble("BF1")
            ?? throw new InvalidDataException("Falta BF1.");

        // Process uses this value as CarrierPpm and adds each bin's Hz divided by ObserveMHz to
        // it.
        double carrier = o1 / bf1;

        // Both fid and acqus are hashed, so a changed parameter file alone also changes the source
        // hash.
        string sourceHash =
            ScientificReliability.Hash(
                new
                {
                    Fid = TraceabilityService.ComputeFileSha256(file),
                    Acqus = TraceabilityService.ComputeFileSha256(parameters)
                });

        // GRPDLY is only reported in the evidence text and never applied here; the caller has to
        // carry it into the recipe's GroupDelayPoints.
        return new RawFid(
            real,
            imaginary,
            sw,
            sfo1,
            carrier,
            sourceHash,
            $"Bruker complejo AQ_mod={acquisitionMode}; DTYPA={type}; " +
            $"BYTORDA={endian}; escala digital original (sin normalizar NS/RG). " +
            $"GRPDLY documentado={(headers.GetDouble("GRPDLY") is { } g ? g.ToString("G8") : "ausente")}. " +
            "Revise y transfiera el retardo a la receta; no se aplica dos veces.");
    }

    public static ProcessedFid Process(
        RawFid input,
        ProcessingRecipe recipe,
        CancellationToken ct = default)
    {
        int original = input.Real.Length;

        // All checks run before any computation; the bit test requires ZeroFill to be a power of
        // two no shorter than the data, and GroupDelayPoints below original-8 leaves at least nine
        // points after the integer shift.
        bool invalidInput =
            !recipe.Reviewed ||
            original < 8 ||
            original > 2_097_152 ||
            input.Imaginary.Length != original ||
            input.Real.Concat(input.Imaginary).Any(v => !double.IsFinite(v)) ||
            !double.IsFinite(input.SpectralWidthHz) ||
            input.SpectralWidthHz <= 0 ||
            !double.IsFinite(input.ObserveMHz) ||
            input.ObserveMHz <= 0 ||
            !double.IsFinite(input.CarrierPpm) ||
            string.IsNullOrWhiteSpace(input.SourceHash) ||
            string.IsNullOrWhiteSpace(input.Evidence) ||
            recipe.ZeroFill < original ||
            recipe.ZeroFill > 4_194_304 ||
            (recipe.ZeroFill & (recipe.ZeroFill - 1)) != 0 ||
            !double.IsFinite(recipe.LineBroadeningHz) ||
            recipe.LineBroadeningHz < 0 ||
            !double.IsFinite(recipe.GroupDelayPoints) ||
            recipe.GroupDelayPoints < 0 ||
            recipe.GroupDelayPoints >= original - 8 ||
            !double.IsFinite(recipe.PhaseZeroDegrees) ||
            !double.IsFinite(recipe.PhaseFirstDegrees);

        if (invalidInput)
            throw new ArgumentException("FID/receta inválidos: datos complejos finitos, metadatos y revisión explícita; relleno potencia de 2 y retardo conocido.");

        int n = recipe.ZeroFill;
        // The group delay is split into an integer shift that drops leading points and a
        // fractional part applied later as phase; for 67.3 points, 67 points are dropped and 0.3
        // goes into the phase.
        int shift = (int)Math.Floor(recipe.GroupDelayPoints);
        double fractionalShift = recipe.GroupDelayPoints - shift;

        Complex[] time = new Complex[n];

        // Only original-shift points are copied; the rest of the n-point buffer stays zero, which
        // forms the zero fill, and Conjugate negates the imaginary part.
        for (int i = 0; i < original - shift; i++)
        {
            ct.ThrowIfCancellationRequested();

            Complex value =
                new(
                    input.Real[i + shift],
                    input.Imaginary[i + shift] * (recipe.Conjugate ? -1 : 1));

            double t = i / input.SpectralWidthHz;

            // Exponential decay with t=i/SW; a LineBroadeningHz of 0 gives a window of 1 and
            // leaves values unchanged.
            double window =
                Math.Exp(
                    -Math.PI * recipe.LineBroadeningHz *
                    t);

            time[i] = value * window;
        }

        // NoScaling keeps amplitudes on the digital scale; the transform overwrites time in place.
        Fourier.Forward(
            time,
            FourierOptions.NoScaling);

        ct.ThrowIfCancellationRequested();

        double[] ppm = new double[n];
        double[] correctedReal = new double[n];
        double[] correctedImaginary = new double[n];

        for (int k = 0; k < n; k++)
        {
            // Bins are reordered so k=0 is the highest positive frequency and k=n-1 the most
            // negative; for n=8, k=0 reads stored bin 3 and k=7 reads bin 4 (frequency -4), so ppm
            // falls as k rises.
            int sourceFrequency = n / 2 - 1 - k;
            int storedIndex = (sourceFrequency + n) % n;

            double hz =
                sourceFrequency * input.SpectralWidthHz / n;

            // Zero-order term, plus a first-order term growing linearly from 0 at k=0 to
            // PhaseFirstDegrees at k=n-1, plus 2π·f/n·fractionalShift to offset the sub-point
            // delay.
            double fractionalPhase =
                recipe.PhaseZeroDegrees * Math.PI / 180 +
                recipe.PhaseFirstDegrees * Math.PI / 180 *
                k / (n - 1) +
                2 * Math.PI *
                sourceFrequency / n *
                fractionalShift;

            Complex corrected =
                time[storedIndex] *
                Complex.FromPolarCoordinates(
                    1,
                    fractionalPhase);

            ppm[k] = input.CarrierPpm + hz / input.ObserveMHz;
            correctedReal[k] = corrected.Real;
            correctedImaginary[k] = corrected.Imaginary;
        }

        // Stays all zeros when the recipe gives no baseline indices.
        double[] baseline = new double[n];

        if (recipe.BaselineIndices.Length != 0)
        {
            // Duplicates are removed and indices sorted before validation; fewer than two distinct
            // indices, or any index outside 0..n-1, throws.
            int[] indices =
                recipe.BaselineIndices.Distinct()
                    .Order()
                    .ToArray();

            bool invalidBaseline =
                indices.Length < 2 ||
                indices.Any(i => i < 0 || i >= n);

            if (invalidBaseline)
                throw new ArgumentException("Línea base: ≥2 índices válidos revisados como libres de señal.");

            double mx = indices.Average(i => (double)i);
            double my = indices.Average(i => correctedReal[i]);

            // Least-squares line through (index, real value) at the chosen points; distinct
            // indices keep the denominator nonzero. Only the real part is corrected, and the
            // fitted line is returned as baseline.
            double slope =
                indices.Sum(i => (i - mx) * (correctedReal[i] - my)) /
                indices.Sum(i => Math.Pow(i - mx, 2));

            for (int i = 0; i < n; i++)
            {
                baseline[i] = my + slope * (i - mx);
                correctedReal[i] -= baseline[i];
            }
        }

        // The hash covers the whole input, the recipe and a processing tag, so changing any of
        // them changes the result hash.
        return new ProcessedFid(
            ScientificReliability.Hash(
                new
                {
                    input,
                    recipe,
                    Processing = "fid-fft-v1"
                }),
            recipe,
            ppm,
            correctedReal,
            correctedImaginary,
            baseline,
            "Copia derivada: FFT compleja sin normalización, retardo entero + fase fraccionaria, apodización, fase manual y línea base lineal opcional. Los negativos se conservan. No autoidentifica fase ni valida integración qNMR. Contrastar eje, amplitud y retardo con el procesado del espectrómetro antes de analizar una rampa. FID original intacto.");
    }
}
