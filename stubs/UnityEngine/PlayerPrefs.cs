// Stand-in for UnityEngine.PlayerPrefs: values kept in memory for the run.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        /// <summary>
        /// Save does nothing in this stub, and values last only for the run, unlike Unity, which
        /// writes the preferences to disk.
        /// </summary>
        public static void Save() { }
    }
}
