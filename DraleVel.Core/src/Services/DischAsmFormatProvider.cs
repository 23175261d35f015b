/*
 * Maps each AsmDataRecord to a handle that reads and writes the record's bytes by editing the
 * disassembly text or the binary file behind it. LocateRecord checks for FullBank first, which
 * needs no parsing. For every other kind it takes the parsed document from the cache, resolves the
 * anchor line and passes both to the nested handle class chosen by Kind. Text-backed handles for
 * one file all share the same cached DischSourceDocument object: each edits it in memory and then
 * writes the whole serialized document back through the source. Incbin and FullBank handles go
 * through the source's binary read and write instead. Multi-byte values are packed little-endian,
 * so byte b of an element holds bits 8*b and up.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The armips disassembly implementation of <see cref="IAsmFormatProvider"/>. Owns a source
/// project (<see cref="IAsmProjectSource"/>) and a small per-file parsed-document cache so
/// repeated reads/writes within one gamedata load don't re-parse the same bank file.
/// <c>Constants.inc</c> is parsed once, on first use, to resolve OpVal operands.
/// </summary>
public sealed class DischAsmFormatProvider : IAsmFormatProvider
{
	/// <summary>
	/// Read through the same source as the bank files, by GetConstants, and only when an OpVal
	/// record is first located.
	/// </summary>
	private const string ConstantsFile = "Constants.inc";

	/// <summary>
	/// Matches "{name}" with word characters only; group 1 is the bare name that
	/// ResolveOffsetFormat looks up.
	/// </summary>
	private static readonly Regex PlaceholderPattern = new Regex(@"\{(\w+)\}", RegexOptions.Compiled);

	/// <summary>
	/// Keyed by record.File exactly as given, using the default ordinal, case-sensitive string
	/// comparison. Entries live as long as the provider, so handles from separate LocateRecord
	/// calls on one file edit the same document object.
	/// </summary>
	private readonly Dictionary<string, DischSourceDocument> _documents;
	/// <summary>
	/// Label name to address; LabelTableHandle uses it in both directions. An empty default makes
	/// every LabelTable lookup fail with a named-label error instead of a null dereference.
	/// </summary>
	private readonly IReadOnlyDictionary<string, int> _labelAddresses;
	/// <summary>
	/// RAM symbol to address, used only by RamValueHandle in both directions.
	/// </summary>
	private readonly IReadOnlyDictionary<string, int> _ramValueAddresses;

	private IAsmProjectSource _source;
	/// <summary>
	/// Needed only by SymbolOffsetTable records. If it is null, ResolveBaseAddress throws, and so
	/// does ResolveOffsetFormat for any placeholder other than {index}.
	/// </summary>
	private List<RomValue>? _romValues;
	/// <summary>
	/// Stays null until the first OpVal record is located; after that it holds the parsed table.
	/// </summary>
	private IReadOnlyDictionary<string, int>? _constants;

	/// <summary>
	/// Reads no files; parsing is deferred until LocateRecord asks for a document.
	/// </summary>
	public DischAsmFormatProvider(
		IAsmProjectSource source,
		IReadOnlyDictionary<string, int>? labelAddresses = null,
		IReadOnlyDictionary<string, int>? ramValueAddresses = null,
		List<RomValue>? romValues = null)
	{
		_source = source;
		_romValues = romValues;
		_documents = new Dictionary<string, DischSourceDocument>();
		_labelAddresses = labelAddresses ?? new Dictionary<string, int>();
		_ramValueAddresses = ramValueAddresses ?? new Dictionary<string, int>();
	}

	// ---- Handle factory ----

	public IAsmDataHandle LocateRecord(AsmDataRecord record)
	{
		// Checked before GetDocument so the bank file, which is treated as raw bytes, is never
		// parsed as text or searched for a Symbol.
		if (record.Kind == AsmRecordKind.FullBank)
			return new FullBankHandle(_source, record);
		DischSourceDocument document = GetDocument(record.File);
		// The anchor is resolved when the handle is built. A wrong Symbol or LocalSymbol therefore
		// fails here, not on the first read or write.
		int lineIndex = ResolveStartLine(document, record);
		// Any kind not listed here throws NotSupportedException, naming both the kind and the
		// record.
		return record.Kind switch
		{
			AsmRecordKind.Incbin => new IncbinHandle(_source, document, lineIndex, record),
			AsmRecordKind.Table => new TableHandle(_source, document, record.File, lineIndex, record),
			AsmRecordKind.OpVal => new OpValHandle(_source, document, record.File, lineIndex, GetConstants()),
			AsmRecordKind.LabelTable => new LabelTableHandle(_source, document, record.File, lineIndex, record, _labelAddresses),
			AsmRecordKind.SymbolOffsetTable => new SymbolOffsetTableHandle(_source, document, record.File, lineIndex, record, ResolveBaseAddress(record), ResolveOffsetFormat(record)),
			AsmRecordKind.SpriteRamValue => new RamValueHandle(_source, document, record.File, lineIndex, record, _ramValueAddresses),
			AsmRecordKind.SpriteSpecial => new FanfareToggleHandle(_source, document, record.File, lineIndex),
			AsmRecordKind.InstructionToggle => new InstructionToggleHandle(_source, document, record.File, lineIndex, record),
			AsmRecordKind.SplitAddressTable => new SplitAddressTableHandle(_source, document, record.File, lineIndex, ResolveHiStartLine(document, record), record),
			_ => throw new NotSupportedException($"AsmRecordKind.{record.Kind} isn't implemented yet (record '{record.Name}')."),
		};
	}

	/// <summary>
	/// Finds the line a record's data starts on: from the file start, or from a top-level label,
	/// optionally narrowed to a local label below it, then optionally stepped forward by
	/// InstructionOffset.
	/// </summary>
	private static int ResolveStartLine(DischSourceDocument document, AsmDataRecord record)
	{
		// This path ignores Symbol and LocalSymbol and counts InstructionOffset instructions from
		// the start of the file, with -1 as the starting line.
		if (record.AnchorAtFileStart)
			return document.FindInstructionLine(-1, record.InstructionOffset);
		if (record.Symbol is null)
			throw new InvalidOperationException($"Record '{record.Name}' (Kind={record.Kind}) has no Symbol to anchor to.");
		int topLevelLine = document.FindTopLevelLabel(record.Symbol);
		// .Local (nested) labels are declared under an enclosing top-level label;
		// LocalSymbol names them so the walk can find the right one.
		if (record.LocalSymbol is not null)
			topLevelLine = document.FindLocalLabel(topLevelLine, record.LocalSymbol);
		// An offset of 0 means the label line itself. Going by ResolveHiStartLine, an offset of 1
		// is the first instruction under the label, so an offset of 2 lands on the second.
		return record.InstructionOffset == 0
			? topLevelLine
			: document.FindInstructionLine(topLevelLine, record.InstructionOffset);
	}

	/// <summary>
	/// The hi half ignores the record's InstructionOffset and LocalSymbol; only HiSymbol places it.
	/// </summary>
	private static int ResolveHiStartLine(DischSourceDocument document, AsmDataRecord record)
	{
		string hiSymbol = record.HiSymbol ?? throw new InvalidOperationException($"Record '{record.Name}' is Kind=SplitAddressTable but has no HiSymbol.");
		// The hi half is the first instruction under its own top-level label, so an
		// independent anchor lookup is all it takes.
		return document.FindInstructionLine(document.FindTopLevelLabel(hiSymbol), 1);
	}

	/// <summary>
	/// BaseAddressValue names a RomValue; its offset becomes the fixed base that
	/// SymbolOffsetTableHandle measures every distance from.
	/// </summary>
	private int ResolveBaseAddress(AsmDataRecord record)
	{
		string name = record.BaseAddressValue ?? throw new InvalidOperationException($"Record '{record.Name}' is Kind=SymbolOffsetTable but has no BaseAddressValue.");
		if (_romValues is null)
			throw new InvalidOperationException($"Record '{record.Name}' needs RomValues to resolve '{name}', but none were supplied.");
		return _romValues.GetOffset(name);
	}

	/// <summary>
	/// Fills each "{name}" placeholder with that RomValue's Value, formatted with the invariant
	/// culture, so "{Base}+{index}" keeps "+{index}" and swaps in Base's value. A null OffsetFormat
	/// passes through unchanged.
	/// </summary>
	private string? ResolveOffsetFormat(AsmDataRecord record)
	{
		if (record.OffsetFormat is null)
			return null;
		return PlaceholderPattern.Replace(record.OffsetFormat, match =>
		{
			string name = match.Groups[1].Value;
			// "{index}" is kept verbatim and reaches the handle still unresolved.
			if (name == "index")
				return match.Value;
			// The first RomValue with exactly this name wins. A null _romValues also yields null
			// here and leads to the throw below.
			RomValue? romValue = _romValues?.FirstOrDefault(v => v.Name == name);
			if (romValue is null)
				throw new InvalidOperationException($"Record '{record.Name}': OffsetFormat placeholder '{{{name}}}' doesn't name a known RomValue.");
			return romValue.Value.ToString(CultureInfo.InvariantCulture);
		});
	}

	/// <summary>
	/// The first call for a file reads and parses it; later calls return that same instance,
	/// including any unsaved in-memory edits.
	/// </summary>
	private DischSourceDocument GetDocument(string file)
	{
		if (!_documents.TryGetValue(file, out DischSourceDocument? document))
			_documents[file] = document = DischSourceDocument.Parse(_source.ReadText(file));
		return document;
	}

	private IReadOnlyDictionary<string, int> GetConstants()
	{
		return _constants ??= DischConstantsTable.Parse(_source.ReadText(ConstantsFile));
	}

	/// <summary>
	/// Checks nothing unless both ElementCount and ElementSize are set. With a count of 4 and a
	/// size of 2, exactly 8 bytes must be found.
	/// </summary>
	private static void ValidateLength(AsmDataRecord record, int actualLength)
	{
		if (record.ElementCount is not { } count || record.ElementSize is not { } size)
			return;
		int expected = count * size;
		if (actualLength != expected)
			throw new InvalidOperationException($"Record '{record.Name}': expected {expected} bytes (ElementCount {count} * ElementSize {size}) but found {actualLength}.");
	}

	/// <summary>
	/// The record's line names an external binary file; the bytes live in that file, not in the
	/// assembly text.
	/// </summary>
	private sealed class IncbinHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private int _lineIndex;
		private AsmDataRecord _record;

		public IncbinHandle(IAsmProjectSource source, DischSourceDocument document, int lineIndex, AsmDataRecord record)
		{
			_source = source;
			_document = document;
			_lineIndex = lineIndex;
			_record = record;
		}

		public byte[] ReadBytes()
		{
			// The path is read from the document line on every call rather than kept from
			// construction.
			string path = DischIncbinReader.ReadPath(_document, _lineIndex);
			byte[] fileBytes = _source.ReadBinary(path);
			// Without both count and size, the whole file is the record's value and no slicing
			// happens.
			if (_record.ElementCount is not { } count || _record.ElementSize is not { } size)
			{
				ValidateLength(_record, fileBytes.Length);
				return fileBytes;
			}
			// With ByteOffset 0x10, count 8 and size 2, this takes 16 bytes, 0x10 through 0x1F, so
			// the file must be at least 0x20 bytes long.
			int expected = count * size;
			if (_record.ByteOffset + expected > fileBytes.Length)
				throw new InvalidOperationException($"Record '{_record.Name}': ByteOffset {_record.ByteOffset} + {expected} bytes exceeds file length {fileBytes.Length}.");
			byte[] slice = new byte[expected];
			Array.Copy(fileBytes, _record.ByteOffset, slice, 0, expected);
			return slice;
		}

		/// <summary>
		/// Either replaces the whole file or patches only this record's window inside it, mirroring
		/// how ReadBytes decided between the whole file and a slice.
		/// </summary>
		public void WriteBytes(byte[] value)
		{
			string path = DischIncbinReader.ReadPath(_document, _lineIndex);
			if (_record.ElementCount is not { } count || _record.ElementSize is not { } size)
			{
				ValidateLength(_record, value.Length);
				_source.WriteBinary(path, value);
				return;
			}
			int expected = count * size;
			if (value.Length != expected)
				throw new ArgumentException($"Record '{_record.Name}' expects {expected} bytes, got {value.Length}.", nameof(value));
			// Read, modify, write: bytes outside [ByteOffset, ByteOffset+expected) are written
			// back unchanged.
			byte[] fileBytes = _source.ReadBinary(path);
			if (_record.ByteOffset + expected > fileBytes.Length)
				throw new InvalidOperationException($"Record '{_record.Name}': ByteOffset {_record.ByteOffset} + {expected} bytes exceeds file length {fileBytes.Length}.");
			Array.Copy(value, 0, fileBytes, _record.ByteOffset, expected);
			_source.WriteBinary(path, fileBytes);
		}
	}

	/// <summary>
	/// Exposes the data directives under a label as a flat byte array of ElementSize-wide elements,
	/// optionally sliced by ByteOffset and ElementCount.
	/// </summary>
	private sealed class TableHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private AsmDataRecord _record;

		public TableHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, AsmDataRecord record)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_record = record;
		}

		public byte[] ReadBytes()
		{
			// Both read and write need ElementSize, because the table reader and writer are given
			// it to decode and encode the directives.
			if (_record.ElementSize is not { } size)
				throw new InvalidOperationException($"Record '{_record.Name}' is Kind=Table but has no ElementSize.");
			// ByteOffset is scoped to this table's own label block, not to the file,
			// so it has to be applied here rather than being left to the caller.
			byte[] tableBytes = DischTableReader.ReadBytes(_document, _lineIndex, size);
			// With no ElementCount, the whole table under the label is the value, and ByteOffset
			// is not applied.
			if (_record.ElementCount is not { } count)
			{
				ValidateLength(_record, tableBytes.Length);
				return tableBytes;
			}
			int length = count * size;
			// With ByteOffset 4, count 3 and size 2, this copies table bytes 4 through 9, so the
			// table must be at least 10 bytes long.
			if (_record.ByteOffset + length > tableBytes.Length)
				throw new InvalidOperationException($"Record '{_record.Name}': ByteOffset {_record.ByteOffset} + {length} bytes exceeds table length {tableBytes.Length}.");
			byte[] slice = new byte[length];
			Array.Copy(tableBytes, _record.ByteOffset, slice, 0, length);
			return slice;
		}

		public void WriteBytes(byte[] value)
		{
			if (_record.ElementSize is not { } size)
				throw new InvalidOperationException($"Record '{_record.Name}' is Kind=Table but has no ElementSize.");
			if (_record.ElementCount is not { } count)
			{
				ValidateLength(_record, value.Length);
				DischTableWriter.WriteBytes(_document, _lineIndex, size, value);
				// Serializes the whole shared document, so edits that other handles made to the
				// same file go out in this write too.
				_source.WriteText(_file, _document.Serialize());
				return;
			}
			// A fixed element count may be one of several slices of the same table at
			// disjoint ByteOffsets, so patch just this record's own
			// [ByteOffset, ByteOffset+size*count) window into the existing table in place,
			// carrying every other element forward exactly as it already is.
			int expected = count * size;
			if (value.Length != expected)
				throw new ArgumentException($"Record '{_record.Name}' expects {expected} bytes, got {value.Length}.", nameof(value));
			// Decoding the current table from the in-memory document keeps the other slices' bytes
			// as they stand before this window is overwritten.
			byte[] tableBytes = DischTableReader.ReadBytes(_document, _lineIndex, size);
			if (_record.ByteOffset + expected > tableBytes.Length)
				throw new InvalidOperationException($"Record '{_record.Name}': ByteOffset {_record.ByteOffset} + {expected} bytes exceeds table length {tableBytes.Length}.");
			Array.Copy(value, 0, tableBytes, _record.ByteOffset, expected);
			DischTableWriter.WriteBytes(_document, _lineIndex, size, tableBytes);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// Handles a single operand whose value may be written as a name from the constants table.
	/// </summary>
	private sealed class OpValHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private IReadOnlyDictionary<string, int> _constants;

		public OpValHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, IReadOnlyDictionary<string, int> constants)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_constants = constants;
		}

		/// <summary>
		/// The cast keeps the low 8 bits in the default unchecked context, so 0x1FF becomes 0xFF.
		/// </summary>
		public byte[] ReadBytes() => [(byte)DischOpValReader.Read(_document, _lineIndex, _constants)];

		public void WriteBytes(byte[] value)
		{
			if (value.Length != 1)
				throw new ArgumentException("OpVal is single-byte only.", nameof(value));
			// The reader builds the replacement text; the document line is swapped afterward, and
			// only then is the file saved.
			string newLine = DischOpValReader.WriteLine(_document, _lineIndex, value[0]);
			_document.ReplaceLine(_lineIndex, newLine);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// Each element is a label name in the source; its bytes are that label's address from
	/// _labelAddresses.
	/// </summary>
	private sealed class LabelTableHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private AsmDataRecord _record;
		private IReadOnlyDictionary<string, int> _labelAddresses;

		public LabelTableHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, AsmDataRecord record, IReadOnlyDictionary<string, int> labelAddresses)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_record = record;
			_labelAddresses = labelAddresses;
		}

		public byte[] ReadBytes()
		{
			if (_record.ElementSize is not { } size)
				throw new InvalidOperationException($"Record '{_record.Name}' is Kind=LabelTable but has no ElementSize.");
			List<string> labels = DischLabelTableReader.ReadLabels(_document, _lineIndex, size);
			// LabelTable is owned whole: ByteOffset/ElementCount slicing isn't applied here.
			DischAsmFormatProvider.ValidateLength(_record, labels.Count * size);
			byte[] bytes = new byte[labels.Count * size];
			for (int i = 0; i < labels.Count; i++)
			{
				if (!_labelAddresses.TryGetValue(labels[i], out int address))
					throw new InvalidOperationException($"Record '{_record.Name}': no known address for label '{labels[i]}' (element {i}) - add/fix its bankaddr= in Name.dialogue.");
				// With size 2, address 0x4A3C becomes 3C 4A; with size 3, a third byte of 00
				// follows.
				for (int b = 0; b < size; b++)
					bytes[(i * size) + b] = (byte)((address >> (8 * b)) & 0xFF);
			}
			return bytes;
		}

		public void WriteBytes(byte[] value)
		{
			if (_record.ElementSize is not { } size)
				throw new InvalidOperationException($"Record '{_record.Name}' is Kind=LabelTable but has no ElementSize.");
			ValidateLength(_record, value.Length);
			// Inverts the label map. TryAdd keeps the first label enumerated for each address, so
			// when two labels share an address, the dictionary's enumeration order decides which
			// one is written.
			var labelsByAddress = new Dictionary<int, string>();
			foreach (KeyValuePair<string, int> entry in _labelAddresses)
				labelsByAddress.TryAdd(entry.Value, entry.Key);
			// Integer division, so if no length check applies and the length is not a multiple of
			// size, the trailing partial element is dropped.
			string[] labels = new string[value.Length / size];
			for (int i = 0; i < labels.Length; i++)
			{
				int address = 0;
				for (int b = 0; b < size; b++)
					address |= value[(i * size) + b] << (8 * b);
				if (!labelsByAddress.TryGetValue(address, out string? label))
					throw new InvalidOperationException($"Record '{_record.Name}': no known label for address 0x{address:X} (element {i}) - it must exist as a bankaddr= in Name.dialogue before it can be written here.");
				labels[i] = label;
			}
			// Rewrites the label names in place. Addresses never become numeric literals; an
			// address with no label throws above.
			DischLabelTableWriter.WriteLabels(_document, _lineIndex, size, labels);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// A whole table of addresses, each stored as an assembler-computed distance from a
	/// base label rather than as an absolute address. Same label-per-element shape as
	/// LabelTable, plus the fixed base address every distance is measured from.
	/// </summary>
	private sealed class SymbolOffsetTableHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private AsmDataRecord _record;
		private int _baseAddress;
		private string? _offsetFormat;

		public SymbolOffsetTableHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, AsmDataRecord record, int baseAddress, string? offsetFormat)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_record = record;
			_baseAddress = baseAddress;
			_offsetFormat = offsetFormat;
		}

		/// <summary>
		/// These throw on each access, so a missing BaseLabel or ElementSize surfaces on the first
		/// read or write, not when the handle is created.
		/// </summary>
		private string BaseLabel => _record.BaseLabel ?? throw new InvalidOperationException($"Record '{_record.Name}' is Kind=SymbolOffsetTable but has no BaseLabel.");
		private int ElementSize => _record.ElementSize ?? throw new InvalidOperationException($"Record '{_record.Name}' is Kind=SymbolOffsetTable but has no ElementSize.");

		public byte[] ReadBytes()
		{
			int size = ElementSize;
			// The base label and base address let the reader turn each stored distance back into
			// an absolute address.
			List<int> addresses = DischSymbolOffsetTable.ReadAddresses(_document, _lineIndex, size, BaseLabel, _baseAddress);
			// Owned whole, like LabelTable: ByteOffset/ElementCount slicing isn't applied here.
			DischAsmFormatProvider.ValidateLength(_record, addresses.Count * size);
			byte[] bytes = new byte[addresses.Count * size];
			for (int i = 0; i < addresses.Count; i++)
				for (int b = 0; b < size; b++)
					bytes[(i * size) + b] = (byte)((addresses[i] >> (8 * b)) & 0xFF);
			return bytes;
		}

		public void WriteBytes(byte[] value)
		{
			int size = ElementSize;
			DischAsmFormatProvider.ValidateLength(_record, value.Length);
			// The new array starts at zero, so OR-ing each shifted byte builds the full
			// little-endian value.
			var addresses = new int[value.Length / size];
			for (int i = 0; i < addresses.Length; i++)
				for (int b = 0; b < size; b++)
					addresses[i] |= value[(i * size) + b] << (8 * b);
			// The offset format still holds any "{index}" placeholder and may be null.
			DischSymbolOffsetTable.WriteAddresses(_document, _lineIndex, size, BaseLabel, _baseAddress, addresses, _offsetFormat);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// The operand is a RAM symbol name; the two bytes are that symbol's address, low byte first.
	/// </summary>
	private sealed class RamValueHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private AsmDataRecord _record;
		private IReadOnlyDictionary<string, int> _ramValueAddresses;

		public RamValueHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, AsmDataRecord record, IReadOnlyDictionary<string, int> ramValueAddresses)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_record = record;
			_ramValueAddresses = ramValueAddresses;
		}

		public byte[] ReadBytes()
		{
			string symbol = DischRamOperandReader.ReadSymbol(_document, _lineIndex);
			if (!_ramValueAddresses.TryGetValue(symbol, out int address))
				throw new InvalidOperationException($"Record '{_record.Name}': no known RAM address for symbol '{symbol}' - add it to ProjectData.RamValues.");
			// Only the low 16 bits are kept: 0xC0A5 becomes A5 C0.
			return [(byte)(address & 0xFF), (byte)((address >> 8) & 0xFF)];
		}

		public void WriteBytes(byte[] value)
		{
			if (value.Length != 2)
				throw new ArgumentException("SpriteRamValue is 2 bytes (a RAM address) only.", nameof(value));
			int address = value[0] | (value[1] << 8);
			string? symbol = null;
			// A linear scan; when several symbols share an address, the first one enumerated is
			// written.
			foreach (KeyValuePair<string, int> entry in _ramValueAddresses)
				if (entry.Value == address)
				{
					symbol = entry.Key;
					break;
				}
			if (symbol is null)
				throw new InvalidOperationException($"Record '{_record.Name}': no known RAM symbol for address 0x{address:X} - it must exist in ProjectData.RamValues before it can be written here.");
			string newLine = DischRamOperandReader.WriteLine(_document, _lineIndex, symbol);
			_document.ReplaceLine(_lineIndex, newLine);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// Built for SpriteSpecial records; reads and writes one 16-bit value on a single line.
	/// </summary>
	private sealed class FanfareToggleHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;

		public FanfareToggleHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
		}

		public byte[] ReadBytes()
		{
			int address = DischFanfareToggleReader.Read(_document, _lineIndex);
			return [(byte)(address & 0xFF), (byte)((address >> 8) & 0xFF)];
		}

		public void WriteBytes(byte[] value)
		{
			if (value.Length != 2)
				throw new ArgumentException("Fanfare toggle is 2 bytes only.", nameof(value));
			// Rebuilds the 16-bit value little-endian: bytes A5 C0 give 0xC0A5.
			int address = value[0] | (value[1] << 8);
			string newLine = DischFanfareToggleReader.WriteLine(_document, _lineIndex, address);
			_document.ReplaceLine(_lineIndex, newLine);
			_source.WriteText(_file, _document.Serialize());
		}
	}

	/// <summary>
	/// Reads/writes a <see cref="AsmRecordKind.InstructionToggle"/> record's one 16-bit
	/// operand, interpreted against the record's ToggleOnText literal and ToggleOnValue.
	/// </summary>
	private sealed class InstructionToggleHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _lineIndex;
		private AsmDataRecord _record;

		public InstructionToggleHandle(IAsmProjectSource source, DischSourceDocument document, string file, int lineIndex, AsmDataRecord record)
		{
			_source = source;
			_document = document;
			_file = file;
			_lineIndex = lineIndex;
			_record = record;
		}

		public byte[] ReadBytes()
		{
			(string literalText, int constantValue) = GetToggleParams();
			// ToggleOnText and ToggleOnValue go to the reader, which turns the line into the
			// 16-bit value.
			int value = DischInstructionToggleReader.Read(_document, _lineIndex, literalText, constantValue);
			return [(byte)(value & 0xFF), (byte)((value >> 8) & 0xFF)];
		}

		public void WriteBytes(byte[] value)
		{
			if (value.Length != 2)
				throw new ArgumentException("InstructionToggle is 2 bytes only.", nameof(value));
			(string literalText, int constantValue) = GetToggleParams();
			int intValue = value[0] | (value[1] << 8);
			string newLine = DischInstructionToggleReader.WriteLine(_document, _lineIndex, intValue, literalText, constantValue);
			_document.ReplaceLine(_lineIndex, newLine);
			_source.WriteText(_file, _document.Serialize());
		}

		/// <summary>
		/// Validated on every read and write rather than at construction, so a record missing
		/// either field fails only when it is used.
		/// </summary>
		private (string literalText, int constantValue) GetToggleParams()
		{
			string literalText = _record.ToggleOnText ?? throw new InvalidOperationException($"Record '{_record.Name}' is Kind=InstructionToggle but has no ToggleOnText.");
			int constantValue = _record.ToggleOnValue ?? throw new InvalidOperationException($"Record '{_record.Name}' is Kind=InstructionToggle but has no ToggleOnValue.");
			return (literalText, constantValue);
		}
	}

	/// <summary>
	/// Reads/writes a <see cref="AsmRecordKind.SplitAddressTable"/> record - a list of
	/// addresses whose lo and hi halves are spread across two separate label blocks in the
	/// same file (see <see cref="AsmDataRecord.HiSymbol"/>). The table is owned whole:
	/// ByteOffset/ElementCount slicing isn't applied here.
	/// </summary>
	private sealed class SplitAddressTableHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private DischSourceDocument _document;
		private string _file;
		private int _loLine;
		private int _hiLine;
		private AsmDataRecord _record;

		public SplitAddressTableHandle(IAsmProjectSource source, DischSourceDocument document, string file, int loLine, int hiLine, AsmDataRecord record)
		{
			_source = source;
			_document = document;
			_file = file;
			_loLine = loLine;
			_hiLine = hiLine;
			_record = record;
		}

		public byte[] ReadBytes()
		{
			// Only reading needs ElementCount, through Count; WriteBytes passes no count and hands
			// over the value as given.
			byte[] bytes = DischSplitAddressTable.ReadBytes(_document, _loLine, _hiLine, Count);
			DischAsmFormatProvider.ValidateLength(_record, bytes.Length);
			return bytes;
		}

		public void WriteBytes(byte[] value)
		{
			DischAsmFormatProvider.ValidateLength(_record, value.Length);
			// The lo and hi blocks are updated in the same in-memory document and saved in one
			// write.
			DischSplitAddressTable.WriteBytes(_document, _loLine, _hiLine, value);
			_source.WriteText(_file, _document.Serialize());
		}

		private int Count => _record.ElementCount ?? throw new InvalidOperationException($"Record '{_record.Name}' is Kind=SplitAddressTable but has no ElementCount.");
	}

	/// <summary>
	/// Raw-binary read/write of a whole ROM bank file, as one byte blob - no disassembly, no
	/// encoding. Used by <see cref="AsmDataRecord"/>s with <see cref="AsmRecordKind.FullBank"/>,
	/// which own every byte of their <see cref="AsmDataRecord.File"/>. Reads and writes go
	/// through the shared <see cref="IAsmProjectSource"/>, so an in-memory source serves them too.
	/// </summary>
	private sealed class FullBankHandle : IAsmDataHandle
	{
		private IAsmProjectSource _source;
		private AsmDataRecord _record;

		public FullBankHandle(IAsmProjectSource source, AsmDataRecord record)
		{
			_source = source;
			_record = record;
		}

		/// <summary>
		/// No length check: the bytes come back as stored, and a write replaces the file with
		/// exactly the given array.
		/// </summary>
		public byte[] ReadBytes() => _source.ReadBinary(_record.File);

		public void WriteBytes(byte[] value) => _source.WriteBinary(_record.File, value);
	}
}
