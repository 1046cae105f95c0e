// Stand-in for the game's terrain biomes and weather: the host sets the biome and the time of day.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    /// <summary>The biome everywhere in the stand-in world (set by the host).</summary>
    public static Biome WorldBiome = Biome.Meadows;
    public static Biome FindBiome(Vector3 point) => WorldBiome;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>Day time and rain of the stand-in world (set by the host).</summary>
    public static bool Night, Wet;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsNight() => Night;
    public static bool IsDaylight() => !Night;
    public static bool IsWet() => Wet;
}
