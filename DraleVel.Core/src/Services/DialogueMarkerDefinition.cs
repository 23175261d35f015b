/*
 * Groups a marker's value width, hardcoded-only flag and option source.
 */
using DraleVel.Types;

namespace DraleVel.Services;

public sealed record DialogueMarkerDefinition(
    DialogueValueWidth Width,
    bool HardcodedOnly,
    DialogueOptionSource Source);
