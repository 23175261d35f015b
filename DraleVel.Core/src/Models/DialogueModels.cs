/*
 * Plain data types: a DialogueRoutine carries a name, bank address, description and list of
 * DialogueElement entries. Each element holds a marker, a routine offset, a parameter index and an
 * editable comment.
 */
using System.Collections.Generic;

namespace DraleVel.Models;

public class DialogueElement
{
    public required string Marker { get; init; }
    public int RoutineOffset { get; init; }
    /// <summary>
    /// Defaults to -1 when an initializer does not set it.
    /// </summary>
    public int ParamIndex { get; init; } = -1;
    public string Comment { get; set; } = "";
}

public class DialogueRoutine
{
    public required string Name { get; init; }
    public int BankAddr { get; init; }
    public string Description { get; init; } = "";
    public List<DialogueElement> Elements { get; init; } = [];
}
