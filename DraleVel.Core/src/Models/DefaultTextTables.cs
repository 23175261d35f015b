/*
 * Builds the two default 256-entry byte-to-text lookup tables and returns them together in one
 * TextTables object. CreateDefaults sizes each list to 256 slots with the local Init helper, then
 * writes every slot from 0x00 to 0xFF through a span over the list's backing array, so no slot is
 * left null. In the standard table each byte maps to an empty string, a single character or a
 * two-character code starting with '@'. The second table also maps many low bytes to two-character
 * strings. Both tables match from 0x80 to 0xC5 except at 0xBE and 0xC3, and each call builds fresh
 * lists.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DraleVel.Types;

namespace DraleVel.Models;

public static class DefaultTextTables
{
    /// <summary>
    /// Returns a new TextTables whose StdTable and DteTable each hold exactly 256 strings indexed
    /// by byte value; each list is filled in full before it is assigned.
    /// </summary>
    public static TextTables CreateDefaults()
    {
        var textTables = new TextTables();

        // Init leaves 256 null slots rather than an empty list, which is what makes the index
        // writes below valid; with only new List<string>(256) the Count would be 0, the span would
        // be empty and the first write would throw.
        var stdTable = Init(256);
        // The span views the list's backing array, so each assignment below lands directly in
        // stdTable; the list must not be added to or removed from while this span is in use, or
        // later writes could go to a discarded array.
        var stdDest = CollectionsMarshal.AsSpan(stdTable);
        // Bytes 0x00 through 0x7F all map to the empty string in this table; each slot is still
        // set explicitly so that none stays null.
        stdDest[0x00] = "";
        stdDest[0x01] = "";
        stdDest[0x02] = "";
        stdDest[0x03] = "";
        stdDest[0x04] = "";
        stdDest[0x05] = "";
        stdDest[0x06] = "";
        stdDest[0x07] = "";
        stdDest[0x08] = "";
        stdDest[0x09] = "";
        stdDest[0x0A] = "";
        stdDest[0x0B] = "";
        stdDest[0x0C] = "";
        stdDest[0x0D] = "";
        stdDest[0x0E] = "";
        stdDest[0x0F] = "";
        stdDest[0x10] = "";
        stdDest[0x11] = "";
        stdDest[0x12] = "";
        stdDest[0x13] = "";
        stdDest[0x14] = "";
        stdDest[0x15] = "";
        stdDest[0x16] = "";
        stdDest[0x17] = "";
        stdDest[0x18] = "";
        stdDest[0x19] = "";
        stdDest[0x1A] = "";
        stdDest[0x1B] = "";
        stdDest[0x1C] = "";
        stdDest[0x1D] = "";
        stdDest[0x1E] = "";
        stdDest[0x1F] = "";
        stdDest[0x20] = "";
        stdDest[0x21] = "";
        stdDest[0x22] = "";
        stdDest[0x23] = "";
        stdDest[0x24] = "";
        stdDest[0x25] = "";
        stdDest[0x26] = "";
        stdDest[0x27] = "";
        stdDest[0x28] = "";
        stdDest[0x29] = "";
        stdDest[0x2A] = "";
        stdDest[0x2B] = "";
        stdDest[0x2C] = "";
        stdDest[0x2D] = "";
        stdDest[0x2E] = "";
        stdDest[0x2F] = "";
        stdDest[0x30] = "";
        stdDest[0x31] = "";
        stdDest[0x32] = "";
        stdDest[0x33] = "";
        stdDest[0x34] = "";
        stdDest[0x35] = "";
        stdDest[0x36] = "";
        stdDest[0x37] = "";
        stdDest[0x38] = "";
        stdDest[0x39] = "";
        stdDest[0x3A] = "";
        stdDest[0x3B] = "";
        stdDest[0x3C] = "";
        stdDest[0x3D] = "";
        stdDest[0x3E] = "";
        stdDest[0x3F] = "";
        stdDest[0x40] = "";
        stdDest[0x41] = "";
        stdDest[0x42] = "";
        stdDest[0x43] = "";
        stdDest[0x44] = "";
        stdDest[0x45] = "";
        stdDest[0x46] = "";
        stdDest[0x47] = "";
        stdDest[0x48] = "";
        stdDest[0x49] = "";
        stdDest[0x4A] = "";
        stdDest[0x4B] = "";
        stdDest[0x4C] = "";
        stdDest[0x4D] = "";
        stdDest[0x4E] = "";
        stdDest[0x4F] = "";
        stdDest[0x50] = "";
        stdDest[0x51] = "";
        stdDest[0x52] = "";
        stdDest[0x53] = "";
        stdDest[0x54] = "";
        stdDest[0x55] = "";
        stdDest[0x56] = "";
        stdDest[0x57] = "";
        stdDest[0x58] = "";
        stdDest[0x59] = "";
        stdDest[0x5A] = "";
        stdDest[0x5B] = "";
        stdDest[0x5C] = "";
        stdDest[0x5D] = "";
        stdDest[0x5E] = "";
        stdDest[0x5F] = "";
        stdDest[0x60] = "";
        stdDest[0x61] = "";
        stdDest[0x62] = "";
        stdDest[0x63] = "";
        stdDest[0x64] = "";
        stdDest[0x65] = "";
        stdDest[0x66] = "";
        stdDest[0x67] = "";
        stdDest[0x68] = "";
        stdDest[0x69] = "";
        stdDest[0x6A] = "";
        stdDest[0x6B] = "";
        stdDest[0x6C] = "";
        stdDest[0x6D] = "";
        stdDest[0x6E] = "";
        stdDest[0x6F] = "";
        stdDest[0x70] = "";
        stdDest[0x71] = "";
        stdDest[0x72] = "";
        stdDest[0x73] = "";
        stdDest[0x74] = "";
        stdDest[0x75] = "";
        stdDest[0x76] = "";
        stdDest[0x77] = "";
        stdDest[0x78] = "";
        stdDest[0x79] = "";
        stdDest[0x7A] = "";
        stdDest[0x7B] = "";
        stdDest[0x7C] = "";
        stdDest[0x7D] = "";
        stdDest[0x7E] = "";
        stdDest[0x7F] = "";
        // 0x80 to 0x89 are the digits in order, so digit d sits at 0x80 + d; for example 0x85
        // gives "5".
        stdDest[0x80] = "0";
        stdDest[0x81] = "1";
        stdDest[0x82] = "2";
        stdDest[0x83] = "3";
        stdDest[0x84] = "4";
        stdDest[0x85] = "5";
        stdDest[0x86] = "6";
        stdDest[0x87] = "7";
        stdDest[0x88] = "8";
        stdDest[0x89] = "9";
        // 0x8A to 0xA3 are the uppercase letters A to Z in order, so a letter's byte is 0x8A plus
        // its alphabet position; 'G' at position 6 is 0x8A + 6 = 0x90.
        stdDest[0x8A] = "A";
        stdDest[0x8B] = "B";
        stdDest[0x8C] = "C";
        stdDest[0x8D] = "D";
        stdDest[0x8E] = "E";
        stdDest[0x8F] = "F";
        stdDest[0x90] = "G";
        stdDest[0x91] = "H";
        stdDest[0x92] = "I";
        stdDest[0x93] = "J";
        stdDest[0x94] = "K";
        stdDest[0x95] = "L";
        stdDest[0x96] = "M";
        stdDest[0x97] = "N";
        stdDest[0x98] = "O";
        stdDest[0x99] = "P";
        stdDest[0x9A] = "Q";
        stdDest[0x9B] = "R";
        stdDest[0x9C] = "S";
        stdDest[0x9D] = "T";
        stdDest[0x9E] = "U";
        stdDest[0x9F] = "V";
        stdDest[0xA0] = "W";
        stdDest[0xA1] = "X";
        stdDest[0xA2] = "Y";
        stdDest[0xA3] = "Z";
        // 0xA4 to 0xBD are the lowercase letters a to z, each 26 bytes above its uppercase form;
        // 'a' is 0x8A + 26 = 0xA4.
        stdDest[0xA4] = "a";
        stdDest[0xA5] = "b";
        stdDest[0xA6] = "c";
        stdDest[0xA7] = "d";
        stdDest[0xA8] = "e";
        stdDest[0xA9] = "f";
        stdDest[0xAA] = "g";
        stdDest[0xAB] = "h";
        stdDest[0xAC] = "i";
        stdDest[0xAD] = "j";
        stdDest[0xAE] = "k";
        stdDest[0xAF] = "l";
        stdDest[0xB0] = "m";
        stdDest[0xB1] = "n";
        stdDest[0xB2] = "o";
        stdDest[0xB3] = "p";
        stdDest[0xB4] = "q";
        stdDest[0xB5] = "r";
        stdDest[0xB6] = "s";
        stdDest[0xB7] = "t";
        stdDest[0xB8] = "u";
        stdDest[0xB9] = "v";
        stdDest[0xBA] = "w";
        stdDest[0xBB] = "x";
        stdDest[0xBC] = "y";
        stdDest[0xBD] = "z";
        // Punctuation follows the letters; here 0xBE is a double quote, while the second table has
        // an apostrophe at the same byte.
        stdDest[0xBE] = "\"";
        stdDest[0xBF] = ",";
        stdDest[0xC0] = ".";
        // 0xC1 gives a space, and 0xFF at the end does too, so this list holds " " at two indices
        // and a search from text back to a byte can match either one.
        stdDest[0xC1] = " ";
        stdDest[0xC2] = "-";
        // Empty here, while the second table has ".." at 0xC3.
        stdDest[0xC3] = "";
        stdDest[0xC4] = "!";
        stdDest[0xC5] = "?";
        stdDest[0xC6] = "";
        // 0xC6 through 0xD3 are empty.
        stdDest[0xC7] = "";
        stdDest[0xC8] = "";
        stdDest[0xC9] = "";
        stdDest[0xCA] = "";
        stdDest[0xCB] = "";
        stdDest[0xCC] = "";
        stdDest[0xCD] = "";
        stdDest[0xCE] = "";
        stdDest[0xCF] = "";
        stdDest[0xD0] = "";
        stdDest[0xD1] = "";
        stdDest[0xD2] = "";
        stdDest[0xD3] = "";
        // 0xD4 to 0xDF and 0xE1 hold two-character strings that start with '@'. Case alone tells
        // some of them apart, as with 0xD4 "@S" and 0xDB "@s", so they must be compared
        // case-sensitively.
        stdDest[0xD4] = "@S";
        stdDest[0xD5] = "@H";
        stdDest[0xD6] = "@K";
        stdDest[0xD7] = "@X";
        stdDest[0xD8] = "@F";
        stdDest[0xD9] = "@N";
        stdDest[0xDA] = "@A";
        stdDest[0xDB] = "@s";
        stdDest[0xDC] = "@h";
        stdDest[0xDD] = "@G";
        stdDest[0xDE] = "@B";
        stdDest[0xDF] = "@T";
        stdDest[0xE0] = ""; // Unused
        stdDest[0xE1] = "@P";
        // 0xE2 through 0xFE are empty.
        stdDest[0xE2] = "";
        stdDest[0xE3] = "";
        stdDest[0xE4] = "";
        stdDest[0xE5] = "";
        stdDest[0xE6] = "";
        stdDest[0xE7] = "";
        stdDest[0xE8] = "";
        stdDest[0xE9] = "";
        stdDest[0xEA] = "";
        stdDest[0xEB] = "";
        stdDest[0xEC] = "";
        stdDest[0xED] = "";
        stdDest[0xEE] = "";
        stdDest[0xEF] = "";
        stdDest[0xF0] = "";
        stdDest[0xF1] = "";
        stdDest[0xF2] = "";
        stdDest[0xF3] = "";
        stdDest[0xF4] = "";
        stdDest[0xF5] = "";
        stdDest[0xF6] = "";
        stdDest[0xF7] = "";
        stdDest[0xF8] = "";
        stdDest[0xF9] = "";
        stdDest[0xFA] = "";
        stdDest[0xFB] = "";
        stdDest[0xFC] = "";
        stdDest[0xFD] = "";
        stdDest[0xFE] = "";
        stdDest[0xFF] = " ";
        textTables.StdTable = stdTable;

        // Built the same way as the standard table: Init supplies 256 null slots, and each slot is
        // then set through a span over the list's backing array.
        var dteTable = Init(256);
        var dteDest = CollectionsMarshal.AsSpan(dteTable);
        dteDest[0x00] = ""; // Unused
        // The C# literal "\\2" is two characters, a backslash and the digit 2, not an escape
        // sequence.
        dteDest[0x01] = "\\2";
        dteDest[0x02] = "";
        dteDest[0x03] = "";
        dteDest[0x04] = "";
        // Likewise two characters, a backslash and 'n', rather than a newline character.
        dteDest[0x05] = "\\n";
        // 0x06 to 0x19 are empty.
        dteDest[0x06] = "";
        dteDest[0x07] = "";
        dteDest[0x08] = "";
        dteDest[0x09] = "";
        dteDest[0x0A] = "";
        dteDest[0x0B] = "";
        dteDest[0x0C] = "";
        dteDest[0x0D] = "";
        dteDest[0x0E] = "";
        dteDest[0x0F] = "";
        dteDest[0x10] = "";
        dteDest[0x11] = "";
        dteDest[0x12] = "";
        dteDest[0x13] = "";
        dteDest[0x14] = "";
        dteDest[0x15] = "";
        dteDest[0x16] = "";
        dteDest[0x17] = "";
        dteDest[0x18] = "";
        dteDest[0x19] = "";
        // 0x1A through 0x69 each hold a two-character string, 80 entries in all, so one byte in
        // this range yields two characters of text; for instance 0x1C gives "th" and 0x1D gives
        // "he". Some entries begin or end with a space, as 0x1A "e " and 0x1B " t" do, and a few
        // are uppercase, such as 0x4A "GI".
        dteDest[0x1A] = "e ";
        dteDest[0x1B] = " t";
        dteDest[0x1C] = "th";
        dteDest[0x1D] = "he";
        dteDest[0x1E] = "s ";
        dteDest[0x1F] = "in";
        dteDest[0x20] = " a";
        dteDest[0x21] = "t ";
        dteDest[0x22] = "an";
        dteDest[0x23] = "re";
        dteDest[0x24] = " s";
        dteDest[0x25] = "er";
        dteDest[0x26] = "ou";
        dteDest[0x27] = "d ";
        dteDest[0x28] = "to";
        dteDest[0x29] = "n ";
        dteDest[0x2A] = "ng";
        dteDest[0x2B] = "ea";
        dteDest[0x2C] = "es";
        dteDest[0x2D] = " i";
        dteDest[0x2E] = "o ";
        dteDest[0x2F] = "ar";
        dteDest[0x30] = "is";
        dteDest[0x31] = " b";
        dteDest[0x32] = "ve";
        dteDest[0x33] = " w";
        dteDest[0x34] = "me";
        dteDest[0x35] = "or";
        dteDest[0x36] = " o";
        dteDest[0x37] = "st";
        dteDest[0x38] = " c";
        dteDest[0x39] = "at";
        dteDest[0x3A] = "en";
        dteDest[0x3B] = "nd";
        dteDest[0x3C] = "on";
        dteDest[0x3D] = "hi";
        dteDest[0x3E] = "se";
        dteDest[0x3F] = "as";
        dteDest[0x40] = "ed";
        dteDest[0x41] = "ha";
        dteDest[0x42] = " m";
        dteDest[0x43] = " f";
        dteDest[0x44] = "r ";
        dteDest[0x45] = "le";
        dteDest[0x46] = "ow";
        dteDest[0x47] = "g ";
        dteDest[0x48] = "ce";
        dteDest[0x49] = "om";
        dteDest[0x4A] = "GI";
        dteDest[0x4B] = "y ";
        dteDest[0x4C] = "of";
        dteDest[0x4D] = "ro";
        dteDest[0x4E] = "ll";
        dteDest[0x4F] = " p";
        dteDest[0x50] = " y";
        dteDest[0x51] = "ca";
        dteDest[0x52] = "MA";
        dteDest[0x53] = "te";
        dteDest[0x54] = "f ";
        dteDest[0x55] = "ur";
        dteDest[0x56] = "yo";
        dteDest[0x57] = "ti";
        dteDest[0x58] = "l ";
        dteDest[0x59] = " h";
        dteDest[0x5A] = "ne";
        dteDest[0x5B] = "it";
        dteDest[0x5C] = "ri";
        dteDest[0x5D] = "wa";
        dteDest[0x5E] = "ac";
        dteDest[0x5F] = "al";
        dteDest[0x60] = "we";
        dteDest[0x61] = "il";
        dteDest[0x62] = "be";
        dteDest[0x63] = "rs";
        dteDest[0x64] = "u ";
        dteDest[0x65] = " l";
        dteDest[0x66] = "ge";
        dteDest[0x67] = " d";
        dteDest[0x68] = "li";
        // The same ".." string appears again at 0xC3, so this list holds it at two indices.
        dteDest[0x69] = "..";
        // 0x6A to 0x6F are empty.
        dteDest[0x6A] = "";
        dteDest[0x6B] = "";
        dteDest[0x6C] = "";
        dteDest[0x6D] = "";
        dteDest[0x6E] = "";
        dteDest[0x6F] = "";
        dteDest[0x70] = ""; // Unused
        dteDest[0x71] = ""; // Unused
        dteDest[0x72] = ""; // Unused
        dteDest[0x73] = ""; // Unused
        dteDest[0x74] = ""; // Unused
        dteDest[0x75] = ""; // Unused
        dteDest[0x76] = ""; // Unused
        dteDest[0x77] = ""; // Unused
        dteDest[0x78] = ""; // Unused
        dteDest[0x79] = ""; // Unused
        dteDest[0x7A] = ""; // Unused
        dteDest[0x7B] = ""; // Unused
        dteDest[0x7C] = ""; // Unused
        dteDest[0x7D] = ""; // Unused
        dteDest[0x7E] = ""; // Unused
        dteDest[0x7F] = ""; // Unused
        // From 0x80 to 0xBD the digits and letters match the standard table byte for byte.
        dteDest[0x80] = "0";
        dteDest[0x81] = "1";
        dteDest[0x82] = "2";
        dteDest[0x83] = "3";
        dteDest[0x84] = "4";
        dteDest[0x85] = "5";
        dteDest[0x86] = "6";
        dteDest[0x87] = "7";
        dteDest[0x88] = "8";
        dteDest[0x89] = "9";
        dteDest[0x8A] = "A";
        dteDest[0x8B] = "B";
        dteDest[0x8C] = "C";
        dteDest[0x8D] = "D";
        dteDest[0x8E] = "E";
        dteDest[0x8F] = "F";
        dteDest[0x90] = "G";
        dteDest[0x91] = "H";
        dteDest[0x92] = "I";
        dteDest[0x93] = "J";
        dteDest[0x94] = "K";
        dteDest[0x95] = "L";
        dteDest[0x96] = "M";
        dteDest[0x97] = "N";
        dteDest[0x98] = "O";
        dteDest[0x99] = "P";
        dteDest[0x9A] = "Q";
        dteDest[0x9B] = "R";
        dteDest[0x9C] = "S";
        dteDest[0x9D] = "T";
        dteDest[0x9E] = "U";
        dteDest[0x9F] = "V";
        dteDest[0xA0] = "W";
        dteDest[0xA1] = "X";
        dteDest[0xA2] = "Y";
        dteDest[0xA3] = "Z";
        dteDest[0xA4] = "a";
        dteDest[0xA5] = "b";
        dteDest[0xA6] = "c";
        dteDest[0xA7] = "d";
        dteDest[0xA8] = "e";
        dteDest[0xA9] = "f";
        dteDest[0xAA] = "g";
        dteDest[0xAB] = "h";
        dteDest[0xAC] = "i";
        dteDest[0xAD] = "j";
        dteDest[0xAE] = "k";
        dteDest[0xAF] = "l";
        dteDest[0xB0] = "m";
        dteDest[0xB1] = "n";
        dteDest[0xB2] = "o";
        dteDest[0xB3] = "p";
        dteDest[0xB4] = "q";
        dteDest[0xB5] = "r";
        dteDest[0xB6] = "s";
        dteDest[0xB7] = "t";
        dteDest[0xB8] = "u";
        dteDest[0xB9] = "v";
        dteDest[0xBA] = "w";
        dteDest[0xBB] = "x";
        dteDest[0xBC] = "y";
        dteDest[0xBD] = "z";
        // An apostrophe here, where the standard table has a double quote at 0xBE.
        dteDest[0xBE] = "'";
        dteDest[0xBF] = ",";
        dteDest[0xC0] = ".";
        dteDest[0xC1] = " ";
        dteDest[0xC2] = "-";
        // This is ".." where the standard table leaves 0xC3 empty; 0xC4 and 0xC5 match the
        // standard table again.
        dteDest[0xC3] = "..";
        dteDest[0xC4] = "!";
        dteDest[0xC5] = "?";
        dteDest[0xC6] = ""; // Unused
        dteDest[0xC7] = ""; // Unused
        dteDest[0xC8] = ""; // Unused
        dteDest[0xC9] = ""; // Unused
        dteDest[0xCA] = ""; // Unused
        dteDest[0xCB] = ""; // Unused
        dteDest[0xCC] = ""; // Unused
        dteDest[0xCD] = ""; // Unused
        dteDest[0xCE] = ""; // Unused
        dteDest[0xCF] = ""; // Unused
        dteDest[0xD0] = ""; // Unused
        dteDest[0xD1] = ""; // Unused
        dteDest[0xD2] = ""; // Unused
        dteDest[0xD3] = ""; // Unused
        dteDest[0xD4] = ""; // Unused
        dteDest[0xD5] = ""; // Unused
        dteDest[0xD6] = ""; // Unused
        dteDest[0xD7] = ""; // Unused
        dteDest[0xD8] = ""; // Unused
        dteDest[0xD9] = ""; // Unused
        dteDest[0xDA] = ""; // Unused
        dteDest[0xDB] = ""; // Unused
        dteDest[0xDC] = ""; // Unused
        dteDest[0xDD] = ""; // Unused
        dteDest[0xDE] = ""; // Unused
        dteDest[0xDF] = ""; // Unused
        // "%" in this table, while the standard table leaves 0xE0 empty and puts "@P" at 0xE1.
        dteDest[0xE0] = "%";
        dteDest[0xE1] = ""; // Unused
        dteDest[0xE2] = ""; // Unused
        dteDest[0xE3] = ""; // Unused
        dteDest[0xE4] = ""; // Unused
        dteDest[0xE5] = ""; // Unused
        dteDest[0xE6] = ""; // Unused
        dteDest[0xE7] = ""; // Unused
        dteDest[0xE8] = ""; // Unused
        dteDest[0xE9] = ""; // Unused
        dteDest[0xEA] = ""; // Unused
        dteDest[0xEB] = ""; // Unused
        dteDest[0xEC] = ""; // Unused
        dteDest[0xED] = ""; // Unused
        dteDest[0xEE] = ""; // Unused
        dteDest[0xEF] = ""; // Unused
        dteDest[0xF0] = ""; // Unused
        dteDest[0xF1] = ""; // Unused
        dteDest[0xF2] = ""; // Unused
        dteDest[0xF3] = ""; // Unused
        dteDest[0xF4] = ""; // Unused
        dteDest[0xF5] = ""; // Unused
        dteDest[0xF6] = ""; // Unused
        dteDest[0xF7] = ""; // Unused
        dteDest[0xF8] = ""; // Unused
        dteDest[0xF9] = ""; // Unused
        dteDest[0xFA] = ""; // Unused
        dteDest[0xFB] = ""; // Unused
        dteDest[0xFC] = ""; // Unused
        dteDest[0xFD] = ""; // Unused
        dteDest[0xFE] = ""; // Unused
        // 0xFF is a space in both tables.
        dteDest[0xFF] = " ";
        textTables.DteTable = dteTable;

        return textTables;

        // This local helper is declared after the return, which C# allows. It returns a list whose
        // Count already equals size and whose elements are all null.
        List<string> Init(int size)
        {
            var list = new List<string>(size);
            // SetCount changes Count without writing elements, so the new slots hold null, the
            // default for string. The capacity set above means no regrowth happens here, and every
            // index must be filled before the list is used, as CreateDefaults does for all 256.
            CollectionsMarshal.SetCount(list, size);
            return list;
        }
    }
}
