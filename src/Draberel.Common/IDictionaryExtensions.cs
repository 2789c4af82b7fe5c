/*
 * Returns a dictionary's value for a key through one TryGetValue call, or the value type's
 * default, such as null or 0, when absent.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Draberel.Common
{
    public static class IDictionaryExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (!dictionary.TryGetValue(key, out TValue val))
                return default;
            return val;
        }
    }
}
