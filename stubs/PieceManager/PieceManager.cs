// Stand-in for the parts of the PieceManager library that src/PieceManager does not hold: build
// pieces from an asset bundle, added to the scene and the hammer when the scene wakes (as the
// library does), with their category and build cost. The stand-in lives in another assembly than
// src/PieceManager, so BuildPiece keeps its category and costs in its own small lists.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, FoodPreparationTable, MeadKetill, Custom }

    public enum BuildPieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100, Custom = 99 }

    public struct Requirement
    {
        public string itemName;
        public int amount;
        public bool recover;
    }

    public struct CraftingStationConfig
    {
        public CraftingTable Table;
        public string custom;
    }

    public struct ExtensionConfig
    {
        public CraftingTable Table;
        public float maxStationDistance;
        public string custom;
    }

    public class BuildPiece
    {
        private static readonly List<BuildPiece> s_pieces = new List<BuildPiece>();
        public readonly GameObject Prefab;
        public readonly CategorySetting Category = new CategorySetting();
        public readonly RequirementList RequiredItems = new RequirementList();

        static BuildPiece()
        {
            new Harmony("PieceManager").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(BuildPiece), nameof(AddToGame)));
        }

        public BuildPiece(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName);
            s_pieces.Add(this);
        }

        /// <summary>Puts each piece in the scene and on the hammer, with its build cost.</summary>
        private static void AddToGame(ZNetScene __instance)
        {
            s_pieces.RemoveAll(p => p.Prefab == null);
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (BuildPiece p in s_pieces)
            {
                if (!__instance.m_prefabs.Contains(p.Prefab)) __instance.m_prefabs.Add(p.Prefab);
                Piece piece = p.Prefab.GetComponent<Piece>();
                piece.m_category = (Piece.PieceCategory)p.Category.Category;
                piece.m_resources = p.RequiredItems.Requirements
                    .Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.itemName)?.GetComponent<ItemDrop>(), m_amount = r.amount, m_recover = r.recover })
                    .Where(r => r.m_resItem != null).ToArray();
                if (hammer != null && !hammer.m_pieces.Contains(p.Prefab)) hammer.m_pieces.Add(p.Prefab);
            }
        }

        public class CategorySetting
        {
            public BuildPieceCategory Category;
            public void Set(BuildPieceCategory category) => Category = category;
        }

        public class RequirementList
        {
            public readonly List<Requirement> Requirements = new List<Requirement>();
            public void Add(string item, int amount, bool recover) => Requirements.Add(new Requirement { itemName = item, amount = amount, recover = recover });
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader, VegetationShader, RockShader, RugShader, GrassShader, CustomCreature, UseUnityShader }

        /// <summary>Nothing is drawn here, so shaders are never swapped.</summary>
        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) { }
    }
}
