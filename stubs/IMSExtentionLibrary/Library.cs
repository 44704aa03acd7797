// Stand-in for the maker's private IMSExtentionLibrary: the static class Library with the two
// string extensions the API calls, written from their names and callers.
using System;
using Newtonsoft.Json;

namespace IMSExtentionLibrary
{
    public static class Library
    {
        /// <summary>Reads a JSON text into T.</summary>
        public static T DeserializeObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Compares two texts without regard to case; two nulls are equal.</summary>
        public static bool EqualsIgonoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
