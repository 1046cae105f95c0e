// Stand-in for UnityEngine's assets and their components: asset bundles of blank placeholders, sprites, textures,
// materials, renderers, lights, particles, audio and scenes, holding their state without drawing or playing anything.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string m in new[] { "Awake", "OnEnable" }) MonoBehaviour.Find(type, m)?.Invoke(o, null);
            return o;
        }
    }

    /// <summary>
    /// A bundle's bytes are UTF-8 lines, one asset each: <c>name</c> or <c>name: Component, Component</c> (type names,
    /// added in that order to the asset's prefab). Any listed name loads as a blank object of the type asked for;
    /// a GameObject (or a component of it) is a prefab kept under an inactive holder, one per name.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private static GameObject s_holder;
        private readonly Dictionary<string, string[]> m_assets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, Type), Object> m_cache = new Dictionary<(string, Type), Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            // Every call makes a new bundle here, even for bytes already loaded, where Unity
            // refuses a second bundle with the same content and returns null.
            AssetBundle bundle = new AssetBundle();
            foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                string name = (colon < 0 ? line : line.Substring(0, colon)).Trim();
                bundle.m_assets[name] = colon < 0 ? new string[0]
                    : line.Substring(colon + 1).Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return LoadFromMemory(copy.ToArray());
        }

        public bool Contains(string name) => Find(name) != null;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public T[] LoadAllAssets<T>() where T : Object => m_assets.Keys.Select(LoadAsset<T>).Where(o => o != null).ToArray();

        public Object LoadAsset(string name, Type type)
        {
            string key = Find(name);
            if (key == null) return null;
            if (m_cache.TryGetValue((key, type), out Object cached) && cached != null) return cached;
            string plain = Path.GetFileNameWithoutExtension(key);
            Object made;
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject prefab = Prefab(key, plain);
                made = typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : prefab;
            }
            else if (type == typeof(Sprite)) made = Sprite.Create(new Texture2D(64, 64) { name = plain }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            else if (type == typeof(Texture2D)) made = new Texture2D(64, 64);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) made = ScriptableObject.CreateInstance(type);
            else made = (Object)Activator.CreateInstance(type, true);
            if (made != null && !(made is Component)) made.name = plain;
            return m_cache[(key, type)] = made;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (Object o in m_cache.Values) DestroyImmediate(o);
            m_cache.Clear();
            m_destroyed = true;
        }

        /// <summary>The listed name, matched whole or by its file name, ignoring case.</summary>
        private string Find(string name) => name == null ? null : m_assets.Keys.FirstOrDefault(k => Same(k, name))
            ?? m_assets.Keys.FirstOrDefault(k => Same(Path.GetFileNameWithoutExtension(k), name));

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static Type ComponentType(string typeName) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .Where(t => typeof(Component).IsAssignableFrom(t) && (t.FullName == typeName || t.Name == typeName))
            .OrderBy(t => t.FullName == typeName ? 0 : 1).FirstOrDefault();

        private GameObject Prefab(string key, string plain)
        {
            if (m_cache.TryGetValue((key, typeof(GameObject)), out Object o) && o != null) return (GameObject)o;
            if (s_holder == null)
            {
                s_holder = new GameObject("AssetBundle prefabs");
                s_holder.SetActive(false);
            }
            GameObject prefab = new GameObject(plain);
            prefab.transform.SetParent(s_holder.transform, false);
            foreach (string typeName in m_assets[key])
            {
                Type t = ComponentType(typeName);
                if (t == null) Debug.LogWarning("AssetBundle: no component type '" + typeName + "' for '" + plain + "'");
                else if (prefab.GetComponent(t) == null) prefab.AddComponent(t);
            }
            m_cache[(key, typeof(GameObject))] = prefab;
            return prefab;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true);
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = Enumerable.Repeat(Color.white, Math.Max(0, width * height)).ToArray();
            return true;
        }

        /// <summary>
        /// A write outside the texture is dropped here, while Unity clamps or repeats the
        /// coordinates according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        /// <summary>
        /// Does nothing here; Unity uploads the pixel data to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG header (pixels stay blank); other data is refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Unity also decodes JPG, which returns false here, and a damaged PNG is not caught,
            // since only the signature and the size fields in its header are read.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int Read(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            return tex.Reinitialize(Read(16), Read(20));
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader here, made on first request and reused after; Unity returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) =>
            name == null ? null : s_shaders.TryGetValue(name, out Shader s) ? s : s_shaders[name] = new Shader { name = name };

        public static int PropertyToID(string name) => s_ids.TryGetValue(name, out int id) ? id : s_ids[name] = s_ids.Count + 1;
    }

    /// <summary>Every material has a "_Color" (white); other colour properties exist once set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color> { [Shader.PropertyToID("_Color")] = Color.white };
        public Shader shader;

        private Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(int nameID) => m_colors.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : Color.black;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        public void Clear() => m_colors.Clear();
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : Color.black;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        // Replaced, never changed in place, so an Instantiate copy does not share later changes.
        private Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled = true;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        /// <summary>
        /// Unity's getter gives copies owned by this renderer; here it gives the shared materials
        /// themselves, so a change to one reaches every renderer using it.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value }.Concat(m_materials.Skip(1)).ToArray();
        }
        /// <summary>
        /// Likewise returns the shared material, with no per-renderer copy as Unity makes.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock b)) foreach (var kv in b.m_colors) properties.m_colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            if (properties != null) foreach (var kv in properties.m_colors) copy.m_colors[kv.Key] = kv.Value;
            m_blocks = new Dictionary<int, MaterialPropertyBlock>(m_blocks) { [materialIndex] = copy };
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop here, since no clip ever runs out; in Unity it turns
        /// false when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

    /// <summary>Holds its settings (the modules write through to it) and whether it plays; emits nothing.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private bool m_loop = true, m_colorOverLifetime;
        private float m_duration = 5f;
        private MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_gravity, m_rate = 10f;
        private MinMaxGradient m_startColor = Color.white, m_colorOverLifetimeColor = Color.white;
        private ParticleSystemSimulationSpace m_space;
        private ParticleSystemScalingMode m_scaling = ParticleSystemScalingMode.Local;
        private ParticleSystemShapeType m_shape = ParticleSystemShapeType.Cone;
        private int m_maxParticles = 1000;
        private float m_radius = 1f;
        private Burst[] m_bursts = new Burst[0];

        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren and stopBehavior are ignored here; Unity also stops child systems when
        /// withChildren is true.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;

        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        public ShapeModule shape => new ShapeModule { m_ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { m_ps = this };

        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_gravity; set => m_ps.m_gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_space; set => m_ps.m_space = value; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_scaling; set => m_ps.m_scaling = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            public MinMaxCurve rateOverTime { get => m_ps.m_rate; set => m_ps.m_rate = value; }
            public void SetBursts(Burst[] bursts) => m_ps.m_bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ps;
            public ParticleSystemShapeType shapeType { get => m_ps.m_shape; set => m_ps.m_shape = value; }
            public float radius { get => m_ps.m_radius; set => m_ps.m_radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetimeColor; set => m_ps.m_colorOverLifetimeColor = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color => colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    /// <summary>A mixer made with the names of its groups.</summary>
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();

        public AudioMixer(params string[] groupNames)
        {
            foreach (string n in groupNames) m_groups.Add(new AudioMixerGroup { name = n, audioMixer = this });
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            m_groups.Where(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene everything lives in.</summary>
    public struct Scene
    {
        public string name => "main";
        /// <summary>
        /// Always true here, even for a default Scene value, which Unity reports as invalid.
        /// </summary>
        public bool IsValid() => true;
    }
}
