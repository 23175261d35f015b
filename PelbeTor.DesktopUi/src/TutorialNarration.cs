/*
 * Holds a tutorial's narration engine name and two optional yes/no flags.
 */
namespace PelbeTor.DesktopUi;

public sealed record TutorialNarration(
    string Engine,
    bool? Offline,
    bool? SyntheticVoice
);
