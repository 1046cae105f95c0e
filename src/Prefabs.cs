/*
 * Builds the companion prefabs and the lair build piece once vanilla prefabs are available.
 * Register subscribes Create, and Create unsubscribes itself so that it runs once. It first takes
 * the wood chest's background sprite, then clones each species' base prefab, as a bird for flying
 * species and as a creature otherwise, and finally builds the lair. Each species and the lair get
 * their own try block, so one failure is logged without stopping the rest. Each cloned prefab has
 * the base animal's behaviour components stripped, a non-persistent network view, a Companion
 * component and a Container bag.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Companions
{
    internal static class Prefabs
    {
        public const string LairPrefab = "NC_Lair";

        /// <summary>
        /// Starts empty and takes the Tameable pet effect of the first cloned creature whose effect
        /// has prefabs; later creatures do not overwrite it.
        /// </summary>
        public static EffectList PetEffect = new EffectList();

        // components that must never run on a companion: they belong to the animal it was cloned from
        private static readonly string[] DropCreature =
        {
            "MonsterAI", "Tameable", "Procreation", "CharacterDrop", "Growup", "Saddle", "Sadle",
            "NpcTalk", "CharacterTimedDestruction", "CinderSpawner"
        };

        /// <summary>
        /// Behaviour components stripped from bird clones; colliders and rigidbodies are removed
        /// separately in MakeBird.
        /// </summary>
        private static readonly string[] DropBird =
        {
            "RandomFlyingBird", "Destructible", "DropOnDestroyed", "HoverText", "Pickable"
        };

        /// <summary>
        /// Read before any prefab is built so that bags and the lair chest can share it; it stays
        /// null if the wood chest prefab or its Container is missing.
        /// </summary>
        private static Sprite _chestBkg;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first keeps a repeated event from cloning and registering the prefabs
            // a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            GameObject wood = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            Container woodChest = wood != null ? wood.GetComponent<Container>() : null;
            if (woodChest != null)
            {
                _chestBkg = woodChest.m_bkg;
            }

            foreach (SpeciesDef s in Species.All)
            {
                try
                {
                    if (s.Flying)
                    {
                        MakeBird(s);
                    }
                    else
                    {
                        MakeCreature(s);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Companion prefab " + s.Id + " failed: " + e);
                }
            }

            try
            {
                MakeLair();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Lair piece failed: " + e);
            }
        }

        private static void MakeCreature(SpeciesDef s)
        {
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(s.Prefab, s.BasePrefab);
            if (go == null)
            {
                Plugin.Log.LogError("Could not clone " + s.BasePrefab + " for the " + s.Id + " companion.");
                return;
            }

            // Read before stripping, because MonsterAI and Tameable are on the drop list and are
            // destroyed below.
            MonsterAI baseAi = go.GetComponent<MonsterAI>();
            Tameable baseTame = go.GetComponent<Tameable>();
            if (baseTame != null && baseTame.m_petEffect != null && baseTame.m_petEffect.m_effectPrefabs != null
                && baseTame.m_petEffect.m_effectPrefabs.Length > 0 && PetEffect.m_effectPrefabs.Length == 0)
            {
                PetEffect = baseTame.m_petEffect;
            }

            // CompanionAI takes over the BaseAI-declared settings of the base MonsterAI, then the
            // lines below override movement, fear and message fields.
            CompanionAI ai = go.AddComponent<CompanionAI>();
            if (baseAi != null)
            {
                CopyFields(typeof(BaseAI), baseAi, ai);
            }
            ai.m_randomMoveRange = 4f;
            ai.m_randomMoveInterval = 8f;
            ai.m_aggravatable = false;
            ai.m_passiveAggresive = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = true;
            ai.m_avoidWater = false;
            ai.m_canBeAlerted = true;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";

            // The second pass retries components that Unity would not destroy while another
            // component that requires them was still present.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (string kind in DropCreature)
                {
                    foreach (Component c in go.GetComponents<Component>())
                    {
                        if (c != null && c.GetType().Name == kind)
                        {
                            UnityEngine.Object.DestroyImmediate(c);
                        }
                    }
                }
            }

            // Character is assumed present on the clone; for id "wolf" the name becomes the key
            // "$nc_species_wolf", and the creature joins the player faction.
            Character ch = go.GetComponent<Character>();
            ch.m_name = "$nc_species_" + s.Id;
            ch.m_group = "NorthCompanions";
            ch.m_faction = Character.Faction.Players;
            ch.m_health = s.Health;
            ch.m_boss = false;

            // A non-persistent view keeps the companion out of the saved world objects.
            ZNetView view = go.GetComponent<ZNetView>();
            view.m_persistent = false;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Default;

            // SpeciesId links the spawned object back to its species definition.
            Companion companion = go.AddComponent<Companion>();
            companion.SpeciesId = s.Id;

            AddBag(go, s);

            PrefabManager.Instance.AddPrefab(go);
            if (Plugin.DebugLog.Value)
            {
                LogComponents(go);
            }
        }

        private static void MakeBird(SpeciesDef s)
        {
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(s.Prefab, s.BasePrefab);
            if (go == null)
            {
                Plugin.Log.LogError("Could not clone " + s.BasePrefab + " for the raven companion.");
                return;
            }

            // The model and noise fields are copied before RandomFlyingBird is destroyed by the
            // drop pass.
            RandomFlyingBird baseBird = go.GetComponent<RandomFlyingBird>();
            RavenBird raven = go.AddComponent<RavenBird>();
            if (baseBird != null)
            {
                raven.FlyingModel = baseBird.m_flyingModel;
                raven.LandedModel = baseBird.m_landedModel;
                raven.SingleModel = baseBird.m_singleModel;
                raven.Noise = baseBird.m_randomNoise;
            }

            for (int pass = 0; pass < 2; pass++)
            {
                foreach (string kind in DropBird)
                {
                    foreach (Component c in go.GetComponents<Component>())
                    {
                        if (c != null && c.GetType().Name == kind)
                        {
                            UnityEngine.Object.DestroyImmediate(c);
                        }
                    }
                }
            }

            // Removes colliders and rigidbodies from the whole hierarchy, inactive children
            // included.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            ZNetView view = go.GetComponent<ZNetView>();
            view.m_persistent = false;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Default;
            // Added only when missing, so the clone never ends up with two position syncs.
            if (go.GetComponent<ZSyncTransform>() == null)
            {
                go.AddComponent<ZSyncTransform>();
            }

            Companion companion = go.AddComponent<Companion>();
            companion.SpeciesId = s.Id;

            AddBag(go, s);

            PrefabManager.Instance.AddPrefab(go);
            if (Plugin.DebugLog.Value)
            {
                LogComponents(go);
            }
        }

        /// <summary>
        /// Every bag is 4 columns wide, and its rows come from the species with a floor of 1, so
        /// BagRows 0 gives a 4×1 bag. Bags are public, skip the guard stone check and start with no
        /// default items.
        /// </summary>
        private static void AddBag(GameObject go, SpeciesDef s)
        {
            Container bag = go.AddComponent<Container>();
            bag.m_name = "$nc_bag";
            bag.m_width = 4;
            bag.m_height = Math.Max(1, s.BagRows);
            bag.m_bkg = _chestBkg;
            bag.m_privacy = Container.PrivacySetting.Public;
            bag.m_checkGuardStone = false;
            bag.m_autoDestroyEmpty = false;
            bag.m_defaultItems = new DropTable();
            bag.m_openEffects = new EffectList();
            bag.m_closeEffects = new EffectList();
        }

        private static void MakeLair()
        {
            // Falls back to rug_deer as the model when rug_straw is not found.
            string model = PrefabManager.Instance.GetPrefab("rug_straw") != null ? "rug_straw" : "rug_deer";
            PieceConfig config = new PieceConfig();
            config.Name = "$nc_lair";
            config.Description = "$nc_lair_desc";
            config.PieceTable = "Hammer";
            config.Category = string.IsNullOrEmpty(Plugin.HammerCategory.Value) ? "Misc" : Plugin.HammerCategory.Value.Trim();
            // Parses entries such as "Wood:10, Stone:5" into Wood ×10 and Stone ×5. An entry is
            // skipped unless it has exactly one colon and a positive integer amount.
            foreach (string part in Plugin.LairRecipe.Value.Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount) && amount > 0)
                {
                    config.AddRequirement(kv[0].Trim(), amount, true);
                }
            }

            CustomPiece piece = new CustomPiece(LairPrefab, model, config);
            GameObject go = piece.PiecePrefab;
            // The piece is not registered when cloning the model failed.
            if (go == null)
            {
                Plugin.Log.LogError("Could not clone " + model + " for the lair.");
                return;
            }

            go.AddComponent<Lair>();
            // The lair chest is 8×3, private, and checks guard stones, unlike the companion bag.
            Container chest = go.AddComponent<Container>();
            chest.m_name = "$nc_lair_chest";
            chest.m_width = 8;
            chest.m_height = 3;
            chest.m_bkg = _chestBkg;
            chest.m_privacy = Container.PrivacySetting.Private;
            chest.m_checkGuardStone = true;
            chest.m_autoDestroyEmpty = false;
            chest.m_defaultItems = new DropTable();
            chest.m_openEffects = new EffectList();
            chest.m_closeEffects = new EffectList();

            Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Copies only the instance fields that t itself declares, public and private, from one
        /// object to another. Constants, readonly fields and the listed component references are
        /// skipped, so the target keeps its own values for them. A field that fails to copy is
        /// skipped silently.
        /// </summary>
        private static void CopyFields(Type t, object from, object to)
        {
            foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (f.IsLiteral || f.IsInitOnly || f.Name == "m_nview" || f.Name == "m_character" || f.Name == "m_animator" || f.Name == "m_tamable" || f.Name == "m_body")
                {
                    continue;
                }

                try
                {
                    f.SetValue(to, f.GetValue(from));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called only when debug logging is on; lists the component type names on the prefab's
        /// root object.
        /// </summary>
        private static void LogComponents(GameObject go)
        {
            List<string> parts = new List<string>();
            foreach (Component c in go.GetComponents<Component>())
            {
                parts.Add(c.GetType().Name);
            }

            Plugin.Log.LogInfo(go.name + " components: " + string.Join(", ", parts.ToArray()));
        }
    }
}
