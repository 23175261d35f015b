/*
 * Returns a new 44-entry list of AI script labels, where the index is the script number and the
 * value is a short monster name. The list is sized first and then filled by index through a span
 * over its backing array, so each call gives the caller a list of its own to change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded defaults for AI script labels.
/// Values match the bundled Translations/US/AI/labels.toml file.
/// Code will use these defaults if the file is missing or fails to load.
/// </summary>
public static class DefaultAiLabels
{
    public static List<string> CreateDefaults()
    {
        List<string> list = new(44);
        // SetCount raises Count to 44 with null entries, so every index from 0 to 43 must be
        // assigned below or that label stays null.
        CollectionsMarshal.SetCount(list, 44);
        // The span points at the list's current backing array; writes through it land in the list
        // only as long as the list is not resized first.
        Span<string> span = CollectionsMarshal.AsSpan(list);

        // 0
        span[0] = "FrWolf";

        // 1
        span[1] = "Agama";

        // 2–6
        span[2] = "Medusa";
        span[3] = "Oddeye";
        span[4] = "Bigeye";
        span[5] = "Cerebus";
        span[6] = "WzOgre";

        // 7–12
        span[7] = "Sand W";
        span[8] = "Eye";
        span[9] = "Phantom";
        span[10] = "Mancat";
        span[11] = "Vampire";
        span[12] = "WzVamp";

        // 13–19
        span[13] = "R.Goyle";
        span[14] = "Frost D";
        span[15] = "Red D";
        span[16] = "Perelisk";
        span[17] = "R. Hydra";
        span[18] = "Naga";
        span[19] = "GrNaga";

        // 20–21
        span[20] = "Chimera";
        span[21] = "Jimera";

        // 22–24
        span[22] = "Sorcerer";
        span[23] = "Gas D";
        span[24] = "Blue D";

        // 25–29
        span[25] = "MudGol";
        span[26] = "RockGol";
        span[27] = "IronGol";
        span[28] = "Evilman";
        span[29] = "Mage";

        // 30–32
        span[30] = "Fighter";
        span[31] = "Nitemare";
        span[32] = "WarMech";

        // 33–39
        span[33] = "Manticor";
        span[34] = "Lich";
        span[35] = "Lich 2";
        span[36] = "Kary";
        span[37] = "Kary 2";
        span[38] = "Kraken";
        span[39] = "Kraken 2";

        // 40–43
        span[40] = "Tiamat";
        span[41] = "Tiamat 2";
        span[42] = "Chaos";
        span[43] = "Astos";

        // The list holds exactly 44 labels, and position is what ties a label to a script, so
        // inserting or reordering a name shifts every later label.
        return list;
    }
}
