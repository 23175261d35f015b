/*
 * Describes a screen built from a nametable plus optional font tiles, attribute data and named
 * tile placements, and lists the save targets that writing it touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

public sealed record GraphicScreen
{
    public required string NametableOffsetName { get; init; }
    public required string NametableSaveTarget { get; init; }
    public string? FontChrOffsetName { get; init; }
    public IReadOnlyList<GraphicTilePlacement>? Placements { get; init; }
    public string? StoryAttributeOffsetName { get; init; }
    public string? StoryAttributeSaveTarget { get; init; }

    public IEnumerable<string> SaveTargets
    {
        get
        {
            // The nametable target comes first, then the attribute target if set, then each
            // placement's target in order; duplicates are kept here.
            var targets = new List<string> { NametableSaveTarget };
            if (StoryAttributeSaveTarget is not null)
            {
                targets.Add(StoryAttributeSaveTarget);
            }
            targets.AddRange(Placements?.Select(p => p.SaveTarget) ?? Array.Empty<string>());
            return targets;
        }
    }
}
