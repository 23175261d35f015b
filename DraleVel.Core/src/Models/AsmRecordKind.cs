/*
 * Lists twelve kinds of ASM data record; with no explicit values, reordering changes their
 * numbers.
 */
namespace DraleVel.Models
{
    public enum AsmRecordKind
    {
        OpVal,
        Table,
        Incbin,
        FullBank,
        LabelTable,
        SymbolOffsetTable,
        SpriteParam,
        SpriteRamValue,
        SpriteHardcoded,
        SpriteSpecial,
        InstructionToggle,
        SplitAddressTable
    }
}
