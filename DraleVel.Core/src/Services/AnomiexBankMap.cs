using System.Globalization;
using System.Text.RegularExpressions;

namespace DraleVel.Services;

/// <summary>
/// One bank file of an Anomiex disassembly: bank number N from its name <c>bN.txt</c>, the CPU
/// address the bank is mapped at (its first addressed line, rounded down to the bank size), and
/// where its <see cref="Size"/> bytes sit in the ROM (after the 16-byte iNES header).
/// </summary>
public sealed record AnomiexBankInfo(string FileName, int BankNumber, int MapperAddress, int RomBaseOffset, int Size);

/// <summary>Where each bank file of an Anomiex disassembly lands in the ROM.</summary>
public sealed class AnomiexBankMap
{
    private const int HeaderSize = 16;
    private static readonly Regex BankNumberPattern = new(@"^b(?<n>[0-9]+)\.txt$", RegexOptions.Compiled);

    public IReadOnlyList<AnomiexBankInfo> Banks { get; }

    private AnomiexBankMap(IReadOnlyList<AnomiexBankInfo> banks) => Banks = banks;

    /// <summary>Banks in bank-number order.</summary>
    /// <exception cref="InvalidOperationException">A bank file has no addressed line, or is mapped
    /// outside the CPU's $8000-$FFFF ROM window.</exception>
    public static AnomiexBankMap Build(IEnumerable<(string FileName, string Text)> bankFiles, int bankSize)
    {
        var banks = new List<AnomiexBankInfo>();
        foreach (var (fileName, text) in bankFiles)
        {
            int number = int.Parse(BankNumberPattern.Match(fileName).Groups["n"].Value, CultureInfo.InvariantCulture);
            int first = AnomiexDocument.Parse(text).Lines.FirstOrDefault(line => line.BankAddress is not null)?.BankAddress
                        ?? throw new InvalidOperationException($"'{fileName}' has no addressed line to place the bank by.");
            int mapperAddress = first - first % bankSize;
            if (mapperAddress < 0x8000 || mapperAddress + bankSize > 0x10000)
                throw new InvalidOperationException($"'{fileName}' is mapped at ${mapperAddress:X4}, outside the $8000-$FFFF ROM window.");
            banks.Add(new AnomiexBankInfo(fileName, number, mapperAddress, HeaderSize + number * bankSize, bankSize));
        }
        banks.Sort((a, b) => a.BankNumber.CompareTo(b.BankNumber));
        return new AnomiexBankMap(banks);
    }

    /// <summary>The bank holding ROM offset <paramref name="romOffset"/>, or null.</summary>
    public AnomiexBankInfo? FindBank(int romOffset) =>
        Banks.FirstOrDefault(bank => romOffset >= bank.RomBaseOffset && romOffset < bank.RomBaseOffset + bank.Size);
}

/// <summary>
/// A parsed bank file. An addressed line reads <c>$AAAA: XX XX ...  code ; comment</c> - the CPU
/// address, the machine bytes as two-digit hex, then the code and comment; every other line is
/// kept as text.
/// </summary>
public sealed class AnomiexDocument
{
    private static readonly Regex AddressedLine = new(
        @"^\s*\$?(?<addr>[0-9A-Fa-f]{4}):[ \t]*(?<bytes>(?:[0-9A-Fa-f]{2}(?:[ \t]+|$))*)(?<code>[^;]*?)[ \t]*(?<comment>;.*)?$",
        RegexOptions.Compiled);

    private readonly string _newline;
    private Dictionary<int, (int, int)>? _byteIndex;

    public List<AnomiexLine> Lines { get; }

    private AnomiexDocument(List<AnomiexLine> lines, string newline)
    {
        Lines = lines;
        _newline = newline;
    }

    public static AnomiexDocument Parse(string text)
    {
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = new List<AnomiexLine>();
        string[] raw = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < raw.Length; i++)
            lines.Add(ParseLine(i, raw[i]));
        return new AnomiexDocument(lines, newline);
    }

    private static AnomiexLine ParseLine(int index, string text)
    {
        Match match = AddressedLine.Match(text);
        if (!match.Success)
            return new AnomiexLine(index, text, null, null, null, null);
        string byteColumn = match.Groups["bytes"].Value;
        byte[] bytes = byteColumn.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(token => byte.Parse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        string? comment = match.Groups["comment"].Success ? match.Groups["comment"].Value : null;
        return new AnomiexLine(index, text, int.Parse(match.Groups["addr"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            bytes, match.Groups["code"].Value, comment, byteColumn, bytes.Select(_ => 1).ToArray());
    }

    /// <summary>
    /// The bank's <paramref name="size"/> bytes, laid out by address from the window the first
    /// addressed line falls in. Bytes no line holds stay zero.
    /// </summary>
    public byte[] GetRawBytes(int size)
    {
        var result = new byte[size];
        int? windowBase = null;
        foreach (AnomiexLine line in Lines)
        {
            if (line.BankAddress is not { } address || line.Bytes is not { } bytes)
                continue;
            windowBase ??= address - address % size;
            int at = address - windowBase.Value;
            if (at < 0 || at + bytes.Length > size)
                throw new InvalidOperationException($"Line {line.Index + 1} (${address:X4}) lies outside the bank's ${windowBase:X4}-${windowBase + size - 1:X4} window.");
            Array.Copy(bytes, 0, result, at, bytes.Length);
        }
        return result;
    }

    /// <summary>The line holding the byte at CPU address <paramref name="address"/>, and the byte's
    /// index within it.</summary>
    /// <exception cref="InvalidOperationException">No line, or more than one, holds the byte.</exception>
    public (int LineIndex, int ByteIndex) FindByte(int address)
    {
        // Built on first use; SetByte keeps every line's address and length, so it stays valid.
        if (_byteIndex is null)
        {
            _byteIndex = new Dictionary<int, (int, int)>();
            foreach (AnomiexLine line in Lines)
            {
                if (line.BankAddress is not { } start || line.Bytes is not { } bytes)
                    continue;
                for (int i = 0; i < bytes.Length; i++)
                    _byteIndex[start + i] = _byteIndex.ContainsKey(start + i) ? (-1, -1) : (line.Index, i);
            }
        }
        if (!_byteIndex.TryGetValue(address, out var found))
            throw new InvalidOperationException($"No source line holds the byte at ${address:X4}.");
        if (found.Item1 < 0)
            throw new InvalidOperationException($"More than one source line holds the byte at ${address:X4}.");
        return found;
    }

    /// <summary>Replaces one byte of an addressed line, rewriting its byte column in place.</summary>
    public void SetByte(int lineIndex, int byteIndex, byte value)
    {
        AnomiexLine line = Lines[lineIndex];
        byte[] bytes = (byte[])line.Bytes!.Clone();
        bytes[byteIndex] = value;
        Match match = AddressedLine.Match(line.Text);
        Group column = match.Groups["bytes"];
        string formatted = string.Join(" ", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        // The column keeps its width (and the spacing before the code) when the new text fits.
        string newColumn = formatted.Length < column.Value.Length ? formatted.PadRight(column.Value.Length) : formatted + (column.Value.Length > formatted.Length || match.Groups["code"].Length == 0 ? "" : " ");
        string text = line.Text[..column.Index] + newColumn + line.Text[(column.Index + column.Length)..];
        Lines[lineIndex] = ParseLine(lineIndex, text);
    }

    public string Serialize() => string.Join(_newline, Lines.Select(line => line.Text));
}
