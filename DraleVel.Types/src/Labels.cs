using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraleVel.Types;

// The project's name/label lists: a map of origin-key to that origin's list of entity names. Every project has the built-in entity
// origins; mods can add their own origin keys over time. BuiltInKeys is the canonical set of the entity categories the app itself
// knows (DialogueText, WepMag, ...); the parameterless constructor seeds those, so a fresh Labels always has the full set -
// deserializing a project's labels.json restores them too (see OnDeserialized, below).
public class Labels : IJsonOnDeserialized
{
    // The canonical set of entity-category keys the app knows about.
    public static IReadOnlyCollection<string> BuiltInKeys { get; } = new Labels().Categories.Keys;

    /// <summary>
    /// BuiltInKeys reads this same initializer and OnDeserialized restores from it, so adding a key
    /// here is all it takes to make it built in. Each instance gets its own fresh lists.
    /// </summary>
    public Dictionary<string, List<string>> Categories { get; init; } = new()
    {
        ["DialogueText"] = new(), ["WepMag"] = new(), ["AI"] = new(), ["Shop"] = new(),
        ["Battle"] = new(), ["BattlePatternTable"] = new(), ["Backdrop"] = new(),
        ["ONTeleport"] = new(), ["NNTeleport"] = new(), ["NOTeleport"] = new(), ["TreasureChest"] = new(),
        ["Map"] = new(), ["Tileset"] = new(), ["Sprite"] = new(), ["SpriteGraphic"] = new(),
        ["ArmorTypes"] = new(), ["EnemyCategories"] = new(), ["SpecialTile"] = new(), ["Ailments"] = new(),
    };

    /// <summary>
    /// The getter throws KeyNotFoundException for an unknown key. The setter adds or replaces,
    /// which is how a mod origin key gets in.
    /// </summary>
    public List<string> this[string key] { get => Categories[key]; set => Categories[key] = value; }   // e.g. Labels["WepMag"]

    /// <summary>
    /// These return the live lists, so edits through them change Categories. They throw only if a
    /// built-in key has been removed from the public dictionary.
    /// </summary>
    public List<string> DialogueText => Categories["DialogueText"];
    public List<string> WepMag => Categories["WepMag"];
    public List<string> AI => Categories["AI"];
    public List<string> Shop => Categories["Shop"];
    public List<string> Battle => Categories["Battle"];
    public List<string> BattlePatternTable => Categories["BattlePatternTable"];
    public List<string> Backdrop => Categories["Backdrop"];
    public List<string> ONTeleport => Categories["ONTeleport"];
    public List<string> NNTeleport => Categories["NNTeleport"];
    public List<string> NOTeleport => Categories["NOTeleport"];
    public List<string> TreasureChest => Categories["TreasureChest"];
    public List<string> Map => Categories["Map"];
    public List<string> Tileset => Categories["Tileset"];
    public List<string> Sprite => Categories["Sprite"];
    public List<string> SpriteGraphic => Categories["SpriteGraphic"];
    public List<string> ArmorTypes => Categories["ArmorTypes"];
    public List<string> EnemyCategories => Categories["EnemyCategories"];
    public List<string> SpecialTile => Categories["SpecialTile"];
    public List<string> Ailments => Categories["Ailments"];

        /// <summary>
        /// TryAdd keeps every list the file supplied, mod keys included, and only fills built-in
        /// gaps with empty lists.
        /// </summary>
        void IJsonOnDeserialized.OnDeserialized()
        {
            // The dictionary read from labels.json replaces the seeded one, so any
            // built-in key the file lacks is added back here.
            foreach (string key in BuiltInKeys)
                Categories.TryAdd(key, new());
        }
}
