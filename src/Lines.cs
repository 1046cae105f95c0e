/*
 * Loads phrase sections keyed by lowercase "key.species" tokens from the embedded file for the
 * current language, falling back to English, then replaces whole sections from a same-named file
 * in the config folder. The cache rebuilds when Loc.LangCode changes or after Reload. Pick
 * throttles speech with a global gap and a per-key cooldown, prefers the species section over the
 * wildcard one, avoids repeating the previous entry and fills placeholders. Ambient compares fresh
 * player and world readings with static fields and passes keys to Manager.Line, mostly only when a
 * state changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Companions;

/// <summary>The pet's voice. Lines live in a plain text file per language: tokens [key.speciesId] and [key.*] open
/// sections, one line per spoken phrase. A file of the same name in the config folder overrides sections, and forced
/// lines skip the per-key cooldown.</summary>
internal static class Lines
{
    /// <summary>
    /// Null means not loaded yet; Ensure rebuilds it on first use or when the language changes.
    /// </summary>
    private static Dictionary<string, List<string>> _lines;  // tokens depend on the active language
    private static string _lang = "";
    /// <summary>
    /// Per key, the Time.time at which an unforced Pick may use that key again.
    /// </summary>
    private static readonly Dictionary<string, float> KeyCooldown = new();
    // the last index used per (token, species)
    private static readonly Dictionary<string, int> LastIndex = new();
    /// <summary>
    /// Keys not listed here get a 45 second cooldown in Pick.
    /// </summary>
    private static readonly Dictionary<string, float> LongCooldown = new()
    {
        { "cold", 300f }, { "lowhp", 90f }, { "hungry", 900f }, { "boss_near", 300f }, { "trader", 1200f },
        { "idle", 300f }, { "rain", 600f }, { "swim", 240f }, { "sail", 600f }, { "dungeon", 300f },
        { "rested", 1200f }, { "fight", 60f }, { "kill", 60f },
    };
    /// <summary>
    /// Starts far in the past so the first Pick is not blocked by the 8 second gap.
    /// </summary>
    private static float _lastSpoke = -100f;
    private static float _nextAmbient;

    /// <summary>
    /// Last seen readings; Ambient speaks when a new reading differs from these, and a biome of
    /// None means none recorded yet.
    /// </summary>
    private static Heightmap.Biome _biome;
    private static bool _night;
    private static bool _wet;
    private static bool _interior;
    private static bool _ship;
    private static bool _swim;
    private static bool _rested;
    private static float _stillFor;
    private static int _traderScan;
    private static Vector3 _lastOwnerPos;
    /// <summary>
    /// Time.time of the last entry into each lowercase biome name, used to hold back repeat
    /// announcements for 600 seconds.
    /// </summary>
    private static readonly Dictionary<string, float> BiomeSeen = new();

    /// <summary>Clears the speech cooldowns and the remembered biomes.</summary>
    public static void ResetCooldowns()
    {
        KeyCooldown.Clear();
        _lastSpoke = -100f;
        _nextAmbient = Time.time + 90f;
        // Resetting to None makes the next biome reading count as the first, so it is stored
        // without a line.
        _biome = Heightmap.Biome.None;
        BiomeSeen.Clear();
    }

    private static void Ensure()
    {
        string lang = Loc.LangCode;
        // Returns early only when the cache exists and the language is unchanged.
        if (_lines != null && lang == _lang) { return; }
        _lang = lang;
        _lines = new Dictionary<string, List<string>>();
        // lines_<lang>.txt, falling back to English when a translation is missing
        Parse(ReadEmbedded("lines_" + lang + ".txt") ?? ReadEmbedded("lines_en.txt") ?? "", _lines);
        try
        {
            string path = System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Companions"), "lines_" + lang + ".txt");
            if (System.IO.File.Exists(path))
            {
                Dictionary<string, List<string>> extra = new();
                Parse(System.IO.File.ReadAllText(path, Encoding.UTF8), extra);
                // An override section replaces the embedded list for that token outright; tokens
                // the override lacks keep their embedded lines.
                foreach (KeyValuePair<string, List<string>> kv in extra) { _lines[kv.Key] = kv.Value; }
                Plugin.Log.LogInfo("Companion lines: " + extra.Count + " sections overridden from " + path);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Companion lines override: " + e.Message); }
    }

    /// <summary>Drops the cache so the next speech reloads the lines.</summary>
    public static void Reload() => _lines = null;

    private static string ReadEmbedded(string file)
    {
        System.Reflection.Assembly asm = typeof(Lines).Assembly;
        // Resources are looked up under the "Companions." prefix; a missing one yields null so the
        // ?? chain in Ensure moves on.
        using (System.IO.Stream st = asm.GetManifestResourceStream("Companions." + file))
        {
            if (st == null) { return null; }
            using (System.IO.StreamReader r = new(st, Encoding.UTF8)) { return r.ReadToEnd(); }
        }
    }

    /// <summary>
    /// Trimming also strips a trailing \r from CRLF files. Blank and # lines are skipped, and lines
    /// before the first header are dropped. A repeated header appends to its existing list. Tokens
    /// are lowercased, e.g. "[Hello.Wolf]" becomes "hello.wolf", so lookups match only lowercase
    /// key and species.
    /// </summary>
    internal static void Parse(string text, Dictionary<string, List<string>> into)
    {
        List<string> cur = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) { continue; }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                string token = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                if (!into.TryGetValue(token, out cur)) { cur = new List<string>(); into[token] = cur; }
            }
            else if (cur != null) { cur.Add(line); }
        }
    }

    /// <summary>How many [token] sections were loaded.</summary>
    internal static int SectionCount { get { Ensure(); return _lines.Count; } }

    /// <summary>
    /// Returns "" when throttled or when neither "key.species" nor "key.*" has lines. Unforced
    /// speech needs the key's cooldown expired and 8 seconds since any line; forced speech needs
    /// only 1.2 seconds.
    /// </summary>
    public static string Pick(string species, string key, bool force, string item, Companion c)
    {
        Ensure();
        float now = Time.time;
        if (!force)
        {
            if (KeyCooldown.TryGetValue(key, out float ready) && now < ready) { return ""; }
            if (now - _lastSpoke < 8f) { return ""; }
        }
        else if (now - _lastSpoke < 1.2f) { return ""; }

        List<string> pool;
        if (!_lines.TryGetValue(key + "." + species, out pool) || pool.Count == 0)
        {
            if (!_lines.TryGetValue(key + ".*", out pool) || pool.Count == 0) { return ""; }
        }
        // never repeat the same entry back to back for a given token and species
        string cacheKey = key + "." + species;
        // The index is stored per key and species even when the wildcard pool was used. With pool
        // size 3, last 2 and draw 2, the pick moves to (2+1)%3 = 0.
        LastIndex.TryGetValue(cacheKey, out int last);
        int i = UnityEngine.Random.Range(0, pool.Count);
        if (pool.Count > 1 && i == last) { i = (i + 1) % pool.Count; }
        LastIndex[cacheKey] = i;
        // Forced lines also set the cooldown, e.g. "cold" blocks unforced repeats for 300 seconds.
        KeyCooldown[key] = now + (LongCooldown.TryGetValue(key, out float cooldown) ? cooldown : 45f);
        _lastSpoke = now;
        return Fill(pool[i], item, c);
    }

    private static string Fill(string s, string item, Companion c)
    {
        // Text without '{' is returned as is; a missing player, companion or item leaves its
        // placeholder empty.
        if (s.IndexOf('{') < 0) { return s; }
        Player p = Player.m_localPlayer;
        StringBuilder sb = new(s);
        sb.Replace("{player}", p != null ? p.GetPlayerName() : "");
        sb.Replace("{pet}", c != null ? c.PetName : "");
        sb.Replace("{level}", c != null ? c.Level.ToString() : "");
        sb.Replace("{item}", item != null ? Localization.instance.Localize(item) : "");
        // biome names come out in the player's language, not always English
        sb.Replace("{biome}", p != null ? Loc.T("biome_" + p.GetCurrentBiome().ToString().ToLowerInvariant()) : "");
        return sb.ToString();
    }

    public static void Ambient(Companion c, Player p)
    {
        if (c == null || p == null || !Plugin.Speech.Value) { return; }
        float now = Time.time;

        Heightmap.Biome b = p.GetCurrentBiome();
        // None readings are ignored, so the stored biome stays the last real one.
        if (b != _biome && b != Heightmap.Biome.None)
        {
            bool first = _biome == Heightmap.Biome.None;
            _biome = b;
            string bn = b.ToString().ToLowerInvariant();
            // Announced only when the biome was never seen or was last entered over 600 seconds
            // ago; the timestamp is refreshed either way.
            if (!first && (!BiomeSeen.TryGetValue(bn, out float last) || now - last > 600f))
            { BiomeSeen[bn] = now; Manager.Line(c, "biome_" + bn); }
            else { BiomeSeen[bn] = now; }
        }

        bool night = EnvMan.instance != null && EnvMan.IsNight();
        // Night and morning both speak on change; the checks below speak only when a state turns
        // on.
        if (night != _night) { _night = night; Manager.Line(c, night ? "night" : "morning"); }

        bool wet = EnvMan.IsWet();
        if (wet != _wet) { _wet = wet; if (wet) { Manager.Line(c, "rain"); } }

        bool inDungeon = p.InInterior();
        if (inDungeon != _interior) { _interior = inDungeon; if (inDungeon) { Manager.Line(c, "dungeon"); } }

        bool onShip = p.GetStandingOnShip() != null;
        if (onShip != _ship) { _ship = onShip; if (onShip) { Manager.Line(c, "sail"); } }

        bool swim = p.IsSwimming();
        if (swim != _swim) { _swim = swim; if (swim) { Manager.Line(c, "swim"); } }

        SEMan se = p.GetSEMan();
        if (se != null)
        {
            bool rested = se.HaveStatusEffect(SEMan.s_statusEffectRested);
            if (rested != _rested) { _rested = rested; if (rested) { Manager.Line(c, "rested"); } }
            // cold, either status
            if (se.HaveStatusEffect(SEMan.s_statusEffectFreezing) || se.HaveStatusEffect(SEMan.s_statusEffectCold))
            { Manager.Line(c, "cold"); }
        }

        // Below a quarter of max health, e.g. under 50 of 200.
        if (p.GetHealth() < p.GetMaxHealth() * 0.25f && !p.IsDead()) { Manager.Line(c, "lowhp"); }

        foreach (Character boss in Character.GetAllCharacters())
        {
            if (boss == null || !boss.IsBoss() || boss.IsDead()) { continue; }
            // 3600 is 60 squared, so a living boss within 60 units triggers the line.
            if ((boss.transform.position - p.transform.position).sqrMagnitude < 3600f) { Manager.Line(c, "boss_near"); break; }
        }

        // Moving less than 0.2 units (0.04 squared) since the previous call counts as still.
        bool still = (p.transform.position - _lastOwnerPos).sqrMagnitude < 0.04f;
        _lastOwnerPos = p.transform.position;
        _stillFor = still ? _stillFor + 2f : 0f;
        // Each still call adds 2, so the line comes after 46 still calls; resetting to -200 means
        // another needs 146 more.
        if (_stillFor > 90f) { _stillFor = -200f; Manager.Line(c, "idle"); }

        PetData pet = Manager.Active;
        // Hungry needs bond below 35 and FedUntil earlier than the server time in ticks, compared
        // with 0 when there is no ZNet.
        if (pet != null && pet.Bond < 35f && pet.FedUntil < (ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0)) { Manager.Line(c, "hungry"); }

        // Traders are searched only every fifth call; 225 is 15 squared.
        if (++_traderScan % 5 == 0)
        {
            foreach (Trader trader in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader != null && (trader.transform.position - p.transform.position).sqrMagnitude < 225f)
                { Manager.Line(c, "trader"); break; }
            }
        }

        if (now >= _nextAmbient)
        {
            // The interval is jittered by 0.6 to 1.4, so a setting of 300 gives 180 to 420
            // seconds.
            _nextAmbient = now + Plugin.SpeechInterval.Value * UnityEngine.Random.Range(0.6f, 1.4f);
            // half the time a line about where you are, otherwise a bonding line when the bond is high, or a general one
            string ambientKey = "ambient_" + b.ToString().ToLowerInvariant();
            Ensure();
            // The biome line is chosen only when a section exists for this species or the
            // wildcard.
            if (UnityEngine.Random.value < 0.5f && (_lines.TryGetValue(ambientKey + "." + c.SpeciesId, out _) || _lines.TryGetValue(ambientKey + ".*", out _))) { Manager.Line(c, ambientKey); }
            else if (pet != null && pet.Bond >= 75f && UnityEngine.Random.value < 0.4f) { Manager.Line(c, "bond_high"); }
            else { Manager.Line(c, "ambient"); }
        }
    }
}
