/*
 * Entry point of the mod. Awake binds client and admin-only settings, registers translation
 * tokens, applies the Harmony patches in Patches and CompatPatches, registers prefabs and adds the
 * console command. Compat's prefixes come later, from the Game.Start patch, through the shared
 * HarmonyInstance, and OnDestroy uses that same instance to remove every patch. Update runs each
 * frame on clients only: it ticks the UI and manager, then handles the window and command keys
 * when no other game screen has input focus.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Companions;

/// <summary>
/// Jotunn's NetworkCompatibility requires every peer to run the mod with matching major and minor
/// versions.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGUID = "jalvazo.valheim.companions";
    public const string PluginName = "Companions of Valteren";
    public const string PluginVersion = "0.1.0";

    /// <summary>
    /// Set in Awake; other classes reach the logger and the plugin through these statics.
    /// </summary>
    public static Plugin Instance;
    public static ManualLogSource Log;
    /// <summary>
    /// Compat.Apply also uses this instance, so UnpatchSelf in OnDestroy removes the compatibility
    /// prefixes too.
    /// </summary>
    internal static Harmony HarmonyInstance;

    internal static ConfigEntry<CompanionLanguage> Language;
    public static ConfigEntry<KeyboardShortcut> CommandKey;
    public static ConfigEntry<KeyboardShortcut> WindowKey;
    public static ConfigEntry<bool> Speech;
    public static ConfigEntry<float> SpeechInterval;
    public static ConfigEntry<bool> DebugLog;

    /// <summary>
    /// Entries marked IsAdminOnly are synchronized by Jotunn from the server and can be changed
    /// only by an admin.
    /// </summary>
    public static ConfigEntry<float> XpMultiplier;
    public static ConfigEntry<float> DamageMultiplier;
    public static ConfigEntry<float> HealthMultiplier;
    public static ConfigEntry<float> WorkMultiplier;
    public static ConfigEntry<float> KnockoutSeconds;
    public static ConfigEntry<float> WarpDistance;
    public static ConfigEntry<float> FedMinutes;
    public static ConfigEntry<float> SwapCooldownMinutes;
    public static ConfigEntry<float> CourierSeconds;
    public static ConfigEntry<int> SecondStarterLevel;
    public static ConfigEntry<string> Ritual1;
    public static ConfigEntry<string> Ritual2;
    public static ConfigEntry<string> Ritual3;
    public static ConfigEntry<string> RespecCost;
    public static ConfigEntry<string> LairRecipe;
    public static ConfigEntry<string> HammerCategory;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        Language = Config.Bind("1 - Client", "Language", CompanionLanguage.Auto,
            "Language of the companion window and of what your companion says: " +
            "Auto (same as the game), English or Polish.");
        // A language change at runtime reloads the speech lines and then rebuilds the window, so
        // the open UI shows the new language.
        Language.SettingChanged += (_, __) => { Lines.Reload(); CompanionUI.Rebuild(); };

        // By default CommandKey is plain U and WindowKey is Control+U. Update checks the window
        // key first and filters Control out of the command, so one press does not do both.
        CommandKey = Config.Bind("1 - Client", "CommandKey",
            new KeyboardShortcut(KeyCode.U), "Order your companion: Follow → Stay → Work (troll, boar). " +
            "Raven: while looking at an item on the ground — fetch it.");
        WindowKey = Config.Bind("1 - Client", "WindowKey",
            new KeyboardShortcut(KeyCode.U, KeyCode.LeftControl), "Opens the companion window (talents, herd, raven post). " +
            "Rituals, swapping and reviving need a Lair.");
        Speech = Config.Bind("1 - Client", "SpiritVoice", true,
            "Your companion speaks to you (only you see it).");
        SpeechInterval = Config.Bind("1 - Client", "AmbientLineSeconds", 240f,
            new ConfigDescription("Average seconds between idle remarks of your companion " +
                "(situational lines come on their own).",
                new AcceptableValueRange<float>(30f, 3600f)));
        DebugLog = Config.Bind("1 - Client", "DebugLog", false, "Extra log lines (prefab components).");

        XpMultiplier = Admin("2 - Balance", "XpMultiplier", 1f, "Multiplies all companion experience.", 0f, 20f);
        DamageMultiplier = Admin("2 - Balance", "DamageMultiplier", 1f, "Multiplies companion damage in combat.", 0.1f, 10f);
        HealthMultiplier = Admin("2 - Balance", "HealthMultiplier", 1f, "Multiplies companion health.", 0.1f, 10f);
        WorkMultiplier = Admin("2 - Balance", "WorkMultiplier", 1f, "Multiplies how hard the troll chops and mines.", 0.1f, 10f);
        KnockoutSeconds = Admin("2 - Balance", "KnockoutSeconds", 180f,
            "A companion that falls is knocked out for this many real seconds (no experience is lost). " +
            "Can be revived at a Lair with its favorite food.", 10f, 3600f);
        WarpDistance = Admin("2 - Balance", "CatchUpDistance", 40f,
            "A following companion further away than this jumps back next to you.", 15f, 200f);
        FedMinutes = Admin("2 - Balance", "FedMinutes", 20f,
            "After feeding, a companion is full for this many real minutes.", 1f, 600f);
        SwapCooldownMinutes = Admin("2 - Balance", "SwapCooldownMinutes", 5f,
            "Real minutes between swapping the active companion at a Lair.", 0f, 600f);
        CourierSeconds = Admin("2 - Balance", "RavenPostSeconds", 40f,
            "Flight time of the raven to the Lair mailbox (shortened by its talents).", 5f, 600f);
        // Bound directly because the Admin helper only builds float ranges.
        SecondStarterLevel = Config.Bind("2 - Balance", "SecondStarterLevel", 10,
            new ConfigDescription("Level one of your companions must reach before you can adopt another " +
                "of the starting species (wolf, boar, raven).", new AcceptableValueRange<int>(1, 30),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        // These strings use the form that Costs.Parse reads. Malformed parts are dropped there,
        // not rejected at binding.
        Ritual1 = AdminS("3 - Rituals", "Ritual10", "HardAntler:1,CookedDeerMeat:5",
            "Offering needed at a Lair to grow past level 9 (Prefab:amount, comma separated).");
        Ritual2 = AdminS("3 - Rituals", "Ritual20", "Iron:5,Sausages:5,Bloodbag:5",
            "Offering needed at a Lair to grow past level 19.");
        Ritual3 = AdminS("3 - Rituals", "Ritual30", "BlackMetal:5,LoxPie:3,Needle:5",
            "Offering needed at a Lair to reach the legendary level 30.");
        RespecCost = AdminS("3 - Rituals", "TalentResetCost", "Coins:100",
            "Cost of resetting a companion's talents (Prefab:amount; empty = free).");

        LairRecipe = AdminS("4 - Lair", "Recipe", "Wood:10,DeerHide:4,Resin:4",
            "Building cost of the Lair. Restart needed.");
        HammerCategory = Config.Bind("4 - Lair", "HammerCategory", "Misc",
            "Hammer tab with the Lair. Restart needed.");

        // Only Patches and CompatPatches are patched here; Compat's prefixes are added from the
        // Game.Start postfix.
        AddTokens();
        HarmonyInstance = new Harmony(PluginGUID);
        HarmonyInstance.PatchAll(typeof(Patches));
        HarmonyInstance.PatchAll(typeof(CompatPatches));
        Prefabs.Register();

        CommandManager.Instance.AddConsoleCommand(new PetCommand());
        Log.LogInfo(PluginName + " " + PluginVersion + " loaded (" + Species.All.Count + " species, " + Talents.All.Count + " talents).");
    }

    /// <summary>
    /// Binds a float with a clamped range and the admin-only flag. XpMultiplier, for example,
    /// accepts 0 to 20 with a default of 1.
    /// </summary>
    private ConfigEntry<float> Admin(string sec, string key, float def, string desc, float min, float max)
    {
        return Config.Bind(sec, key, def, new ConfigDescription(desc,
            new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// String entries get no value range, only the admin-only flag.
    /// </summary>
    private ConfigEntry<string> AdminS(string sec, string key, string def, string desc)
    {
        return Config.Bind(sec, key, def, new ConfigDescription(desc, null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// For English and Polish in turn, registers each species name token and the Lair, bag and
    /// chest tokens. Each text comes from Loc.Raw, with the Polish flag set only for Polish. An
    /// exception stops registration at that point and is logged as a warning.
    /// </summary>
    private static void AddTokens()
    {
        try
        {
            CustomLocalization loc = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            foreach (string lang in new[] { "English", "Polish" })
            {
                Dictionary<string, string> t = new Dictionary<string, string>();
                bool pl = lang == "Polish";
                foreach (SpeciesDef d in Species.All)
                    t["nc_species_" + d.Id] = Loc.Raw("nc_species_" + d.Id, pl);
                foreach (string key in new[] { "nc_lair", "nc_lair_desc", "nc_bag", "nc_lair_chest" })
                    t[key] = Loc.Raw(key, pl);
                loc.AddTranslation(in lang, t);
            }
        }
        catch (Exception e) { Log.LogWarning("Companion translations: " + e.Message); }
    }

    private void Update()
    {
        // Headless servers skip all per-frame UI and input work, including Manager.Update.
        if (GUIManager.IsHeadless()) return;
        Ui.Tick();
        // An exception in Manager.Update is logged, and the window update and key handling still
        // run this frame.
        try { Manager.Update(); }
        catch (Exception e) { Log.LogError("Companion manager: " + e); }
        CompanionUI.Update();

        Player p = Player.m_localPlayer;
        // Without a local player, the window is closed and no keys are read.
        if (p == null) { if (CompanionUI.IsOpen) CompanionUI.Close(); return; }
        bool typing = Ui.IsTyping;

        if (CompanionUI.IsOpen)
        {
            bool esc = ZInput.GetKeyDown(KeyCode.Escape);
            // The frame check stops the press that opened the window from closing it at once. A
            // window opened in frame 100 can only close from frame 102 on.
            bool key = !typing && WindowKey.Value.IsDown() && Time.frameCount > CompanionUI.OpenedFrame + 1;
            if (esc || key || p.IsDead()) CompanionUI.Close();
            // While the window is open, Update returns here, so the command key is not handled.
            return;
        }

        // Keys are ignored while the console, chat, text input, menu, map, inventory or store is
        // showing, or the player is in a cutscene.
        if (typing || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
            TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() ||
            InventoryGui.IsVisible() || StoreGui.IsVisible() || p.InCutscene()) return;

        if (WindowKey.Value.IsDown())
        {
            CompanionUI.Open(Lair.Nearest(p.transform.position, 6f));
            return;
        }
        // Holding either Control key cancels the command, so a Control+U press is not also read as
        // the plain command key.
        if (CommandKey.Value.IsDown() && !ZInput.GetKey(KeyCode.LeftControl) && !ZInput.GetKey(KeyCode.RightControl))
            Manager.Command();
    }

    private void OnDestroy()
    {
        // UnpatchSelf removes every patch made under PluginGUID, including the ones Compat added.
        if (HarmonyInstance != null) HarmonyInstance.UnpatchSelf();
    }
}
