/*
 * Reads a Bruker 2D_DOSY_CPMG.om acquisition directory into complex echo records, then turns each
 * echo into a frequency-domain preview. ReadBruker parses acqus and acqu2s, checks the pulse
 * program text and the dimensions, and hashes the source files. It then decodes ser record by
 * record through ExperimentFiles.ReadWord and rehashes to catch changes made during reading.
 * Preview zero-fills each echo, runs a forward FFT, centres the spectrum, applies phase and
 * circular shift, and builds the echo-time axis. ExperimentFiles' wordBytes, type and endian must
 * be set before ReadWord is called.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PelbeTor.Core;

/// <summary>Lector puro y estricto de DOSY CPMG Bruker 2D_DOSY_CPMG.om: rechaza TD/NBL/SER incoherentes.</summary>
public static class UltrafastCpmg
{
    /// <summary>
    /// Shared decoding state for one ReadBruker call: the resolved root, plus word size, data type
    /// and byte order, which are filled in only after the acquisition parameters pass validation.
    /// </summary>
    private sealed class ExperimentFiles
    {
        public string root = "";
        public int wordBytes;
        public int type;
        public int endian;

        internal string PathOf(string name) => Path.Combine(root, name);

        internal bool Exists(string n) => File.Exists(PathOf(n));

        internal string HashOf(string n) =>
            TraceabilityService.ComputeFileSha256(PathOf(n));

        /// <summary>
        /// Word j starts at byte j * wordBytes; with 4-byte words, j = 3 covers bytes 12 to 15. A
        /// nonzero type reads 64 bits and reinterprets them as a double; otherwise a 32-bit integer
        /// is widened. endian 0 means little-endian and any other value big-endian.
        /// </summary>
        internal double ReadWord(int j, ref RecordBuffer a)
        {
            var b = a.bytes.AsSpan(j * wordBytes, wordBytes);
            if (type != 0)
            {
                return BitConverter.Int64BitsToDouble(endian == 0
                    ? BinaryPrimitives.ReadInt64LittleEndian(b)
                    : BinaryPrimitives.ReadInt64BigEndian(b));
            }
            return endian == 0
                    ? BinaryPrimitives.ReadInt32LittleEndian(b)
                    : BinaryPrimitives.ReadInt32BigEndian(b);
        }

        /// <summary>
        /// True when a file's current SHA-256 differs from the hash stored in the pair's value.
        /// </summary>
        internal bool Changed(System.Collections.Generic.KeyValuePair<string, string> h) => h.Value != TraceabilityService.ComputeFileSha256(PathOf(h.Key));
    }


    /// <summary>
    /// Wraps the single byte array that every ser record is read into, so ReadWord decodes from the
    /// record currently loaded.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RecordBuffer
    {
        public byte[] bytes;
    }

    public static UltrafastCpmgRaw ReadBruker(string experimentDirectory)
    {
        var files = new ExperimentFiles();
        files.root = Path.GetFullPath(experimentDirectory);
        var acqus = BrukerJcampReader.Read(files.PathOf("acqus"));
        var acqu2s = BrukerJcampReader.Read(files.PathOf("acqu2s"));
        var pulse = acqus.GetString("PULPROG", "");
        var om = File.ReadAllText(files.PathOf("pulseprogram"));
        // The name must match case-insensitively, and the pulse program must contain an "echo
        // times nbl" loop plus both cnst20 and cnst23, or the directory is rejected.
        if (!pulse.Equals("2D_DOSY_CPMG.om", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(om, @"lo\s+to\s+echo\s+times\s+nbl", RegexOptions.IgnoreCase) || !om.Contains("cnst20") || !om.Contains("cnst23")) throw new InvalidDataException("Este lector comprueba el contrato 2D_DOSY_CPMG.om; otra secuencia requiere revisar su orden y codificación, no se interpreta como DOSY convencional.");
        var td = acqus.GetInt("TD") ?? -1;
        var nbl = acqus.GetInt("NBL") ?? -1;
        files.endian = acqus.GetInt("BYTORDA") ?? -1;
        files.type = acqus.GetInt("DTYPA") ?? -1;
        // GetInt returns a nullable value, so with PARMODE 1 a missing AQ_mod is not 1 or 3 and
        // also counts as bad.
        bool bad = acqus.GetInt("PARMODE") == 1 && (acqus.GetInt("AQ_mod") is not (1 or 3));
        // Missing parameters default to -1 and fail these bounds. TD must be even and at least 16
        // so it holds real/imaginary pairs. The indirect TD must equal NBL. The word total is
        // capped at 4194304.
        if (bad
            || acqu2s.GetInt("TD") != nbl
            || td < 16 || td % 2 != 0 || nbl < 4 || nbl > 4096
            || (long)td * nbl > 4194304
            || files.endian is not (0 or 1) || files.type is not (0 or 2))
        {
            throw new InvalidDataException("Dimensiones/cuadratura SER no compatibles: se requieren pares complejos, NBL=TD indirecto y tipos conocidos.");
        }
        // Each record is rounded up to 1024 bytes; TD 1000 with 4-byte words gives 4000 bytes,
        // then (4000 + 1023) / 1024 * 1024 = 4096.
        files.wordBytes = files.type == 0 ? 4 : 8; int rb = checked((td * files.wordBytes + 1023) / 1024 * 1024);
        var d = acqus.GetDoubleArray("D"); var p = acqus.GetDoubleArray("P"); var cnst = acqus.GetDoubleArray("CNST"); double sw = acqus.GetDouble("SW_h") ?? double.NaN; double te = acqus.GetDouble("TE") ?? double.NaN;
        // The indices used later (d[7], d[9], p[2], cnst[20], cnst[23]) must exist. NaN defaults
        // fail the !(x > 0) tests.
        if (d.Length <= 9 || p.Length <= 2 || cnst.Length <= 23 || !(sw > 0) || !double.IsFinite(sw) || !(d[7] > 0) || !(d[9] > 0) || !(te > 0) || !double.IsFinite(te)) throw new InvalidDataException("Faltan tiempos de eco/difusión, anchura o temperatura de adquisición.");
        // Only files that exist are hashed, and this happens before ser is read so the later
        // comparison covers the whole read.
        var sources = new[] { "ser", "acqus", "acqu2s", "pulseprogram", "gradient_calib", "spnam0", "pdata/1/title" }.Where(files.Exists).ToDictionary(n => n, files.HashOf);
        var real = new double[nbl][]; var imag = new double[nbl][];
        // The file length must equal exactly NBL records. Words alternate real and imaginary,
        // giving TD/2 complex points per echo, and bytes past TD words in each record are skipped.
        using (var fs = File.OpenRead(files.PathOf("ser")))
        { if (fs.Length != (long)nbl * rb) throw new InvalidDataException("Tamaño SER distinto a NBL × registro Bruker alineado a 1024 bytes. No se adivina el stride ni se ignoran registros."); RecordBuffer b; b.bytes = new byte[rb]; for (int i = 0; i < nbl; i++) { fs.ReadExactly(b.bytes); real[i] = new double[td / 2]; imag[i] = new double[td / 2]; for (int j = 0; j < td / 2; j++) { real[i][j] = files.ReadWord(2 * j, ref b); imag[i][j] = files.ReadWord(2 * j + 1, ref b); } } }
        if (sources.Any(files.Changed)) throw new IOException("La adquisición cambió durante la lectura; vuelva a importar una copia estable.");
        // p[2] is scaled by 1e-6 to seconds. A missing title yields an empty string and a missing
        // gradient_calib the literal "ausente".
        return new UltrafastCpmgRaw(ScientificReliability.Hash(sources), sources, pulse, File.Exists(files.PathOf("pdata/1/title")) ? File.ReadAllText(files.PathOf("pdata/1/title")).Trim() : "", acqus.GetString("SOLVENT", ""), acqus.GetString("NUC1", ""), te, sw, d[7], acqus.GetDouble("GRPDLY") ?? double.NaN, cnst[20], cnst[23], d[9], p[2] * 1e-6, File.Exists(files.PathOf("gradient_calib")) ? File.ReadAllText(files.PathOf("gradient_calib")).Trim() : "ausente", real, imag, "DATOS REALES, inspección no cuantitativa. NBL registros complejos; escala digital común sin normalizar NS/RG ni cada eco. CPMG: el eje indirecto es tiempo de eco, no ppm. Esta vista conserva GRPDLY; el procesado compatible con el cuaderno lo retira sólo a petición y registra los puntos excluidos. gradient_calib se conserva como metadato, no como validación experimental; no se reutiliza TBO. Faltan perfil espacial y kernel revisados para D cuantitativa.");
    }

    public static CpmgSpatialPreview Preview(UltrafastCpmgRaw raw, CpmgPreviewRecipe recipe, CancellationToken ct = default)
    {
        // Echo count and points per echo come from the raw arrays; n is the zero-filled FFT
        // length.
        int e = raw.Real.Length, points = e == 0 ? 0 : raw.Real[0].Length, n = recipe.ZeroFill;
        // n must be a power of two between the echo length and 8192, and e * n at most 2097152.
        // All samples must be finite, and the shift may not exceed the point count in magnitude.
        if (e < 4 || points < 8 || (long)e * n > 2097152L || n < points || n > 8192 || (n & (n - 1)) != 0 || raw.Imaginary.Length != e || raw.Real.Any(r => r.Length != points) || raw.Imaginary.Any(r => r.Length != points) || raw.Real.SelectMany(r => r).Concat(raw.Imaginary.SelectMany(r => r)).Any(v => !double.IsFinite(v)) || !(raw.SpectralWidthHz > 0) || !double.IsFinite(raw.SpectralWidthHz) || !(raw.EchoSpacingSeconds > 0) || !double.IsFinite(raw.EchoSpacingSeconds) || !double.IsFinite(recipe.CircularShiftComplexPoints) || Math.Abs(recipe.CircularShiftComplexPoints) > points || !double.IsFinite(recipe.PhaseDegrees) || !double.IsFinite(recipe.FirstEchoSeconds) || recipe.FirstEchoSeconds < 0 || string.IsNullOrWhiteSpace(raw.SourceHash))
            throw new ArgumentException("Vista CPMG inválida: datos finitos, fase/desplazamiento explícitos, relleno potencia de 2 y tiempos positivos.");
        var re = new double[e][]; var im = new double[e][]; var mag = new double[e][];
        // Centred frequency axis: for n = 8 and 800 Hz width, bins run from -400 to 300 Hz in 100
        // Hz steps.
        var f = Enumerable.Range(0, n).Select(j => (j - n / 2) * raw.SpectralWidthHz / n).ToArray();
        for (int i = 0; i < e; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Positions from points to n - 1 stay zero, which is the zero fill.
            var x = new Complex[n]; for (int k = 0; k < points; k++) x[k] = new Complex(raw.Real[i][k], raw.Imaginary[i][k]);
            // Asymmetric scaling leaves the forward transform unscaled.
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(x, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            re[i] = new double[n]; im[i] = new double[n]; mag[i] = new double[n];
            for (int k = 0; k < n; k++)
            {
                int j = k - n / 2;
                // Reading x[(k + n/2) % n] swaps halves, so output k = 0 takes bin n/2 with j =
                // -n/2. The linear phase 2πj·shift/n acts as a circular time shift of the echo,
                // which may be fractional, added to the constant phase.
                var z = x[(k + n / 2) % n] * Complex.FromPolarCoordinates(1, recipe.PhaseDegrees * Math.PI / 180 + 2 * Math.PI * j * recipe.CircularShiftComplexPoints / n);
                re[i][k] = z.Real; im[i][k] = z.Imaginary; mag[i][k] = z.Magnitude;
            }
        }
        // A zero FirstEchoSeconds means the first echo sits one echo spacing after the origin.
        double first = recipe.FirstEchoSeconds == 0 ? raw.EchoSpacingSeconds : recipe.FirstEchoSeconds;
        // Echo times are first + i * spacing, so 2 ms spacing gives 2, 4, 6 ms. The hash combines
        // the source hash, the recipe and a fixed software label.
        return new CpmgSpatialPreview(ScientificReliability.Hash(new { raw.SourceHash, recipe, software = "cpmg-single-spatial-fft-v1" }), raw.SourceHash, recipe, f, Enumerable.Range(0, e).Select(i => first + i * raw.EchoSpacingSeconds).ToArray(), re, im, mag, "PREVISUALIZACIÓN ESPACIAL · sólo FFT de cada eco, sin FFT del eje CPMG, sin truncar puntos ni normalizar ecos. Frecuencia de imagen en Hz, NO desplazamiento químico. Magnitud sólo para inspección: su suelo de ruido no se invierte como intensidad firmada. Fase, posición del eco y origen temporal necesitan contraste con el procesado original. No devuelve D, Mw ni T₂ intrínseco.");
    }
}

/// <summary>Entrada con perfiles firmados y coil reference; no contiene ganancias, máscaras ni picos por defecto.</summary>
public sealed record UltrafastLaplaceInput(double[][] SignedProfilesByPosition, double[] EchoTimesSeconds, double[] CoilReferenceProfile, double[][] DiffusionKernel, double[] MeasuredD, double[] EffectiveT2Seconds, double Ridge, string SourceHash, string KernelEvidence, string CoilReferenceEvidence, bool PhaseAndSequenceReviewed);
