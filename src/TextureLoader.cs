using System.IO;
using UnityEngine;

namespace Companions
{
    /// <summary>UI textures embedded in the mod (Companions.Assets.&lt;name&gt;.png).</summary>
    public static class TextureLoader
    {
        /// <summary>The texture, or null when the mod holds no texture of that name.</summary>
        public static Texture2D LoadUITexture(string name)
        {
            using Stream s = typeof(TextureLoader).Assembly.GetManifestResourceStream("Companions.Assets." + name + ".png");
            if (s == null) return null;
            byte[] bytes = new byte[s.Length];
            s.ReadExactly(bytes);
            Texture2D tex = new Texture2D(2, 2);
            return tex.LoadImage(bytes) ? tex : null;
        }
    }
}
