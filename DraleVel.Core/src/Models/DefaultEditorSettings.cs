/*
 * Builds the factory-default settings as a list of entries, one per editor that has settings, each
 * holding typed settings whose values are stored as strings. Three private helpers tag each
 * setting with its kind and turn the value into that string form. For the text editor's
 * per-context DTE flags, both the key and the default come from InGameTextContextExtensions, so
 * those names and values are set there rather than here. Each call builds a fresh list, so a
 * caller can change it without affecting later calls.
 */
using System.Collections.Generic;
using DraleVel.Types;

namespace DraleVel.Models;

/// <summary>
/// Factory for the hardcoded &quot;factory default&quot; values of every editor-specific setting
/// (the same fallback the editors use when no value has been written to settings). Keep this in
/// sync with each editor's <c>Get*Setting</c> calls and the editor's
/// <c>IEditorSettingsSection.ApplyDefaults()</c>.
/// </summary>
public static class DefaultEditorSettings
{
    /// <summary>
    /// Writes lowercase "true" or "false" literally, because bool.ToString() would give "True" or
    /// "False"; this keeps the stored form of every Bool setting the same.
    /// </summary>
    private static EditorSetting Bool(string key, bool value) =>
        new() { Key = key, Kind = EditorSettingKind.Bool, Value = value ? "true" : "false" };

    /// <summary>
    /// Converts with int.ToString() and no format, so Int("ShortTextLength", 50) stores "50". Only
    /// the negative sign depends on the current culture.
    /// </summary>
    private static EditorSetting Int(string key, int value) =>
        new() { Key = key, Kind = EditorSettingKind.Int, Value = value.ToString() };

    /// <summary>
    /// Stores the string as given, with no checking or trimming; for example,
    /// Str("BSelectSquareTint", "#40FF0000") is kept exactly as written.
    /// </summary>
    private static EditorSetting Str(string key, string value) =>
        new() { Key = key, Kind = EditorSettingKind.String, Value = value };

    /// <summary>
    /// One <see cref="EditorSettingsEntry"/> per editor that owns settings, each populated with the
    /// factory default for each setting it owns.
    /// </summary>
    public static List<EditorSettingsEntry> CreateDefaults() =>
    [
        new EditorSettingsEntry
        {
            // Each EditorName appears once in this list and matches a Name in DefaultEditors,
            // while editors such as "armor" or "shops" have no entry at all. Keys are unique only
            // within one entry: both "enemies" and "battles" own a "ViewUsage" key. The "text"
            // entry holds a DTE flag for fifteen contexts, from Items through Credits, plus its
            // own length and CRC settings.
            EditorName = "classes",
            Settings =
            [
                Bool("IgnoreHoldMP1", false),
                Bool("IgnoreHoldMP2", false),
                Bool("IgnoreCapMP1", false),
                Bool("IgnoreCapMP2", false),
                Bool("IgnoreBBMA1", false),
                Bool("IgnoreBBMA2", false),
                Bool("IgnoreInitialMpClassesRange", false),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "enemies",
            Settings =
            [
                Bool("Byte15AsFlags", false),
                Str("Byte15Name", "Attack Elm"),
                Bool("ViewUsage", true),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "battles",
            Settings =
            [
                Bool("ViewUsage", true),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "magic",
            Settings =
            [
                Str("Byte7Name", "Byte 7"),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "text",
            Settings =
            [
                Bool("ShowInGameDialogue", true),
                Int("ShowInGameDialogueLength", 50),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Items), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Items)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Weapons), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Weapons)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Armor), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Armor)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Gold), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Gold)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Magic), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Magic)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Classes), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Classes)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.SpecialAttacks), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.SpecialAttacks)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Enemies), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Enemies)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Dialogue), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Dialogue)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.BattleMessages), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.BattleMessages)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Intro), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Intro)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Shop), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Shop)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.StatusMenu), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.StatusMenu)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Story), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Story)),
                Bool(InGameTextContextExtensions.DteSettingKey(InGameTextContext.Credits), InGameTextContextExtensions.DefaultViewDte(InGameTextContext.Credits)),
                Bool("EnforceCreditsTextCRC", true),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "spritedialogue",
            Settings =
            [
                Bool("ShowActualText", true),
                Int("ShortTextLength", 50),
                Bool("ThrowOnBadSpriteAddr", false),
            ],
        },
        new EditorSettingsEntry
        {
            EditorName = "worldmap",
            Settings =
            [
                Str("BSelectSquareTint", "#40FF0000"),
                Str("BSelectLandTint", "#B0FF0000"),
            ],
        },
    ];
}
