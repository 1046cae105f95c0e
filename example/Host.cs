/*
 * Drives the game for scripted runs. Start routes every log line and on-screen message into Print,
 * builds the world and the player, and adds each plug-in class of the Companions assembly in
 * dependency order, each on its own persistent GameObject. It then starts the game and fires the
 * vanilla-prefabs event. After that, Do takes one text action at a time and hands its verb to a
 * helper, and nearly every helper advances at least one frame so the mod can react before the next
 * action. Output keeps all printed lines, and Stop shuts the world down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The game and its loader, as far as the mod needs them: starts the stand-in world, loads the
    /// plug-ins of Companions.dll like BepInEx does, fires the game's start events, then runs
    /// frames and one player action at a time. Everything shown to the player is printed.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Every printed line in order, whether or not it was echoed; Print is its only writer.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        /// <summary>
        /// When false, lines still collect in Output but are not written to the console.
        /// </summary>
        public bool Echo = true;
        public Player Player { get; private set; }
        public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        public void Print(string line)
        {
            Output.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }

        public void Start()
        {
            // The sinks are set first, so anything logged while the world and the plug-ins are
            // built already reaches Output.
            Debug.Sink = Print;
            BepInEx.Logging.ManualLogSource.Sink = Print;
            GameOutput.Sink = Print;
            // The world is built before any plug-in component is added, so it already exists when
            // their components start.
            Player = StandInWorld.Build();
            foreach (Type t in LoadOrder(typeof(Companions.Plugin).Assembly))
            {
                // Each plug-in gets its own GameObject named after its class and kept across scene
                // loads, since AddComponent needs a host object.
                GameObject go = new GameObject(t.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                Plugins.Add((BaseUnityPlugin)go.AddComponent(t));
            }
            // Game start, the vanilla-prefabs event and one frame come only after every plug-in is
            // in place, so all plug-ins see them in the same order.
            StandInWorld.StartGame();
            Jotunn.Managers.PrefabManager.FireVanillaPrefabsAvailable();
            Frames.Tick();
        }

        /// <summary>The plug-in classes, each after the plug-ins it depends on.</summary>
        private static IEnumerable<Type> LoadOrder(Assembly asm)
        {
            // Only types carrying BepInPlugin take part, and each is yielded exactly once.
            List<Type> left = asm.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            HashSet<string> loaded = new HashSet<string>();
            while (left.Count > 0)
            {
                // The next type is the first one whose dependencies are all either yielded already
                // or not among the remaining plug-ins, so a dependency outside this assembly does
                // not hold it back. If none qualifies, as with two plug-ins that depend on each
                // other, left[0] is taken so the loop always ends. Example: with A depending on B
                // and B depending on nothing, B comes first, then A.
                Type next = left.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => loaded.Contains(d.DependencyGUID) || !left.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) ?? left[0];
                left.Remove(next);
                // Recording the GUID lets later types that depend on this plug-in qualify.
                loaded.Add(next.GetCustomAttribute<BepInPlugin>().GUID);
                yield return next;
            }
        }

        public void Stop() => StandInWorld.Shutdown();

        /// <summary>Runs one action line; false on quit.</summary>
        public bool Do(string line)
        {
            line = line.Trim();
            // A blank line or a line starting with '#' does nothing and keeps the run going; only
            // quit returns false.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            // The verb is everything before the first space; rest is the trimmed remainder, and a
            // splits rest on spaces without empty parts. Example: "give Wood 5" gives verb give,
            // rest "Wood 5" and a = [Wood, 5].
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "quit": return false;
                case "wait": Frames.Run(F(a[0])); break;
                // console passes the whole rest text, spaces included, to the game's console.
                case "console": global::Console.instance.TryRunCommand(rest); Frames.Tick(); break;
                case "key": Key(rest); break;
                case "screen": foreach (string t in UiProbe.VisibleTexts()) Print("[Screen] " + t); break;
                case "click": Click(rest); break;
                // field takes a one-based index into the InputFields found and activates that one.
                case "field": UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None)[int.Parse(a[0]) - 1].ActivateInputField(); break;
                case "type": if (!UiProbe.Type(rest)) Print("[Host] no field to type in"); Frames.Tick(); break;
                // give adds one item unless a count follows; a non-null result from AddItem counts
                // as success. Example: "give Wood" adds one Wood, "give Wood 5" adds five.
                case "give": Print(Player.GetInventory().AddItem(a[0], a.Length > 1 ? int.Parse(a[1]) : 1, 1, 0, 0L, "") != null ? "[Host] got " + rest : "[Host] cannot give " + rest); break;
                case "spawn": Spawn(a); break;
                // goto keeps the player's current height and moves only on X and Z.
                case "goto": Player.transform.position = new Vector3(F(a[0]), Player.transform.position.y, F(a[1])); Frames.Tick(); break;
                case "look": Look(F(a[0]), F(a[1])); break;
                case "use": Use(rest); break;
                // build places the piece at height 0 at the given X and Z.
                case "build": Print(Player.PlacePiece(a[0], new Vector3(F(a[1]), 0f, F(a[2]))) ? "[Host] built " + a[0] : "[Host] cannot build " + a[0]); Frames.Tick(); break;
                case "craft": Print(Player.Craft(a[0]) ? "[Host] crafted " + a[0] : "[Host] cannot craft " + a[0]); Frames.Tick(); break;
                case "equip": case "unequip": Equip(a[0], verb == "equip"); break;
                case "map": foreach (Minimap.PinData p in Minimap.instance.m_pins) Print("[Map] " + p.m_name + " at " + p.m_pos.ToString("F0")); break;
                case "config": EditConfig(rest); break;
                case "hurt": HitData hit = new HitData(); hit.m_damage.m_damage = F(a[0]); Player.Damage(hit); Frames.Tick(); break;
                // teleport reads X, then Z, then an optional Y that defaults to 0. Example:
                // "teleport 10 20 5000" targets (10, 5000, 20).
                case "teleport": Teleport(new Vector3(F(a[0]), a.Length > 2 ? F(a[2]) : 0f, F(a[1]))); break;
                case "attack": Attack(); break;
                case "setting": Setting(rest); break;
                default: Print("[Host] unknown action: " + verb); break;
            }
            return true;
        }

        /// <summary>
        /// Invariant culture makes a decimal point in a script parse the same on every machine's
        /// locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Presses the keys ("LeftControl+U") for one frame, then lets them go.</summary>
        private void Key(string keys)
        {
            // Key names match case-insensitively; an unknown name throws before any key is
            // pressed.
            KeyCode[] codes = keys.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            foreach (KeyCode k in codes) Input.Press(k);
            // All keys are held through one frame and released on the next, so the press and the
            // release fall on separate frames.
            Frames.Tick();
            foreach (KeyCode k in codes) Input.Release(k);
            Frames.Tick();
        }

        private void Spawn(string[] a)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(a[0]);
            if (prefab == null) { Print("[Host] no prefab " + a[0]); return; }
            // Without coordinates the prefab appears two metres in front of the player; an unknown
            // prefab name is printed and nothing spawns.
            Vector3 at = a.Length > 2 ? new Vector3(F(a[1]), 0f, F(a[2])) : Player.transform.position + Player.transform.forward * 2f;
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            Frames.Tick();
        }

        /// <summary>Looks at the nearest object with something to hover over within two metres of the point.</summary>
        private void Look(float x, float z)
        {
            // The point lies at height 0, so the facing rotation also tilts when the player stands
            // above or below it.
            Vector3 at = new Vector3(x, 0f, z);
            Player.transform.rotation = Quaternion.LookRotation(at - Player.transform.position);
            // Candidates are MonoBehaviours that are Hoverable or Interactable, not on the player,
            // and under 2 m away horizontally; the closest wins.
            Component best = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(c => (c is Hoverable || c is Interactable) && c.gameObject != Player.gameObject)
                .Where(c => Utils.DistanceXZ(c.transform.position, at) < 2f)
                .OrderBy(c => Utils.DistanceXZ(c.transform.position, at)).FirstOrDefault();
            // The hover target is replaced even when nothing is found, which clears an earlier
            // look.
            Player.m_hovering = best != null ? best.gameObject : null;
            Hoverable h = best != null ? best.GetComponents<MonoBehaviour>().OfType<Hoverable>().FirstOrDefault() : null;
            // Hover text is localized and its line breaks become " | " so it prints on one line;
            // an object without Hoverable prints its name instead.
            Print("[Host] looking at " + (h != null ? Localization.instance.Localize(h.GetHoverText()).Replace("\n", " | ") : best != null ? best.name : "nothing"));
            Frames.Tick();
        }

        /// <summary>Clicks a button by its label, holding a key if one comes first ("LeftShift+Wood x5").</summary>
        private void Click(string label)
        {
            int plus = label.IndexOf('+');
            // Only a prefix that parses as a KeyCode is held. "LeftShift+Wood x5" holds LeftShift
            // and clicks "Wood x5", while a label whose prefix is not a key name is clicked whole,
            // '+' included. A '+' in first place is never read as a key.
            KeyCode held = plus > 0 && Enum.TryParse(label.Substring(0, plus), true, out KeyCode k) ? k : KeyCode.None;
            if (held != KeyCode.None) { Input.Press(held); label = label.Substring(plus + 1); }
            if (!UiProbe.Click(label)) Print("[Host] no button: " + label);
            // The key is released before the frame ticks, so it is down only for the click itself.
            Input.Release(held);
            Frames.Tick();
        }

        private void Equip(string name, bool on)
        {
            ItemDrop.ItemData item = Player.GetInventory().GetItem(name, -1, true);
            if (item == null) Print("[Host] no " + name + " in the inventory");
            else if (on) Player.EquipItem(item);
            else Player.UnequipItem(item);
            Frames.Tick();
        }

        /// <summary>Reads "[Section] Key = value"; the section may be left out.</summary>
        private static (string section, string key, string value) SettingLine(string edit)
        {
            // The section is the text between a leading '[' and the first ']', and from skips both
            // brackets. Example: "[Jobs] WoodLimit = 300" gives section Jobs, from 6, key
            // WoodLimit and value 300. Without brackets the section is null and the key starts at
            // 0.
            string section = edit.StartsWith("[") ? edit.Substring(1, edit.IndexOf(']') - 1) : null;
            int from = section == null ? 0 : section.Length + 2;
            return (section, edit.Substring(from, edit.IndexOf('=') - from).Trim(), edit.Substring(edit.IndexOf('=') + 1).Trim());
        }

        /// <summary>Edits a setting in the config files as a player would in a text editor.</summary>
        private void EditConfig(string edit)
        {
            var (name, key, value) = SettingLine(edit);
            // The brackets are put back so the section compares with header lines as they appear
            // in the file.
            string section = name == null ? null : "[" + name + "]";
            foreach (string file in System.IO.Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            {
                string[] lines = System.IO.File.ReadAllLines(file);
                string at = null;
                // FindIndex calls the lambda line by line in order, so at holds the last header
                // seen. Lines before any header never match, and with no section given, any header
                // matches. The key must start the line and be followed by " =".
                int i = Array.FindIndex(lines, l => (at = l.StartsWith("[") ? l.Trim() : at) != null && (section == null || at == section) && l.StartsWith(key + " ="));
                if (i < 0) continue;
                // The line is rewritten whole as "key = value", and only the first file holding
                // the key changes.
                lines[i] = key + " = " + value;
                System.IO.File.WriteAllLines(file, lines);
                // After writing, it waits half a second of real time and then runs one second of
                // frames before the next action.
                System.Threading.Thread.Sleep(500);
                Frames.Run(1f);
                return;
            }
            // Reached only when no config file held the key.
            Print("[Host] no setting " + edit);
        }

        /// <summary>Sets a setting as the game's in-game mod settings menu does; BepInEx saves the file.</summary>
        private void Setting(string edit)
        {
            var (section, key, value) = SettingLine(edit);
            // Every loaded plug-in's config is searched; the first entry with the key, and with
            // the section when one was given, is used.
            BepInEx.Configuration.ConfigEntryBase entry = Plugins.SelectMany(p => p.Config.Keys.Select(d => p.Config[d]))
                .FirstOrDefault(e => (section == null || e.Definition.Section == section) && e.Definition.Key == key);
            if (entry == null) Print("[Host] no setting " + edit);
            else entry.SetSerializedValue(value);
            Frames.Tick();
        }

        /// <summary>Travels as through a portal, which refuses a player who isn't teleportable; a dungeon entrance (above 4000) doesn't ask.</summary>
        private void Teleport(Vector3 to)
        {
            // Destinations above 4000 in height skip the check. A refusal shows the game's
            // no-teleport message and the player stays where they are.
            if (to.y <= 4000f && !Player.IsTeleportable()) Player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            else Player.TeleportTo(to, Player.transform.rotation, true);
            // One second of frames follows either way.
            Frames.Run(1f);
        }

        /// <summary>Strikes the creature the player looks at.</summary>
        private void Attack()
        {
            // The target is the Character on the current hover object; anything else there is not
            // struck.
            Character target = Player.GetHoverObject() != null ? Player.GetHoverObject().GetComponent<Character>() : null;
            if (target == null) { Print("[Host] nothing to hit"); return; }
            float before = target.GetHealth();
            Player.MeleeHit(target);
            // Health is printed before and after with at most one decimal, e.g. "40 -> 32.5".
            Print("[Host] hit " + target.GetHoverName() + ": health " + before.ToString("0.#", CultureInfo.InvariantCulture) + " -> " + target.GetHealth().ToString("0.#", CultureInfo.InvariantCulture));
            Frames.Tick();
        }

        /// <summary>Uses what the player looks at ("use", "use alt"), or uses an item of the inventory on it ("use Raspberry").</summary>
        private void Use(string what)
        {
            GameObject go = Player.GetHoverObject();
            // The first Interactable component on the hovered object is the one used.
            Interactable i = go != null ? go.GetComponents<MonoBehaviour>().OfType<Interactable>().FirstOrDefault() : null;
            ItemDrop.ItemData item = Player.GetInventory().GetItem(what, -1, true);
            if (i == null) Print("[Host] nothing to use");
            else if (what.Length == 0 || what == "alt") i.Interact(Player, false, what == "alt");
            else if (item == null) Print("[Host] no " + what + " in the inventory");
            else if (!i.UseItem(Player, item)) Player.Message(MessageHud.MessageType.Center, "$msg_cantuseon");
            Frames.Tick();
        }
    }
}
