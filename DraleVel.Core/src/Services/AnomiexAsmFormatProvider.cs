using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Reads and writes an Anomiex disassembly's bytes in place. A record's RomTarget names an
/// Offset RomValue; that ROM offset is turned into its bank and CPU address through the
/// <see cref="AnomiexBankMap"/>, and the record's ElementCount * ElementSize bytes are the
/// machine bytes the bank's addressed lines hold there. Parsed bank files are cached per provider,
/// so handles on one file share one document.
/// </summary>
public sealed class AnomiexAsmFormatProvider
{
    private readonly IAsmProjectSource _source;
    private readonly AnomiexBankMap _bankMap;
    private readonly IReadOnlyDictionary<string, int> _romValueOffsets;
    private readonly Dictionary<string, AnomiexDocument> _documents = new(StringComparer.Ordinal);

    public AnomiexAsmFormatProvider(IAsmProjectSource source, AnomiexBankMap bankMap, IReadOnlyDictionary<string, int> romValueOffsets)
    {
        _source = source;
        _bankMap = bankMap;
        _romValueOffsets = romValueOffsets;
    }

    public AnomiexDocument GetDocument(string fileName)
    {
        if (!_documents.TryGetValue(fileName, out AnomiexDocument? document))
            _documents[fileName] = document = AnomiexDocument.Parse(_source.ReadText(fileName));
        return document;
    }

    /// <exception cref="InvalidOperationException">The RomTarget names no Offset RomValue, or its
    /// offset lies in no bank file.</exception>
    public IAsmDataHandle Locate(AnomiexDataRecord record)
    {
        if (!_romValueOffsets.TryGetValue(record.RomTarget, out int romOffset))
            throw new InvalidOperationException($"AnomiexDataRecord '{record.Name}': RomTarget '{record.RomTarget}' doesn't name an Offset RomValue.");
        AnomiexBankInfo bank = _bankMap.FindBank(romOffset)
            ?? throw new InvalidOperationException($"AnomiexDataRecord '{record.Name}': ROM offset 0x{romOffset:X} lies in no bank file.");
        int address = bank.MapperAddress + romOffset - bank.RomBaseOffset;
        return new Handle(this, bank.FileName, address, record.ElementCount * record.ElementSize);
    }

    private sealed class Handle(AnomiexAsmFormatProvider provider, string fileName, int address, int length) : IAsmDataHandle
    {
        public byte[] ReadBytes()
        {
            AnomiexDocument document = provider.GetDocument(fileName);
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                var (line, index) = document.FindByte(address + i);
                bytes[i] = document.Lines[line].Bytes![index];
            }
            return bytes;
        }

        public void WriteBytes(byte[] value)
        {
            if (value.Length != length)
                throw new ArgumentException($"Expected {length} bytes, got {value.Length}.", nameof(value));
            AnomiexDocument document = provider.GetDocument(fileName);
            // Every byte is located before any is written, so a mismatch leaves the file as it was.
            var places = Enumerable.Range(0, length).Select(i => document.FindByte(address + i)).ToList();
            for (int i = 0; i < length; i++)
                document.SetByte(places[i].LineIndex, places[i].ByteIndex, value[i]);
            provider._source.WriteText(fileName, document.Serialize());
        }
    }
}
