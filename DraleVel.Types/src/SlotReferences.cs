/*
 * Names the slot kinds as strings and pairs a kind with a name in SlotRef, with shortcuts for
 * building tool and editor slots.
 */
namespace DraleVel.Types;

public static class SlotKinds
{
    public const string Tool = "tool";
    public const string Editor = "editor";
    public const string Serialization = "serialization";
}

public readonly record struct SlotRef(string Kind, string Name)
{
    public static SlotRef Tool(string name) => new(SlotKinds.Tool, name);
    public static SlotRef Editor(string name) => new(SlotKinds.Editor, name);
}
