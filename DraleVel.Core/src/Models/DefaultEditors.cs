/*
 * Builds the fixed list of fifteen editors, each with an internal name, a display name, an icon
 * URI and a tooltip, in a set order. Icon paths come from a helper that puts the same avares base
 * folder used by DefaultIconPath in front of a file name. The list is sized to fifteen and then
 * filled through a span over its backing array, so every slot from 0 to 14 must be assigned or it
 * stays null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DraleVel.Types;

namespace DraleVel.Models;

public static class DefaultEditors
{
    /// <summary>
    /// avares URI into the DraleVel.Features assembly, so the icon must be bundled as a resource
    /// of that assembly.
    /// </summary>
    public const string DefaultIconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-pencil-filled.svg";

    /// <summary>
    /// Only joins strings: Icon("iconmonstr-speech-bubble-19.svg") yields the base folder followed
    /// by that name. The base folder is written out again in DefaultIconPath, so moving the icons
    /// means editing both.
    /// </summary>
    private static string Icon(string fileName) => "avares://DraleVel.Features/Assets/Icons/" + fileName;

    public static List<Editor> CreateDefaults()
    {
        // Capacity and count must both be fifteen. Adding an editor means raising both numbers and
        // assigning the new slot; writing span[15] without that throws IndexOutOfRangeException.
        List<Editor> list = new(15);
        CollectionsMarshal.SetCount(list, 15);
        // The span writes straight into the list's backing array and is valid only while the list
        // is not resized.
        Span<Editor> span = CollectionsMarshal.AsSpan(list);

        // The slot index sets the editor's position in the returned list. Name holds the same
        // lowercase strings, such as "classes", that DefaultEditorSettings uses as EditorName
        // values.
        span[0] = new Editor
        {
            Name = "classes",
            DisplayName = "Classes",
            IconPath = Icon("game-icons-darkzaitzev-ninja-heroic-stance.svg"),
            Tooltip = "Edit class stats and graphics",
        };
        span[1] = new Editor
        {
            Name = "armor",
            DisplayName = "Armor",
            IconPath = Icon("game-icons-lorc-visored-helm.svg"),
            Tooltip = "Edit armor attributes, prices, and settings",
        };
        span[2] = new Editor
        {
            Name = "weapons",
            DisplayName = "Weapons",
            IconPath = Icon("game-icons-lorc-broadsword.svg"),
            Tooltip = "Edit weapon attributes, prices, graphics, and settings",
        };
        span[3] = new Editor
        {
            Name = "magic",
            DisplayName = "Magic",
            IconPath = Icon("game-icons-delapouite-spell-book.svg"),
            Tooltip = "Edit magic stats, users, and effects",
        };
        span[4] = new Editor
        {
            Name = "attacks",
            DisplayName = "Special Attacks",
            IconPath = Icon("game-icons-delapouite-lightning-flame.svg"),
            Tooltip = "Edit attacks used exclusively by enemies",
        };
        span[5] = new Editor
        {
            Name = "shops",
            DisplayName = "Shops",
            IconPath = Icon("game-icons-delapouite-shop.svg"),
            Tooltip = "Edit shop prices and inventory",
        };
        span[6] = new Editor
        {
            Name = "battles",
            DisplayName = "Battles",
            IconPath = Icon("game-icons-caro-asercion-tarot-15-the-devil.svg"),
            Tooltip = "Edit battle formations, enemies, graphics, and palettes",
        };
        span[7] = new Editor
        {
            Name = "enemies",
            DisplayName = "Enemies",
            IconPath = Icon("game-icons-lorc-imp-laugh.svg"),
            Tooltip = "Edit enemies stats and attack patterns",
        };
        span[8] = new Editor
        {
            Name = "text",
            DisplayName = "Text",
            IconPath = Icon("iconmonstr-speech-bubble-19.svg"),
            Tooltip = "Edit various types of in-game text",
        };
        span[9] = new Editor
        {
            Name = "spritedialogue",
            DisplayName = "Sprite Dialogue",
            IconPath = Icon("game-icons-delapouite-discussion.svg"),
            Tooltip = "Edit sprite handlers and events",
        };
        span[10] = new Editor
        {
            Name = "startingitems",
            DisplayName = "Starting Items",
            IconPath = Icon("game-icons-caro-asercion-round-potion.svg"),
            Tooltip = "Edit starting items and events for a new game",
        };
        span[11] = new Editor
        {
            Name = "partysetup",
            DisplayName = "Party Setup",
            IconPath = Icon("game-icons-lorc-knapsack.svg"),
            Tooltip = "Edit the new game party options",
        };
        span[12] = new Editor
        {
            Name = "graphics",
            DisplayName = "Graphics",
            IconPath = Icon("game-icons-delapouite-palette.svg"),
            Tooltip = "Edit the font, window frames, and other shared graphics",
        };
        span[13] = new Editor
        {
            Name = "worldmap",
            DisplayName = "World Map",
            IconPath = Icon("game-icons-lorc-treasure-map.svg"),
            Tooltip = "Edit features and layout of the world map",
        };
        // The last slot; the span's length is exactly fifteen, so this is the highest index that
        // can be assigned.
        span[14] = new Editor
        {
            Name = "localmaps",
            DisplayName = "Local Maps",
            IconPath = Icon("game-icons-delapouite-village.svg"),
            Tooltip = "Edit features and layout of local maps",
        };

        // The returned list holds fifteen non-null editors in slot order.
        return list;
    }
}
