/*
 * Looks up named ROM values in a list and returns the value, checking that it is the expected
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleVel.Types;

namespace DraleVel.Models
{
    public static class RomValueListExtensions
    {
        /// <summary>Gets a RomValue's offset by name.</summary>
        public static int GetOffset(this List<RomValue> values, string name) => Get(values, name, RomValueKind.Offset);

        /// <summary>Gets a RomValue's count by name.</summary>
        public static int GetCount(this List<RomValue> values, string name) => Get(values, name, RomValueKind.Count);

        /// <summary>
        /// Matches names exactly and takes the first match, so a duplicate name after the first is
        /// never seen. A missing name or the wrong kind throws rather than returning a default,
        /// e.g. GetCount on an Offset entry throws.
        /// </summary>
        private static int Get(List<RomValue> values, string name, RomValueKind expectedKind)
        {
            RomValue? found = values.FirstOrDefault(v => v.Name == name);

            if (found == null)
                throw new InvalidOperationException($"RomValue '{name}' was not found. It may have been renamed or removed.");

            if (found.Kind != expectedKind)
                throw new InvalidOperationException($"RomValue '{name}' is a {found.Kind}, not a {expectedKind}.");

            return found.Value;
        }
    }
}
