/*
 * Returns the value stored for a key, or 0 when the key is absent.
 */
using System.Collections.Generic;

namespace CalroTra;

internal static class DictExt
{
    public static long GetValueOrDefaultSafe(this Dictionary<long, long> d, long key) =>
        d.TryGetValue(key, out var value) ? value : 0;
}
