// Stand-in for the LocalizationManager library: the mod's embedded "translations.<Language>.yml"
// files (one "key: value" a line) become the game's words.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace LocalizationManager
{
    public static class Localizer
    {
        /// <summary>Adds the calling mod's English words, then those of the selected language.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            foreach (string language in new[] { "English", Localization.instance.GetSelectedLanguage() }.Distinct())
            {
                byte[] bytes = ReadEmbeddedFileBytes("translations." + language + ".yml", mod);
                if (bytes == null) continue;
                // Each line is split at its first colon rather than parsed as YAML, so quoted,
                // escaped or multi-line values are not read the way the library's YAML reader
                // reads them.
                foreach (string line in Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || line.TrimStart().StartsWith("#")) continue;
                    Localization.instance.AddWord(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"'));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ReadEmbeddedFileBytes(string resourceFileName, Assembly containingAssembly = null)
        {
            Assembly mod = containingAssembly ?? Assembly.GetCallingAssembly();
            string name = mod.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + resourceFileName));
            if (name == null) return null;
            using Stream s = mod.GetManifestResourceStream(name);
            using MemoryStream m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }
    }
}
