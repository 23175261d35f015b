/*
 * Decodes processed spectra into intensities and a ppm axis. The inputs are a binary intensity
 * file plus its Latin-1 parameter text, which is parsed with BrukerJcamp. Both decoders validate
 * size, word type and byte order through the same helpers. They then multiply each stored value by
 * 2 to the power NC_PROC and build the axis from OFFSET, SW_P and SF. The two-dimensional decoder
 * takes its row count and row block size from a second parameter text and reads the data in
 * rectangular blocks.
 */
using System.Buffers.Binary;

namespace PelbeTor.Continuum.Bruker;

public sealed record ProcessedSpectrum(double[] Ppm, double[] Intensity);
public sealed record ProcessedMatrix(double[] Ppm, double[][] Rows);

public static class ProcessedDecoder {
    public static ProcessedSpectrum Decode1R(byte[] procs, byte[] binary, CancellationToken ct = default) {
        var p = BrukerJcamp.Parse(System.Text.Encoding.Latin1.GetString(procs));
        int columns = Size(p, "SI");
        int word = Word(p); int byteOrder = ByteOrder(p);
        // PPARMOD is optional, but when it is present it must be 0.
        if (p.OptionalScalar("PPARMOD") is { } mod && mod != 0.0)
            throw new InvalidDataException("1r does not represent a declared one-dimensional processed spectrum.");
        // For example, with SI 4 and DTYPP 0, exactly 16 bytes are required.
        if (binary.Length != (long)columns * word)
            throw new InvalidDataException("1r binary byte count differs from exact SI × word size.");
        double scale = Scale(p);
        double[] raw = new double[columns];
        for (int i = 0; i < columns; i++) {
            // Checks for cancellation once every 4096 values.
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            raw[i] = Value(binary.AsSpan(i * word, word), word, byteOrder) * scale;
            if (!double.IsFinite(raw[i])) throw new InvalidDataException("NC_proc-scaled processed intensity overflows.");
        }
        return new(Axis(p, columns), raw);
    }

    public static ProcessedMatrix Decode2RR(byte[] procs, byte[] proc2s, byte[] binary, CancellationToken ct = default) {
        var f2 = BrukerJcamp.Parse(System.Text.Encoding.Latin1.GetString(procs));
        var f1 = BrukerJcamp.Parse(System.Text.Encoding.Latin1.GetString(proc2s));
        int columns = Size(f2, "SI"); int rows = Size(f1, "SI"); int word = Word(f2); int byteOrder = ByteOrder(f2);
        // Allows at most 512 rows and 24,000,000 cells. The product is computed in long.
        if (rows > 512 || (long)columns * rows > 24_000_000)
            throw new InvalidDataException("2rr decoded matrix exceeds the phase-2 resource budget.");
        if (f2.OptionalScalar("PPARMOD") is { } mod && mod != 1.0)
            throw new InvalidDataException("2rr must declare two processed dimensions.");
        // The proc2s text may omit BYTORDP and DTYPP, but any value it declares must match the
        // procs text.
        if (f1.Contains("BYTORDP") && ByteOrder(f1) != byteOrder || (f1.Contains("DTYPP") && Word(f1) != word))
            throw new InvalidDataException("Conflicting procs/proc2s binary layout.");
        int xf2 = f2.Integer("XDIM"), xf1 = f1.Integer("XDIM");
        if (xf2 <= 0 || xf1 <= 0 || xf2 > columns || xf1 > rows) throw new InvalidDataException("2rr XDIM values must be positive and within SI.");
        // Dimensions are rounded up to whole blocks. For example, 1000 columns with XDIM 256 give
        // 4 blocks, and 100 rows with XDIM 64 give 2 blocks. The file must then hold 4*2*256*64 =
        // 131072 values.
        int blocksF2 = (columns + xf2 - 1) / xf2, blocksF1 = (rows + xf1 - 1) / xf1;
        long expectedValues = (long)blocksF2 * blocksF1 * xf2 * xf1;
        if (binary.Length != expectedValues * word) throw new InvalidDataException("2rr exact blocked dimensions do not match the binary byte count.");
        var matrix = Enumerable.Range(0, rows).Select(_ => new double[columns]).ToArray();
        double scale = Scale(f2);
        for (int r1 = 0; r1 < blocksF1; r1++)
            for (int b2 = 0; b2 < blocksF2; b2++)
                for (int o1 = 0; o1 < xf1; o1++)
                    for (int o2 = 0; o2 < xf2; o2++) {
                        if (o2 == 0) ct.ThrowIfCancellationRequested();
                        int row = r1 * xf1 + o1, col = b2 * xf2 + o2;
                        // Blocks follow each other with the F2 block index varying fastest, and
                        // each block is stored row by row.
                        long blockOrdinal = ((long)r1 * blocksF2 + b2) * xf1 * xf2 + ((long)o1 * xf2 + o2);
                        // The checked cast throws instead of wrapping if an offset exceeds the int
                        // range.
                        int byteOffset = checked((int)(blockOrdinal * word));
                        double decoded = Value(binary.AsSpan(byteOffset, word), word, byteOrder) * scale;
                        if (!double.IsFinite(decoded)) throw new InvalidDataException("2rr contains nonfinite or overflowing signed values.");
                        // Padding values beyond SI are decoded and checked for finiteness, then
                        // discarded.
                        if (row < rows && col < columns) matrix[row][col] = decoded;
                    }
        return new(Axis(f2, columns), matrix);
    }

