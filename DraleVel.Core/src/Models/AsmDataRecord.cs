namespace DraleVel.Models;

/// <summary>
/// Defines a single named data value within an ASM (vanilla program) resource.
/// The field is read from and written to the program's <c>.bin</c> byte stream
/// at the byte offset (and optional bit range) identified by <see cref="Symbol"/>.
///
/// For bit-field entries, <see cref="LocalSymbol"/> and <see cref="ElementSize"/>
/// must each be non-null and non-zero, and the resource must have Skip containing
/// two entries, each compiled from assembly that defines both symbols as byte-level labels
/// (not equ constants) bracketing the fields region.
/// </summary>
public class AsmDataRecord
{
    /// <summary>Display name shown in the editor (e.g. "Soft healing spell power").</summary>
    public required string Name { get; set; }

    /// <summary>
    /// Optional target location within the binary.
    /// Exactly one of <see cref="Symbol"/> or <see cref="RomTarget"/> must be non-null.
    /// </summary>
    public string? RomTarget { get; set; }

    /// <summary>
    /// Controls how the entry appears in the editor:
    /// <see cref="AsmRecordKind.Number"/>, <see cref="AsmRecordKind.NumberArray"/>,
    /// <see cref="AsmRecordKind.DialogueTextArray"/>, <see cref="AsmRecordKind.Routine"/>,
    /// <see cref="AsmRecordKind.Toggle"/>, <see cref="AsmRecordKind.FixedList"/>,
    /// <see cref="AsmRecordKind.TextBlock"/>, or <see cref="AsmRecordKind.NumberPair"/>.
    /// </summary>
    public required AsmRecordKind Kind { get; set; }

    /// <summary>
    /// File override (bare filename, no slashes) in ANY standalone Resources subdirectory.
    /// </summary>
    public required string File { get; set; }

    /// <summary>
    /// IL2ASM symbol name to use as the byte offset within the file. For array entries this is the base symbol, which may be an <c>equ</c>
    /// constant (e.g. <c>SpellInstrStart</c>) or a byte-level label (e.g. <c>original_hit_magnitude</c>).
    /// For bit-field entries: used as the start-of-bits anchor that <see cref="LocalSymbol"/> must be locally
    /// nearest before.
    /// Exactly one of <see cref="Symbol"/> or <see cref="RomTarget"/> must be non-null.
    /// </summary>
    public string? Symbol { get; set; }

    /// <summary>
    /// IL2ASM byte-level label defined immediately after the bit-field data in the same .skip block.
    /// If <see cref="LocalSymbol"/> is nearest before <see cref="Symbol"/> (locally), the bits are inverted;
    /// otherwise <see cref="Symbol"/> is nearest before <see cref="LocalSymbol"/> and the bits are non-inverted.
    /// Requires <see cref="ElementSize"/>.
    /// </summary>
    public string? LocalSymbol { get; set; }

    /// <summary>
    /// Size in bytes of each array element.
    /// Required (non-null) for <see cref="AsmRecordKind.NumberArray"/> and <see cref="AsmRecordKind.DialogueTextArray"/>;
    /// for bit-field entries, must be non-null and non-zero;
    /// otherwise null.
    /// </summary>
    public int? ElementSize { get; set; }

    /// <summary>
    /// Number of array elements to read/write. Required for <see cref="AsmRecordKind.NumberArray"/> and
    /// <see cref="AsmRecordKind.DialogueTextArray"/>; otherwise null.
    /// </summary>
    public int? ElementCount { get; set; }

    /// <summary>Byte offset of the first element relative to the start of the file. <c>0</c> for non-array entries.</summary>
    public int ByteOffset { get; set; }

    /// <summary>
    /// Name of the dialogue routine to show in the editor when <see cref="Kind"/> is
    /// <see cref="AsmRecordKind.Routine"/>. Null for non-routine entries.
    /// </summary>
    public string? DialogueRoutine { get; set; }

    /// <summary>
    /// Explicit byte offset within the file where the dialogue routine starts. When set AND
    /// <see cref="DialogueRoutine"/> is non-null AND <see cref="Kind"/> is
    /// <see cref="AsmRecordKind.Routine"/>, this offset is used directly in place of searching
    /// the file for the IL2ASM symbol <see cref="DialogueRoutine"/>.
    /// Ignored for non-Routine kinds and when <see cref="AnchorAtFileStart"/> is <c>true</c>.
    /// Null means "not set" (search by symbol).
    /// </summary>
    public int? DialogueRoutineOffset { get; set; }

    /// <summary>
    /// When <c>true</c>, the dialogue routine for this entry starts at the very beginning of the
    /// containing resource binary (offset <c>0</c>).
    /// <para/>
    /// When set, <see cref="DialogueRoutineOffset"/> and <see cref="Symbol"/> are both ignored (may
    /// be null). Ignored for non-Routine kinds.
    /// </summary>
    public bool AnchorAtFileStart { get; set; }

    /// <summary>
    /// Display label for the ON state when <see cref="Kind"/> is <see cref="AsmRecordKind.Toggle"/>.
    /// Defaults to <c>"ON"</c> in the editor when null. Ignored for other kinds.
    /// </summary>
    public string? ToggleOnText { get; set; }

    /// <summary>
    /// The byte value written when the toggle is set to ON. Defaults to <c>1</c> when null.
    /// Data is considered OFF when its value is anything other than this.
    /// Ignored for other kinds.
    /// </summary>
    public int? ToggleOnValue { get; set; }

    /// <summary>
    /// Number of bytes to skip after reading/writing <c>File[ByteOffset]</c> before reading/writing
    /// the next element (cumulative, starting at 0 for the first element).
    /// Used by array kinds only (i.e. <see cref="AsmRecordKind.NumberArray"/>,
    /// <see cref="AsmRecordKind.DialogueTextArray"/>). May be negative.
    /// Default <c>1</c> preserves contiguous reads.
    /// </summary>
    public int InstructionOffset { get; set; } = 1;

    /// <summary>
    /// Optional and not checked by this record. Like the other strings below, it stays null when a
    /// definition omits it.
    /// </summary>
    public string? HiSymbol { get; set; }

    public string? BaseLabel { get; set; }

    public string? BaseAddressValue { get; set; }

    public string? OffsetFormat { get; set; }

    /// <summary>
    /// Defaults to false, so an entry stays active unless a definition sets this explicitly.
    /// </summary>
    public bool Disabled { get; set; }
}
