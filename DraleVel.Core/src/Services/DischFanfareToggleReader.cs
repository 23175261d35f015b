namespace DraleVel.Services;

/// <summary>
/// The victory-fanfare toggle: <c>INC dlgsfx</c> when on, or <c>.BYTE $EA,$EA</c> (two NOPs) when
/// off. Delegates to <see cref="DischInstructionToggleReader"/>.
/// </summary>
public static class DischFanfareToggleReader
{
    /// <summary>
    /// Compared case-insensitively after comment stripping and trimming, so a different inner
    /// spacing is not recognised as on.
    /// </summary>
    private const string OnText = "INC dlgsfx";
    /// <summary>
    /// Read returns this for the on form, and WriteLine writes OnText only when given exactly this
    /// value.
    /// </summary>
    private const int OnValue = 0x7DE6;

    public static int Read(DischSourceDocument document, int lineIndex) =>
        DischInstructionToggleReader.Read(document, lineIndex, OnText, OnValue);

    /// <returns><see cref="DischLine.Text"/> for <paramref name="lineIndex"/> with its instruction code
    /// replaced - the leading indentation and any trailing <c>; comment</c> preserved.</returns>
    public static string WriteLine(DischSourceDocument document, int lineIndex, int newValue) =>
        DischInstructionToggleReader.WriteLine(document, lineIndex, newValue, OnText, OnValue);
}
