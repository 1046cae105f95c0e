// Stand-in for the ItemManager library: asset bundles embedded in the mod, prefabs for the scene,
// and items with their recipes, added to the game when its scene wakes (as the library does).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public static class PrefabManager
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        static PrefabManager()
        {
            new Harmony("ItemManager").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(PrefabManager), nameof(AddToScene)), postfix: new HarmonyMethod(typeof(Item), nameof(Item.AddRecipes)));
        }

        /// <summary>Loads the bundle embedded in the calling mod as "&lt;assembly&gt;.&lt;folder&gt;.&lt;file&gt;".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            Assembly mod = Assembly.GetCallingAssembly();
            using System.IO.Stream s = mod.GetManifestResourceStream(mod.GetName().Name + "." + folderName + "." + assetBundleFileName);
            return s != null ? AssetBundle.LoadFromStream(s) : null;
        }

        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName, bool addToObjectDb = false) =>
            RegisterPrefab(assets.LoadAsset<GameObject>(prefabName), addToObjectDb);

        public static GameObject RegisterPrefab(GameObject prefab, bool addToObjectDb = false)
        {
            Prefabs.Add(prefab);
            if (addToObjectDb && ObjectDB.instance != null && !ObjectDB.instance.m_items.Contains(prefab)) ObjectDB.instance.m_items.Add(prefab);
            ZNetScene.instance?.AddPrefab(prefab);
            return prefab;
        }

        private static void AddToScene(ZNetScene __instance)
        {
            Prefabs.RemoveAll(p => p == null);
            foreach (GameObject p in Prefabs.Where(p => !__instance.m_prefabs.Contains(p))) __instance.m_prefabs.Add(p);
        }
    }

    public class Item
    {
        private static readonly List<Item> s_items = new List<Item>();
        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new CraftingStationList();
        public readonly RequiredResourceList RequiredItems = new RequiredResourceList();

        public Item(AssetBundle bundle, string prefabName)
        {
            Prefab = PrefabManager.RegisterPrefab(bundle, prefabName, true);
            s_items.Add(this);
        }

        /// <summary>Makes each item's recipe once the scene's stations and the item database exist.</summary>
        internal static void AddRecipes()
        {
            s_items.RemoveAll(i => i.Prefab == null);
            foreach (Item item in s_items)
            {
                if (!ObjectDB.instance.m_items.Contains(item.Prefab)) ObjectDB.instance.m_items.Add(item.Prefab);
                foreach ((string station, int level) in item.Crafting.Stations)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + item.Prefab.name;
                    recipe.m_item = item.Prefab.GetComponent<ItemDrop>();
                    recipe.m_craftingStation = ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>();
                    recipe.m_minStationLevel = level;
                    recipe.m_resources = item.RequiredItems.Requirements
                        .Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.item)?.GetComponent<ItemDrop>(), m_amount = r.amount })
                        .Where(r => r.m_resItem != null).ToArray();
                    ObjectDB.instance.m_recipes.Add(recipe);
                }
            }
        }
    }

    public class CraftingStationList
    {
        public readonly List<(string station, int level)> Stations = new List<(string, int)>();
        public void Add(string customTable, int level) => Stations.Add((customTable, level));
    }

    public class RequiredResourceList
    {
        public readonly List<(string item, int amount, int quality)> Requirements = new List<(string, int, int)>();
        public void Add(string item, int amount, int quality = 0) => Requirements.Add((item, amount, quality));
    }
}
