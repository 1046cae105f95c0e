// The stand-in world (not a game class): the singletons of a running game on one machine that is
// server and client, the game's prefabs the mod asks for by name as plain objects with the
// components it reads, and one local player.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StandInWorld
{
    private static GameObject s_holder;

    /// <summary>The inactive object under which prefabs live, so they take no part in the world.</summary>
    public static Transform PrefabRoot
    {
        get
        {
            if (s_holder == null) { s_holder = new GameObject("_Prefabs"); s_holder.SetActive(false); }
            return s_holder.transform;
        }
    }

    /// <summary>Copies a prefab into a new prefab named <paramref name="name"/>.</summary>
    public static GameObject ClonePrefab(GameObject source, string name)
    {
        // The copy is made under the inactive PrefabRoot, so Unity does not wake its components,
        // much as a prefab asset stays inert in the game.
        GameObject copy = UnityEngine.Object.Instantiate(source, PrefabRoot);
        copy.name = name;
        return copy;
    }

    /// <summary>Makes a new prefab with the given components.</summary>
    public static GameObject NewPrefab(string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(PrefabRoot, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    // name, type, max stack, weight, food
    private static readonly (string, ItemDrop.ItemData.ItemType, int, float, float)[] s_items =
    {
        ("Coins", ItemDrop.ItemData.ItemType.Material, 999, 0f, 0f),
        ("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f),
        ("FineWood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f),
        ("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f),
        ("Flint", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f),
        ("Resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f),
        ("DeerHide", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f),
        ("HardAntler", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f),
        ("Iron", ItemDrop.ItemData.ItemType.Material, 30, 12f, 0f),
        ("BlackMetal", ItemDrop.ItemData.ItemType.Material, 30, 12f, 0f),
        ("Needle", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f),
        ("Bloodbag", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f),
        ("Amber", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f),
        ("AmberPearl", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f),
        ("Ruby", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f),
        ("SilverNecklace", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f),
        ("Guck", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f),
        ("Obsidian", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f),
        ("TrophyTheElder", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f),
        ("TrophyBonemass", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f),
        ("RawMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f),
        ("DeerMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f),
        ("LoxMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f),
        ("FishRaw", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f),
        ("NeckTail", ItemDrop.ItemData.ItemType.Material, 20, 0.5f, 0f),
        ("Barley", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f),
        ("Flax", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f),
        ("BarleyFlour", ItemDrop.ItemData.ItemType.Material, 20, 0.5f, 0f),
        ("CookedDeerMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f, 35f),
        ("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f, 30f),
        ("CookedLoxMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f, 50f),
        ("Sausages", ItemDrop.ItemData.ItemType.Consumable, 20, 0.5f, 55f),
        ("BoarJerky", ItemDrop.ItemData.ItemType.Consumable, 20, 0.5f, 23f),
        ("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 7f),
        ("Blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 8f),
        ("Cloudberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 13f),
        ("Mushroom", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 15f),
        ("MushroomYellow", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 10f),
        ("Carrot", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f, 10f),
        ("Turnip", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f, 18f),
        ("Onion", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f, 13f),
        ("Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f, 8f),
        ("QueensJam", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 14f),
        ("CarrotSoup", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 15f),
        ("TurnipStew", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 18f),
        ("Bread", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 23f),
        ("LoxPie", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 80f),
        ("Copper", ItemDrop.ItemData.ItemType.Material, 30, 12f, 0f),
        ("Bronze", ItemDrop.ItemData.ItemType.Material, 30, 6f, 0f),
        ("Silver", ItemDrop.ItemData.ItemType.Material, 30, 12f, 0f),
        ("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f),
        ("GreydwarfEye", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f),
        ("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f),
        ("TrophyGoblinKing", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, 0f),
        ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, 0f),
        ("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f, 0f),
    };

    // what a portal doesn't let through
    private static readonly string[] s_metals = { "Copper", "Bronze", "Silver", "Iron", "BlackMetal" };

    // name, health, faction, flying bird
    private static readonly (string, float, Character.Faction, bool)[] s_creatures =
    {
        ("Wolf", 80f, Character.Faction.MountainMonsters, false),
        ("Boar", 10f, Character.Faction.AnimalsVeg, false),
        ("Troll", 600f, Character.Faction.ForestMonsters, false),
        ("Lox_Calf", 200f, Character.Faction.PlainsMonsters, false),
        ("Lox", 1000f, Character.Faction.PlainsMonsters, false),
        ("Deer", 10f, Character.Faction.AnimalsVeg, false),
        ("Greyling", 20f, Character.Faction.ForestMonsters, false),
        ("Crow", 1f, Character.Faction.AnimalsVeg, true),
    };

    /// <summary>
    /// Starts a game world: the game's singletons, the item database, the scene's prefabs and
    /// the local player at the origin. The scene (ZNetScene) and Game wake in <see cref="StartGame"/>.
    /// </summary>
    public static Player Build()
    {
        GameObject net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZoneSystem>();
        net.AddComponent<EnvMan>();
        net.AddComponent<Pathfinding>();
        net.AddComponent<ObjectDB>();
        GameObject gui = new GameObject("_GameMain", typeof(RectTransform));
        foreach (Type t in new[] { typeof(MessageHud), typeof(Hud), typeof(Chat), typeof(Console), typeof(Menu), typeof(Minimap), typeof(InventoryGui), typeof(EnemyHud), typeof(AudioMan), typeof(UnifiedPopup) })
            gui.AddComponent(t);
        Jotunn.Managers.GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));

        foreach (var (name, type, stack, weight, food) in s_items)
        {
            GameObject go = NewPrefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(SphereCollider));
            go.layer = LayerMask.NameToLayer("item");
            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = "$item_" + name.ToLowerInvariant();
            s.m_itemType = type;
            s.m_maxStackSize = stack;
            s.m_weight = weight;
            s.m_food = food;
            s.m_teleportable = Array.IndexOf(s_metals, name) < 0;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            Localization.instance.AddWord("item_" + name.ToLowerInvariant(), name);
        }
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
        ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_slash = 14f, m_chop = 15f };

        foreach (var (name, health, faction, bird) in s_creatures)
        {
            GameObject go;
            if (bird)
            {
                go = NewPrefab(name, typeof(ZNetView), typeof(RandomFlyingBird), typeof(SphereCollider));
            }
            else
            {
                go = NewPrefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), name == "Troll" ? typeof(Humanoid) : typeof(Character),
                    typeof(MonsterAI), typeof(Tameable), typeof(ZSyncAnimation), typeof(CharacterDrop));
                Character c = go.GetComponent<Character>();
                c.m_name = "$enemy_" + name.ToLowerInvariant();
                c.m_health = health;
                c.m_faction = faction;
                Localization.instance.AddWord("enemy_" + name.ToLowerInvariant(), name);
            }
            go.layer = LayerMask.NameToLayer("character");
            s_scene.Add(go);
        }

        foreach (string name in new[] { "piece_chest_wood", "rug_straw", "rug_deer", "piece_workbench" })
        {
            GameObject go = NewPrefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<Piece>().m_name = "$piece_" + name;
            if (name == "piece_chest_wood") go.AddComponent<Container>().m_name = "$piece_chestwood";
            if (name == "piece_workbench") go.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            s_scene.Add(go);
        }
        GameObject tomb = NewPrefab("Player_tombstone", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Floating), typeof(ZSyncTransform), typeof(TombStone));
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "Grave";
        grave.m_width = 8;
        grave.m_height = 4;
        s_scene.Add(tomb);
        foreach (string name in new[] { "Pickable_Mushroom:Mushroom", "Pickable_Branch:Wood", "Pickable_Stone:Stone", "Pickable_Flint:Flint" })
        {
            string[] p = name.Split(':');
            GameObject go = NewPrefab(p[0], typeof(ZNetView), typeof(Pickable), typeof(SphereCollider));
            go.GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab(p[1]);
            s_scene.Add(go);
        }
        foreach (string name in new[] { "Beech1", "Rock_3" })
        {
            GameObject go = NewPrefab(name, typeof(ZNetView), name == "Beech1" ? typeof(TreeBase) : typeof(MineRock), typeof(CapsuleCollider));
            Breakable b = go.GetComponent<Breakable>();
            b.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(name == "Beech1" ? "Wood" : "Stone"), m_stackMin = 2, m_stackMax = 4 });
            s_scene.Add(go);
        }

        GameObject player = new GameObject("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player), typeof(Skills));
        player.layer = LayerMask.NameToLayer("character");
        Player.m_localPlayer = player.GetComponent<Player>();
        Player.m_localPlayer.SetPlayerID(Player.m_localPlayer.GetPlayerID(), "Player");
        return Player.m_localPlayer;
    }

    private static readonly List<GameObject> s_scene = new List<GameObject>();

    /// <summary>The scene wakes with its prefabs (ZNetScene.Awake), then Game starts on the next frame.</summary>
    public static void StartGame()
    {
        GameObject scene = new GameObject("_ZNetScene");
        // The scene object starts out inactive, so Unity holds back ZNetScene's Awake until
        // SetActive(true). By then m_prefabs already holds the creatures, pieces and items.
        scene.SetActive(false);
        ZNetScene zs = scene.AddComponent<ZNetScene>();
        zs.m_prefabs.AddRange(s_scene);
        zs.m_prefabs.AddRange(ObjectDB.instance.m_items);
        scene.SetActive(true);
        new GameObject("_Game").AddComponent<Game>();
    }

    /// <summary>Ends the world: every object is destroyed and the singletons are gone.</summary>
    public static void Shutdown()
    {
        Frames.Reset();
        s_scene.Clear();
        s_holder = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }
}
