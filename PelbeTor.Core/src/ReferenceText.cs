/*
 * Chooses between a Spanish and an English string by the current UI language.
 */
namespace PelbeTor.Core;

public static class ReferenceText
{
    public static string Pick(string es, string en) => UiText.Language == "es" ? es : en;
}
