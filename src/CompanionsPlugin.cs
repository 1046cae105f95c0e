/*
 * Bootstraps the Companions plugin. Awake loads the asset bundle and localization, then sets up
 * ServerSync and binds every configuration entry, moving values from older section and key names
 * into the current ones. After that it registers assets, audio, Harmony patches and the invoker,
 * saves the config once and starts a file watcher. The static config entries are read elsewhere,
 * and their SettingChanged handlers push edits into the other components. External edits to the
 * config file schedule a delayed reload that Update performs. OnDestroy undoes the setup only on
 * the instance that performed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Companions;

[BepInDependency("caldebex.BiomeLock", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(PluginId, PluginName, PluginVersion)]
public class CompanionsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared Harmony instance: Awake applies every patch in the assembly with PatchAll, and
    /// OnDestroy removes them again with UnpatchSelf.
    /// </summary>
    internal static readonly Harmony H = new("caldebex.Companions");
    internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(PluginName);
    public const string PluginId = "caldebex.Companions";
    public const string PluginName = "Companions";
    public const string PluginVersion = "1.2.1";

    /// <summary>
    /// These entries stay null until BindConfiguration assigns them, so any code that reads their
    /// Value must run after Awake has bootstrapped successfully.
    /// </summary>
    internal static ConfigEntry<float> FlightHeight = null!;
    internal static ConfigEntry<bool> WeightEnabled = null!;
    internal static ConfigEntry<string> BlockedItems = null!;
    internal static ConfigEntry<bool> TeleportCompanion = null!;
    internal static ConfigEntry<bool> WaitAtDungeonEntrance = null!;
    internal static ConfigEntry<bool> CatchUpTeleport = null!;
    internal static ConfigEntry<float> CatchUpDistance = null!;
    internal static ConfigEntry<bool> ShowMapIcon = null!;
    internal static ConfigEntry<CompanionCollectionMode> CollectionMode = null!;
    internal static ConfigEntry<float> CollectionRadius = null!;
    internal static ConfigEntry<float> CollectionDetectionRadius = null!;
    internal static ConfigEntry<float> CollectionMaxOwnerDistance = null!;
    internal static ConfigEntry<CompanionCollectionMode> PickableMode = null!;
    internal static ConfigEntry<float> PickableDetectionRadius = null!;
    internal static ConfigEntry<KeyboardShortcut> CallKey = null!;
    internal static ConfigEntry<KeyboardShortcut> FollowStayKey = null!;
    internal static ConfigEntry<KeyboardShortcut> OpenChestKey = null!;
    internal static ConfigEntry<CompanionSelectModifier> SelectModifier = null!;

    /// <summary>
    /// The static flag stops a second plugin instance from bootstrapping again. The per-instance
    /// flag makes sure only the instance that did the setup tears it down.
    /// </summary>
    private static bool _bootstrapped;
    private bool _ownsBootstrap;
    private bool _quitting;
    /// <summary>
    /// Seconds to wait after the last file event before reloading. Each event pushes the deadline
    /// forward, so a burst of writes at 0.0 s and 0.3 s produces a single reload at 0.8 s.
    /// </summary>
    private const float ConfigReloadDelay = 0.5f;

    /// <summary>
    /// Appended to the description of each keyboard shortcut entry.
    /// </summary>
    private const string AcceptedKeyNames =
        "Accepted key names (ranges include every numbered key): None, A-Z, Alpha0-Alpha9, F1-F24, Keypad0-Keypad9, "
        + "KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals, Backspace, Tab, "
        + "Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown, UpArrow, DownArrow, LeftArrow, "
        + "RightArrow, Numlock, CapsLock, ScrollLock, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, "
        + "AltGr, LeftCommand, RightCommand, LeftMeta, RightMeta, LeftApple, RightApple, LeftWindows, RightWindows, Help, "
        + "Print, SysReq, Break, Menu, Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, "
        + "Asterisk, Plus, Comma, Minus, Period, Slash, Colon, Semicolon, Less, Equals, Greater, Question, At, LeftBracket, "
        + "Backslash, RightBracket, Caret, Underscore, BackQuote, LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, "
        + "Mouse0-Mouse6, WheelUp, WheelDown, JoystickButton0-JoystickButton19 and Joystick1Button0-Joystick8Button19 "
        + "(joysticks 1-8, buttons 0-19). Use one key name or combine names with +, e.g. H, Mouse3, E + LeftShift, "
        + "H + LeftControl + LeftAlt. Mouse0 = left, Mouse1 = right, Mouse2 = middle, Mouse3-Mouse6 = additional buttons. "
        + "Gamepad mode keeps the game's bindings.";

    /// <summary>
    /// Created in SetupServerSync. Cfg throws while it is still null, so SetupServerSync has to run
    /// before any entry is bound.
    /// </summary>
    internal static ConfigSync ConfigSync = null!;

    private FileSystemWatcher? _configWatcher;
    /// <summary>
    /// A negative value means no reload is pending. The deadline uses real time, so a paused or
    /// scaled game clock does not hold it back.
    /// </summary>
    private float _reloadAt = -1f;
    /// <summary>
    /// Stops a nested ReloadConfig while a reload is already in progress.
    /// </summary>
    private bool _reloadInProgress;

    private void Awake()
    {
        // A later instance returns here without setting _ownsBootstrap, so its OnDestroy does
        // nothing.
        if (_bootstrapped) return;
        // When the bundle fails to load, nothing is bound or patched and _bootstrapped stays
        // false.
        if (!CompanionsAssets.LoadBundle(out var error))
        {
            Logger.LogError(error);
            return;
        }

        LocalizationManager.Localizer.Load();
        _ownsBootstrap = true;
        // Automatic saving is turned off while dozens of entries are bound and legacy keys are
        // removed, so the file is not rewritten after every call. The finally block restores the
        // setting even if a step throws.
        var previousSaveOnConfigSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            // Order matters here: Cfg needs ConfigSync, so server sync is set up first, and the
            // patches are applied only after the configuration they read has been bound.
            SetupServerSync();
            BindConfiguration();
            ModConfig.Bind(Config);
            CompanionsAssets.Register();
            CompanionsAudio.Initialize(CompanionsAssets.Bundle);
            H.PatchAll();
            CompanionsInvoker.Initialize();
            // This flag is set only after every step has succeeded. If a step throws,
            // _ownsBootstrap is already true, so OnDestroy still tears down whatever was set up.
            _bootstrapped = true;
        }
        finally
        {
            Config.SaveOnConfigSet = previousSaveOnConfigSet;
        }

        // A single save writes the entries under their current names. The removed legacy
        // definitions are no longer part of the entries being written.
        Config.Save();
        // The watcher is created after the save, so the plugin's own write does not schedule a
        // reload.
        SetupConfigWatcher();
    }

    /// <summary>
    /// Recorded so OnDestroy can tell shutdown at application quit apart from other destruction.
    /// </summary>
    private void OnApplicationQuit() => _quitting = true;

    private void OnDestroy()
    {
        if (!_ownsBootstrap) return;
        // The invoker is unregistered only when the application is not quitting. The remaining
        // teardown runs in both cases.
        if (!_quitting) CompanionsInvoker.Unregister();
        CompanionsNetwork.Unregister();
        H.UnpatchSelf();
        DisposeConfigWatcher();
        // Resetting the static state together with _bootstrapped lets a later Awake bootstrap
        // again from a clean slate.
        ClearStaticState();
        _bootstrapped = false;
    }

    private static void ClearStaticState()
    {
        CompanionsInvoker.Reset();
        CompanionsNetwork.Reset();
        CompanionsTracker.Reset();
        CompanionsCatchUp.Reset();
        CompanionsTeleport.Reset();
        CompanionsCollectionSelection.Close();
        CompanionsMapIcons.Clear();
        CompanionsControls.InvalidateLabels();
        CompanionCollector.ResetStatics();
    }

    private void BindConfiguration()
    {
        WeightEnabled = Cfg("01 - General", "Enable Weight Limit", true,
            "If true, overloaded companions stay in place and cannot follow or teleport.",
            synced: true);
        // Toggling the weight limit re-evaluates every companion's weight state straight away.
        WeightEnabled.SettingChanged += (_, _) => CompanionWeight.RefreshAll();

        // Migration step: the old "02 - Flight" value, or 1.0 when it is absent, becomes the
        // default of the new General entry. For example, an old file holding 2.5 leads to a new
        // Flight Height of 2.5. If the new key already exists in the file, the file value wins.
        var legacyFlightHeight = Config.Bind("02 - Flight", "02.01 - Flight Height", 1.0f).Value;
        FlightHeight = Cfg("01 - General", "Flight Height", legacyFlightHeight,
            "Companion flight height in meters.",
            synced: true);
        const string defaultBlockedItems = "BlackMetal, BlackMetalScrap, Bronze, BronzeScrap, CharredCogwheel, Copper, CopperOre, CopperScrap, DragonEgg, DvergrNeedle, Flametal, FlametalNew, FlametalOre, FlametalOreNew, Gold, GoldOre, Iron, IronOre, Ironpit, IronScrap, MechanicalSpring, Silver, SilverOre, Tin, TinOre";
        // The same migration applies to the blocked item list, with the built-in ore and metal
        // list as the fallback default.
        var legacyBlockedItems = Config.Bind("03 - Companion Container", "03.01 - Blocked Items", defaultBlockedItems).Value;
        BlockedItems = Cfg("01 - General", "Blocked Items", legacyBlockedItems,
            "Comma-separated prefab names, item tokens, or localized names that companions cannot carry. Vanilla ores are preconfigured.",
            synced: true);
        // The legacy definitions are removed only after both values have been read, so they are
        // not saved back to the file.
        Config.Remove(new ConfigDefinition("02 - Flight", "02.01 - Flight Height"));
        Config.Remove(new ConfigDefinition("03 - Companion Container", "03.01 - Blocked Items"));

        BindContainerConfiguration();

        TeleportCompanion = Cfg("02 - Teleport", "02.01 - Follow Through Portals", CompanionsDefaults.TeleportCompanion,
            "If true, companions follow their owner through portals and other game teleports. "
            + "Dungeon entrances are controlled only by 02.02.");
        WaitAtDungeonEntrance = Cfg("02 - Teleport", "02.02 - Wait At Dungeon Entrance", CompanionsDefaults.WaitAtDungeonEntrance,
            "If true, companions wait at the dungeon entrance while you are inside and rejoin you when you leave. "
            + "While waiting they do nothing else. If false, they follow you inside. Independent of 02.01.");
        CatchUpTeleport = Cfg("02 - Teleport", "02.03 - Catch Up Teleport", CompanionsDefaults.CatchUpTeleport,
            "If true, a following companion that falls too far behind reappears next to its owner with its spawn effect. "
            + "Companions left behind by a portal while 02.01 is off are not pulled; they resume following once you come back near them.");
        // BepInEx clamps values to the acceptable range, so a file value of 500 is read as 300.
        CatchUpDistance = Cfg("02 - Teleport", "02.04 - Catch Up Distance", CompanionsDefaults.CatchUpDistance,
            "Distance in meters from the owner that triggers the catch-up teleport, from 20 to 300. "
            + "Keep it above 05.02 Max Owner Distance so collecting companions are not pulled back.",
            new AcceptableValueRange<float>(20.0f, 300.0f));

        CollectionMode = Cfg("03 - Collection Dropped", "03.01 - Mode", CompanionsDefaults.CollectionMode,
            "Collection of dropped items (items lying on the ground). "
            + "MarkedItems collects every item type selected in the companion chest into matching stacks and empty chest slots. "
            + "Select with the key in 05.06 + left-click; doing it on another stack of the same type moves the selection. "
            + "AllItems collects any allowed ground item. "
            + "None disables it. Items dropped by other players are never collected.");
        CollectionDetectionRadius = Cfg("03 - Collection Dropped", "03.02 - Detection Radius", CompanionsDefaults.DropDetectionRadius,
            "Radius in meters for finding dropped items while following, from 1 to 100.",
            new AcceptableValueRange<float>(CompanionsDefaults.MinDetectionRadius, CompanionsDefaults.MaxDetectionRadius));
        PickableMode = Cfg("04 - Collection Pickables", "04.01 - Mode", CompanionsDefaults.CollectionMode,
            "Harvesting of pickables such as raspberries, blueberries, mushrooms, thistle, flint and branches. "
            + "MarkedItems harvests only pickables whose item is selected in the companion chest "
            + "(same selection used for dropped items). AllItems harvests any pickable whose item is allowed. "
            + "None disables it. The yield goes straight into the chest; what is blocked or does not fit drops on the ground. "
            + "Never inside other players' wards.");
        PickableDetectionRadius = Cfg("04 - Collection Pickables", "04.02 - Detection Radius", CompanionsDefaults.PickableDetectionRadius,
            "Radius in meters for finding pickables while following, from 1 to 100. "
            + "Usually smaller than 03.02, so the companion only harvests what is close to you.",
            new AcceptableValueRange<float>(CompanionsDefaults.MinDetectionRadius, CompanionsDefaults.MaxDetectionRadius));
        CollectionRadius = Cfg("05 - Companion Control", "05.01 - Pickup Radius", CompanionsDefaults.PickupRadius,
            "Distance in meters at which the companion picks up dropped items and harvests pickables, from 1 to 30. "
            + "A staying companion only collects within this radius.",
            new AcceptableValueRange<float>(CompanionsDefaults.MinPickupRadius, CompanionsDefaults.MaxPickupRadius));
        CollectionMaxOwnerDistance = Cfg("05 - Companion Control", "05.02 - Max Owner Distance", CompanionsDefaults.MaxOwnerDistance,
            "A following companion stops collecting and returns to you beyond this distance in meters, from 10 to 150.",
            new AcceptableValueRange<float>(CompanionsDefaults.MinOwnerDistance, CompanionsDefaults.MaxMaxOwnerDistance));
        // Key bindings and the select modifier are bound with synced false, so each client keeps
        // its own. Every other entry uses Cfg's default and is synchronized.
        CallKey = Cfg("05 - Companion Control", "05.03 - Call Key", CompanionsDefaults.CallKey,
            "Calls your loaded companions from any distance: whether following, staying or collecting, "
            + "each one comes next to you and stays there. A companion waiting at a dungeon entrance is left as it is. "
            + "Set to None to disable. "
            + AcceptedKeyNames,
            synced: false);
        FollowStayKey = Cfg("05 - Companion Control", "05.04 - Follow Stay Key", CompanionsDefaults.FollowStayKey,
            "Key pressed while looking at your companion up close to toggle follow / stay. Set to None to disable. "
            + "Gamepads keep the game's interact button. "
            + AcceptedKeyNames,
            synced: false);
        OpenChestKey = Cfg("05 - Companion Control", "05.05 - Open Chest Key", CompanionsDefaults.OpenChestKey,
            "Key pressed while looking at your companion up close to open its chest. Set to None to disable. "
            + "Gamepads keep the game's alternate interact. "
            + AcceptedKeyNames,
            synced: false);
        SelectModifier = Cfg("05 - Companion Control", "05.06 - Select For Collection Key", CompanionsDefaults.SelectModifier,
            "Hold this key and left-click an item in the companion chest to select or clear it for collection (dropped items and pickables). "
            + "Accepted values: Alt (LeftAlt or RightAlt), Ctrl (LeftControl or RightControl), Shift (LeftShift or RightShift).",
            synced: false);

        ShowMapIcon = Cfg("06 - Map", "06.01 - Show Map Icon", CompanionsDefaults.ShowMapIcon,
            "If true, your companions are shown on the minimap and the large map, at any distance.");
        // The handlers are attached after every entry is bound, so the values loaded during
        // binding do not trigger refreshes.
        FlightHeight.SettingChanged += (_, _) => CompanionsFlight.RefreshHeight();
        CallKey.SettingChanged += (_, _) => CompanionsControls.InvalidateLabels();
        FollowStayKey.SettingChanged += (_, _) => CompanionsControls.InvalidateLabels();
        OpenChestKey.SettingChanged += (_, _) => CompanionsControls.InvalidateLabels();
        BlockedItems.SettingChanged += (_, _) => CompanionsContainer.ReloadBlocklist(BlockedItems.Value);
        // Each of the six collection settings rebuilds the collector sensors, because mode and
        // radii feed into the same detection setup.
        CollectionMode.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        CollectionRadius.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        CollectionDetectionRadius.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        CollectionMaxOwnerDistance.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        PickableMode.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        PickableDetectionRadius.SettingChanged += (_, _) => CompanionCollector.RefreshSensors();
        // SettingChanged does not fire for the initial value, so the blocklist is loaded once
        // explicitly here.
        CompanionsContainer.ReloadBlocklist(BlockedItems.Value);
    }

    private void BindContainerConfiguration()
    {
        // Section names use the English token so both language editions produce the same config keys.
        var english = LoadEnglishTexts();
        // Each companion definition gets its own section. For example, an Id of 3 with the English
        // name Wolf gives "07.3 - Wolf Container". When no English text is found, the name falls
        // back to "Companion 3".
        foreach (var definition in CompanionsRegistry.All)
        {
            var englishName = GetEnglishName(english, definition.CompanionNameToken, "Companion " + definition.Id);
            var section = "07." + definition.Id + " - " + englishName + " Container";
            var widthEntry = Cfg(section, "01 - Width", definition.DefaultContainerWidth,
                $"Container width for the {englishName}, from 1 to 8.", new AcceptableValueRange<int>(1, 8));
            var heightEntry = Cfg(section, "02 - Height", definition.DefaultContainerHeight,
                $"Container height for the {englishName}, from 1 to 8.", new AcceptableValueRange<int>(1, 8));
            // The default weight is chosen by prefab suffix: a prefab ending in "_baby" gets 300,
            // one ending in "_big" gets 1000, and any other gets 500.
            var defaultMaxWeight = definition.CompanionPrefab.EndsWith("_baby") ? 300.0f
                : definition.CompanionPrefab.EndsWith("_big") ? 1000.0f
                : 500.0f;
            var maxWeightEntry = Cfg(section, "03 - Maximum Weight", defaultMaxWeight,
                $"Maximum carry weight for the {englishName} before it stops moving.", new AcceptableValueRange<float>(1.0f, 1000000.0f));
            // The value is copied into the definition at bind time. The handler below keeps the
            // copy current and re-evaluates weights when the entry changes.
            definition.MaxCarryWeight = maxWeightEntry.Value;
            maxWeightEntry.SettingChanged += (_, _) =>
            {
                definition.MaxCarryWeight = maxWeightEntry.Value;
                CompanionWeight.RefreshAll();
            };
            definition.ContainerWidth = widthEntry.Value;
            definition.ContainerHeight = heightEntry.Value;
            // Width and height changes are written only into the definition.
            widthEntry.SettingChanged += (_, _) => definition.ContainerWidth = widthEntry.Value;
            heightEntry.SettingChanged += (_, _) => definition.ContainerHeight = heightEntry.Value;
        }
    }

    /// <summary>
    /// Returns an empty dictionary when the embedded file is missing, empty or malformed. Every
    /// lookup then falls back to its default name.
    /// </summary>
    private Dictionary<string, string> LoadEnglishTexts()
    {
        try
        {
            var pristine = LocalizationManager.Localizer.ReadEmbeddedFileBytes("translations.English.yml", typeof(CompanionsPlugin).Assembly);
            if (pristine == null) return new Dictionary<string, string>();
            // A leading byte order mark is stripped so the first YAML key parses correctly.
            var text = System.Text.Encoding.UTF8.GetString(pristine).TrimStart('\uFEFF');
            // The deserializer returns null for an empty document, which is replaced with an empty
            // dictionary.
            return new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(text) ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("English translations could not be read: " + ex.Message);
            return new Dictionary<string, string>();
        }
    }

    private static string GetEnglishName(Dictionary<string, string> english, string token, string fallback)
    {
        // Tokens are stored with a leading $, while the YAML keys are not, so the $ is removed
        // before the lookup.
        var key = token.StartsWith("$") ? token.Substring(1) : token;
        if (!english.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return fallback;
        // Removes the characters =, newline, tab, backslash, both quote marks and square brackets,
        // any of which could break a config section header. For example, "Wolf [Tame]" becomes
        // "Wolf Tame". If nothing is left after cleaning, the fallback is used.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(value, @"[=\n\t\\""'\[\]]*", string.Empty).Trim();
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    private void Update()
    {
        // Runs only once a reload is pending and its deadline has passed. The pending flag is
        // cleared before reloading, so a single reload happens per deadline.
        if (_reloadAt < 0.0f || Time.realtimeSinceStartup < _reloadAt) return;
        _reloadAt = -1.0f;
        ReloadConfig();
    }

    private void SetupServerSync()
    {
        // The plugin's own version is set as the minimum required version, and the mod is marked
        // as required for connections.
        ConfigSync = new ConfigSync(Info.Metadata.GUID)
        {
            DisplayName = Info.Metadata.Name,
            CurrentVersion = Info.Metadata.Version.ToString(),
            MinimumRequiredVersion = Info.Metadata.Version.ToString(),
            ModRequired = true,
        };
        // This entry is bound directly, not through Cfg, so it is neither migrated nor marked with
        // a sync suffix. Browsable false hides it from the configuration manager UI through the
        // nested attributes class.
        var lockConfiguration = Config.Bind("01 - General", "Lock Configuration", true,
            new ConfigDescription("If true, the server locks synchronized configuration values.",
                (AcceptableValueBase?)null, new ConfigurationManagerAttributes { Browsable = false }));
        ConfigSync.AddLockingConfigEntry(lockConfiguration);
    }

    private ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description,
        AcceptableValueBase? acceptableValues = null, bool synced = true)
    {
        // Legacy names are mapped first. For example, section "02 - Teleport" with key "02.01 -
        // Follow Through Portals" maps to "04 - Teleport" and "04.01 - Follow Through Portals".
        // Section "07.3 - Wolf Container" maps to "03.3 - Wolf Container" with an unchanged key
        // such as "01 - Width". The General section has no legacy counterpart.
        if (ConfigSync is null) throw new InvalidOperationException("ServerSync has not been initialized.");
        var legacySection = section switch
        {
            "02 - Teleport" => "04 - Teleport",
            "03 - Collection Dropped" => "05 - Collection Dropped",
            "04 - Collection Pickables" => "06 - Collection Pickables",
            "05 - Companion Control" => "07 - Companion Control",
            "06 - Map" => "08 - Map",
            _ when section.StartsWith("07.") => "03" + section.Substring(2),
            _ => null,
        };
        if (legacySection is not null)
        {
            // The numeric key prefix is rewritten only when it repeats the section number.
            var legacyKey = key.StartsWith(section.Substring(0, 2) + ".")
                ? legacySection.Substring(0, 2) + key.Substring(2)
                : key;
            // Binding the legacy key yields its file value, or the current default when absent.
            // The legacy definition is then removed, and the value serves only as the default for
            // the new key.
            defaultValue = Config.Bind(legacySection, legacyKey, defaultValue).Value;
            Config.Remove(new ConfigDefinition(legacySection, legacyKey));
        }

        var configDescription = new ConfigDescription(
            description + (synced ? " [Synced with Server]" : " [Not Synced with Server]"),
            acceptableValues);
        var configEntry = Config.Bind(section, key, defaultValue, configDescription);
        SyncedConfigEntry<T> syncedConfig = ConfigSync.AddConfigEntry(configEntry);
        // When synced is false, ServerSync leaves the entry local to each machine, even on a
        // client connected to a server.
        syncedConfig.SynchronizedConfig = synced;

        return configEntry;
    }

    private void SetupConfigWatcher()
    {
        try
        {
            _configWatcher?.Dispose();
            // Only the single config file is watched. Events are marshalled through BepInEx's
            // synchronizing object, so the handlers can touch Unity state such as Time.
            _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
            };
            FileSystemEventHandler handler = (_, _) => ScheduleConfigReload();
            _configWatcher.Changed += handler;
            _configWatcher.Created += handler;
            // Renamed takes a different delegate type, so it gets its own lambda. Editors that
            // save by renaming a temporary file still trigger a reload this way.
            _configWatcher.Renamed += (_, _) => ScheduleConfigReload();
            _configWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // If the watcher cannot be created, the plugin keeps running without picking up
            // external file edits.
            Logger.LogWarning("Config file watcher disabled: " + ex.Message);
            _configWatcher?.Dispose();
            _configWatcher = null;
        }
    }

    private void ScheduleConfigReload()
    {
        // A disabled component receives no Update calls, so the reload runs immediately instead of
        // being scheduled.
        if (!isActiveAndEnabled) { ReloadConfig(); return; }
        _reloadAt = Time.realtimeSinceStartup + ConfigReloadDelay;
    }

    private void ReloadConfig()
    {
        if (_reloadInProgress) return;
        var previousSaveOnConfigSet = Config.SaveOnConfigSet;
        try
        {
            _reloadInProgress = true;
            // Watcher events are suspended and saving is off during the reload. SettingChanged
            // handlers fired by Reload then cannot write the file or schedule another reload.
            if (_configWatcher is not null) _configWatcher.EnableRaisingEvents = false;
            Config.SaveOnConfigSet = false;
            Config.Reload();
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown. The finally block still restores saving and
            // re-enables the watcher.
            Logger.LogError("Failed to reload configuration: " + ex);
        }
        finally
        {
            Config.SaveOnConfigSet = previousSaveOnConfigSet;
            _reloadInProgress = false;
            if (_configWatcher is not null) _configWatcher.EnableRaisingEvents = true;
        }
    }

    private void DisposeConfigWatcher()
    {
        // Any pending reload is cancelled before the watcher is released.
        _reloadAt = -1.0f;
        if (_configWatcher is null) return;
        _configWatcher.EnableRaisingEvents = false;
        _configWatcher.Dispose();
        _configWatcher = null;
    }

    /// <summary>
    /// Only the Browsable field is declared here, which is all the hidden lock entry needs.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
    }
}
