// Stand-in for the Jotunn modding library: the prefab, piece, GUI, localization, command and
// synchronization managers with the members the mod calls, over the stand-in game world.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtension { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool IsAdminOnly;
        public int? Order;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, bool recover)
        {
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        /// <summary>Clones the game's piece <paramref name="baseName"/> into a new piece <paramref name="name"/>.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config;
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>() ?? PiecePrefab.AddComponent<Piece>();
            // Category is never read here, so the piece keeps the base piece's category; Jotunn
            // sets the piece's category from the config.
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Requirements are turned into items at once here, and any item not yet in ObjectDB is
            // silently dropped; Jotunn keeps them as references and resolves them once the game's
            // items exist.
            foreach (RequirementConfig r in config.Requirements)
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                if (item == null) continue;
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover });
            }
            Piece.m_resources = reqs.ToArray();
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(in string language, Dictionary<string, string> translations)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> d)) Translations[language] = d = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in translations) d[kv.Key] = kv.Value;
            Localization.instance?.Refresh();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Fired by the host once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        public static void FireVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private readonly Dictionary<string, GameObject> _custom = new Dictionary<string, GameObject>();

        public GameObject GetPrefab(string name)
        {
            if (_custom.TryGetValue(name, out GameObject go) && go != null) return go;
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return p != null ? p : ObjectDB.instance?.GetItemPrefab(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            GameObject copy = StandInWorld.ClonePrefab(source, name);
            _custom[name] = copy;
            return copy;
        }

        public void AddPrefab(GameObject prefab)
        {
            _custom[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null) return false;
            Pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            // The piece goes onto its table at once here, and only if that table's prefab is
            // already found; Jotunn adds pieces to their tables later, once the game's tables are
            // loaded.
            PieceTable table = PrefabManager.Instance.GetPrefab(piece.Config.PieceTable)?.GetComponent<PieceTable>();
            table?.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>The canvas of custom windows (made by the host's stand-in world).</summary>
        public static GameObject CustomGUIFront;
        public static bool Headless;
        public static int InputBlocks;
        public Font AveriaSerif = new Font("AveriaSerif");
        public Font AveriaSerifBold = new Font("AveriaSerifBold");
        public Font NorseBold = new Font("NorseBold");

        public static bool IsHeadless() => Headless;
        /// <summary>
        /// Here this only keeps a count and blocks nothing; Jotunn's version stops the game taking
        /// player and camera input while a block is held.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocks = Math.Max(0, InputBlocks + (block ? 1 : -1));

        /// <summary>
        /// draggable is ignored and the panel gets a blank Image here; Jotunn gives it the game's
        /// wood panel sprite and, when draggable, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            panel.AddComponent<Image>();
            RectTransform rt = (RectTransform)panel.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return panel;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
        internal static IEnumerable<CustomLocalization> All => new[] { Instance._localization };
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            CustomCommands.Add(cmd);
            Terminal.AddCommand(cmd.Name, cmd.Help, args => cmd.Run(args));
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        /// <summary>Whether the local player is an admin of the server (set by the host).</summary>
        public bool PlayerIsAdmin { get; set; }
    }
}
