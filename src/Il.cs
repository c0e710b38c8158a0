/*
 * Checks of the IL shapes that the transpilers of GalacticScaleFixes rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalacticScalePatch
{
    internal static class Il
    {
        /// <summary>Throws with the given text when the expected IL shape was not found.</summary>
        public static void Require(bool found, string what)
        {
            if (!found) throw new InvalidOperationException(what);
        }

        public static int Count<T>(IEnumerable<T> list, Func<T, bool> match) => list.Count(match);
    }
}
