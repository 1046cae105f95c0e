// Stand-in for the game's screens and text: messages, chat lines and console output print one
// line each; the console runs registered commands; Localization resolves $tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class GameOutput
{
    /// <summary>Where everything the game shows a player goes (standard output by default).</summary>
    public static Action<string> Sink = System.Console.WriteLine;
    public static void Show(string kind, string text) => Sink("[" + kind + "] " + Localization.instance.Localize(text ?? ""));
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();
    private string _language = "English";
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    private Localization()
    {
        _words["KEY_Use"] = "E";
        _words["KEY_AltPlace"] = "Shift";
        _words["msg_noroom"] = "Your inventory is full";
        _words["msg_added"] = "Added";
        _words["msg_youdied"] = "You died";
        _words["msg_noteleport"] = "You can't teleport while carrying that";
        _words["msg_missingrequirement"] = "Missing requirements";
        _words["msg_cantuseon"] = "That can't be used here";
        _words["msg_cantopen"] = "You can't open this";
        _words["msg_inuse"] = "In use";
        _words["piece_container_open"] = "Open";
        _words["piece_container_empty"] = "Empty";
        _words["inventory_pickup"] = "Pick up";
        _words["hud_tamefollow"] = "Follow";
        _words["hud_tamestay"] = "Stay";
        _words["msg_missingstation"] = "Requires a crafting station";
    }

    public string GetSelectedLanguage() => _language;
    public void AddWord(string key, string value) => _words[key.TrimStart('$')] = value;

    /// <summary>Takes the translations that Jotunn's localizations hold for the selected language.</summary>
    internal void Refresh()
    {
        foreach (Jotunn.Entities.CustomLocalization l in Jotunn.Managers.LocalizationManager.All)
            if (l.Translations.TryGetValue(_language, out Dictionary<string, string> d) || l.Translations.TryGetValue("English", out d))
                foreach (KeyValuePair<string, string> kv in d) _words[kv.Key] = kv.Value;
    }

    public string Localize(string text) => text == null ? null : s_token.Replace(text, m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The icon and showAmountOne are ignored, and the text goes out as one printed line, where the
    /// game draws the message on the HUD with its icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmountOne = false) =>
        GameOutput.Show(type.ToString(), amount > 1 ? text + " x" + amount : text);
}

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
        public string Command, Description;
        public Action<string[]> Run;
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected bool m_focused;

    public static void AddCommand(string name, string help, Action<string[]> run) =>
        commands[name.ToLowerInvariant()] = new ConsoleCommand { Command = name, Description = help, Run = run };

    public void AddString(string text) => GameOutput.Show(GetType().Name, text);
    public void Print(string text) => AddString(text);

    /// <summary>Runs a typed command line: the command word, then its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored here, so every registered command runs, while the game's
        // console also turns away cheat commands when cheats are off.
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (commands.TryGetValue(parts[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            try { cmd.Run(parts.Skip(1).ToArray()); }
            catch (Exception e) { AddString("Error: " + e.Message); }
        }
        else if (!silentFail) AddString("Unknown command: " + parts[0]);
    }

    public bool HasFocus() => m_focused;
}

public class Console : Terminal
{
    public static Console instance;
    public static bool Visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => Visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The line is printed with a speaker name instead of floating above the talker, and offset,
    /// cullDistance, ttl and large are ignored.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        Character c = talker != null ? talker.GetComponent<Character>() : null;
        GameOutput.Show("Say", (c != null ? c.GetHoverName() : talker != null ? Utils.GetPrefabName(talker) : topic) + ": " + text);
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    /// <summary>
    /// Fixed to false, so the code never sees a gamepad, where the game reports whether one is in
    /// use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    /// <summary>
    /// Fixed to false, where the game reports whether its text input dialog is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    /// <summary>
    /// Fixed to false, where the game reports whether the trader's window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool _visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance._visible;
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && InventoryGui.ClosedFrame != Time.frameCount && !InventoryGui.IsVisible()) _visible = !_visible;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Fixed to false, where the game reports whether its radial menu is open.
    /// </summary>
    public static bool InRadial() => false;
}

public class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character; public GameObject m_gui; public GuiBar m_healthFast; public TMPro.TextMeshProUGUI m_name; }
    public static EnemyHud instance;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        HudData hud = m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = new GameObject("Name", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>() };
        hud.m_name.transform.SetParent(gui.transform, false);
        hud.m_name.text = c.GetHoverName();
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float v) => m_value = v;
    /// <summary>
    /// An empty body, so the bar's color never changes in this stub, unlike the game's bar.
    /// </summary>
    public void SetColor(Color c) { }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public void Set(string topic, string text, RectTransform anchor = null) { m_topic = topic; m_text = text; }
}

public class UIInputHandler : MonoBehaviour { }

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer = new UnityEngine.Audio.AudioMixer("Master", "SFX", "Music", "GUI");
    public void Awake() => instance = this;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }
    public static Minimap instance;
    public GameObject m_smallRoot;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    private bool _open;

    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public void Update() { }
    public static bool IsOpen() => instance != null && instance._open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    /// <summary>
    /// Each call makes a new blank 32 by 32 sprite named after the pin type, where the game returns
    /// that type's own icon.
    /// </summary>
    public Sprite GetSprite(PinType type) => Sprite.Create(new Texture2D(32, 32) { name = type.ToString() }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    public bool RemovePin(Vector3 pos, float radius) => m_pins.RemoveAll(p => Utils.DistanceXZ(p.m_pos, pos) < radius) > 0;
}
