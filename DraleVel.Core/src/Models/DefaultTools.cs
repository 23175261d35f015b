using System.Collections.Generic;
using System.Runtime.InteropServices;
using DraleVel.Types;

namespace DraleVel.Models;

public static class DefaultTools
{
    /// <summary>
    /// Because this is a const, its value is copied at compile time into any assembly that reads
    /// it, so changing it means rebuilding those assemblies.
    /// </summary>
    public const string FallbackIconPath =
        "avares://DraleVel.Features/Assets/Icons/iconmonstr-wrench-7.svg";

    /// <summary>
    /// The returned order runs from index 0 "projectsettings" to index 5 "ramvalues"; each call
    /// creates new Tool objects, so callers can change them freely.
    /// </summary>
    public static List<Tool> CreateDefaults()
    {
        List<Tool> defaults = new(6);
        CollectionsMarshal.SetCount(defaults, 6);
        var dest = CollectionsMarshal.AsSpan(defaults);

        dest[0] = new Tool
        {
            Name = "projectsettings",
            DisplayName = "Project Settings",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-control-panel-4.svg",
            Tooltip = "Edit project-specific settings"
        };

        dest[1] = new Tool
        {
            Name = "publish",
            DisplayName = "Publish",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-upload-6.svg",
            Tooltip = "Publish the runnable image to a specific location"
        };

        dest[2] = new Tool
        {
            Name = "run",
            DisplayName = "Run",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-gamepad-1.svg",
            Tooltip = "Run the image in the active external program."
        };

        dest[3] = new Tool
        {
            Name = "labels",
            DisplayName = "Labels",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-tag-17.svg",
            Tooltip = "Edit labels used throughout the app."
        };

        dest[4] = new Tool
        {
            Name = "romvalues",
            DisplayName = "ROM Values",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-cpu-1.svg",
            Tooltip = "Edit ROM values used in the game."
        };

        dest[5] = new Tool
        {
            Name = "ramvalues",
            DisplayName = "RAM Values",
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-ruler-3.svg",
            Tooltip = "Edit RAM values used in the game."
        };

        return defaults;
    }
}
