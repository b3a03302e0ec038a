// Stand-in for Unity, the engine: PlayerPrefs kept in memory for this process.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out string? value) ? value : string.Empty;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }
    }
}
