// Stand-in for the LandeFen host: TorraNor.Utilities, a dictionary's value with a default.
using System.Collections.Generic;

namespace TorraNor.Utilities
{
    public static class DictionaryDefaultExtensions
    {
        /// <summary>The value of the key, or <paramref name="defaultValue"/> when there is none.</summary>
        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
        }
    }
}
