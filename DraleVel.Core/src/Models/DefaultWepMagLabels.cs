/*
 * Builds a new 28-entry list of default label strings, one per index, set through a span after
 * SetCount sizes the list. Indices 0 to 11 are single names, with numbered runs such as "Sword 1"
 * to "Sword 5". Indices 12 to 27 come in pairs, where each odd index repeats the even one's name
 * with a "-2" suffix.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraleVel.Models;

public static class DefaultWepMagLabels
{
    /// <summary>
    /// SetCount has to run before AsSpan: with only a capacity of 28 the Count is 0, the span would
    /// be empty and the index writes would throw.
    /// </summary>
    public static List<string> CreateDefaults()
    {
        List<string> wepMagLabels = new(28);
        CollectionsMarshal.SetCount(wepMagLabels, 28);
        var destWepMagLabels = CollectionsMarshal.AsSpan(wepMagLabels);

        destWepMagLabels[0] = "Sword 1";
        destWepMagLabels[1] = "Sword 2";
        destWepMagLabels[2] = "Sword 3";
        destWepMagLabels[3] = "Sword 4";
        destWepMagLabels[4] = "Sword 5";
        destWepMagLabels[5] = "Hammer";
        destWepMagLabels[6] = "Knife";
        destWepMagLabels[7] = "Axe";
        destWepMagLabels[8] = "Staff 1";
        destWepMagLabels[9] = "Staff 2";
        destWepMagLabels[10] = "Nunchuck";
        destWepMagLabels[11] = "Bl Belt Hands";
        destWepMagLabels[12] = "Bar of Light";
        destWepMagLabels[13] = "Bar of Light-2";
        destWepMagLabels[14] = "4 Sparkles";
        destWepMagLabels[15] = "4 Sparkles-2";
        destWepMagLabels[16] = "Stars";
        destWepMagLabels[17] = "Stars-2";
        destWepMagLabels[18] = "Energy Beam";
        destWepMagLabels[19] = "Energy Beam-2";
        destWepMagLabels[20] = "Energy Flare";
        destWepMagLabels[21] = "Energy Flare-2";
        destWepMagLabels[22] = "Glowing Ball";
        destWepMagLabels[23] = "Glowing Ball-2";
        destWepMagLabels[24] = "Large Sparkle";
        destWepMagLabels[25] = "Large Sparkle-2";
        destWepMagLabels[26] = "Sparkling Hand";
        destWepMagLabels[27] = "Sparkling Hand-2";

        return wepMagLabels;
    }
}
