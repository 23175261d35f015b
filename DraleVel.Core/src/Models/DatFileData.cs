/*
 * Init-only bundle of labels, a tint variant byte, and nested byte lists for tint tiles and smart
 * tools.
 */
using System.Collections.Generic;
using DraleVel.Types;

namespace DraleVel.Models;

public class DatFileData
{
    public Labels Labels { get; init; } = new();
    public byte TintVariant { get; init; }
    public List<List<byte>> TintTiles { get; init; } = [];
    public List<List<byte>> SmartTools { get; init; } = [];
}