    /// <summary>
    /// Size values must be integers from 1 to 1,048,576.
    /// </summary>
    private static int Size(BrukerJcamp p, string key) { int v = p.Integer(key); if (v < 1 || v > 1_048_576) throw new InvalidDataException("SI outside the phase-2 reader budget."); return v; }
    /// <summary>
    /// DTYPP 0 selects 4-byte int32 words and DTYPP 2 selects 8-byte float64 words.
    /// </summary>
    private static int Word(BrukerJcamp p) => p.Integer("DTYPP") switch { 0 => 4, 2 => 8, _ => throw new InvalidDataException("Only DTYPP=0 int32 or DTYPP=2 float64 is supported; no binary reinterpretation.") };
    private static int ByteOrder(BrukerJcamp p) => p.Integer("BYTORDP") switch { 0 => 0, 1 => 1, _ => throw new InvalidDataException("Invalid BYTORDP; only 0/1 are accepted.") };
    private static double Scale(BrukerJcamp p) {
        double e = p.Scalar("NC_PROC"); if (e != Math.Truncate(e)) throw new InvalidDataException("NC_proc must be integral.");
        // For example, NC_PROC -2 gives a scale of 0.25, so a stored 8 becomes 2.
        double scale = Math.Pow(2, e); if (!double.IsFinite(scale) || scale <= 0) throw new InvalidDataException("NC_proc scaling cannot be represented.");
        return scale;
    }
    /// <summary>
    /// BYTORDP 0 reads little-endian and 1 reads big-endian. Float64 words are reinterpreted from
    /// their 64-bit pattern.
    /// </summary>
    private static double Value(ReadOnlySpan<byte> word, int size, int byteOrder) => size == 4
        ? (byteOrder == 0 ? BinaryPrimitives.ReadInt32LittleEndian(word) : BinaryPrimitives.ReadInt32BigEndian(word))
        : BitConverter.Int64BitsToDouble(byteOrder == 0 ? BinaryPrimitives.ReadInt64LittleEndian(word) : BinaryPrimitives.ReadInt64BigEndian(word));
    private static double[] Axis(BrukerJcamp p, int size) {
        double offset = p.Scalar("OFFSET"), sweep = p.Scalar("SW_P"), frequency = p.Scalar("SF");
        if (sweep <= 0 || frequency <= 0) throw new InvalidDataException("Positive SW_p and SF are required for the ppm axis.");
        // For example, SW_P 6000, SF 600 and 1000 points give a step of 0.01, so the axis starts
        // at OFFSET and falls by 0.01 per point.
        double step = sweep / frequency / size; if (!double.IsFinite(step) || step <= 0) throw new InvalidDataException("Invalid ppm spacing.");
        double[] axis = Enumerable.Range(0, size).Select(i => offset - i * step).ToArray();
        // Rejects axes whose points are not strictly decreasing, such as a step too small to
        // change a large offset. A single-point axis skips this test.
        if (axis.Any(x => !double.IsFinite(x)) || Enumerable.Range(1, size - 1).Any(i => axis[i] >= axis[i - 1])) throw new InvalidDataException("ppm coordinates overflow or collapse.");
        return axis;
    }
}
