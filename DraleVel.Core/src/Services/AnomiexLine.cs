namespace DraleVel.Services;

/// <summary>
/// One line of a disassembly file: its index and text, the bank address and machine bytes when it holds them,
/// the mnemonic (code) part, the trailing comment, the byte-column text, and the byte width of each token.
/// </summary>
public sealed record AnomiexLine(int Index, string Text, int? BankAddress, byte[]? Bytes, string? MnemonicText, string? Comment, string? ByteColumnText = null, int[]? TokenByteWidths = null);
