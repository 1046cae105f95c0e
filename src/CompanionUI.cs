/*
 * Runs one modal companion window on Jotunn's front canvas. Open builds the panel the first time
 * it is needed, blocks game input and shows a tab, and Close hides the panel and releases input.
 * Build lays out three pages of fixed-coordinate widgets once and keeps them in static fields and
 * lists. The refresh methods fill those widgets from Manager, Species and Talents state on a tab
 * switch, after every button action through Result, and every half second from Update while the
 * window is open. Button handlers call Manager, which returns null on success or a message on
 * failure; Status shows either outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    /// <summary>
    /// The companion window. One panel, three tabs: <c>tab_companion</c> for the pet you have with you,
    /// <c>tab_talents</c> for the permanent build, <c>tab_herd</c> for the roster. Built once, shown on demand.
    /// </summary>
    internal static class CompanionUI
    {
        /// <summary>
        /// Set by Open and cleared by Close; Update does nothing while it is false.
        /// </summary>
        public static bool IsOpen;
        /// <summary>
        /// Frame count stamped at each successful Open, public for callers to compare with the
        /// current frame.
        /// </summary>
        public static int OpenedFrame;

        /// <summary>
        /// Null until Build runs, and null again after Rebuild or a failed build; Open tests this
        /// to decide whether to build.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The lair the window was opened at, or null. AtLair measures distance to it, and Close
        /// clears it.
        /// </summary>
        private static Lair _lair;
        /// <summary>
        /// Selected page: 0 is the companion, 1 talents, 2 herd. It survives Close, so reopening
        /// returns to the same tab unless the roster is empty.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Seconds left until Update's next periodic Refresh.
        /// </summary>
        private static float _refresh;
        /// <summary>
        /// Time.time after which Update blanks the status line; Status sets it six seconds ahead.
        /// </summary>
        private static float _statusUntil;

        // The fixed design size. Everything is laid out against this.
        private const float W = 1040f;
        /// <summary>
        /// Panel height. Pages sit at y 140 with height 500 and the status line at y 644, all
        /// inside these 700 units.
        /// </summary>
        private const float H = 700f;

        /// <summary>
        /// Header texts shared by every tab; _status carries action feedback along the bottom edge.
        /// </summary>
        private static Text _title, _subtitle, _status;

        // Companion tab
        private static Text _name, _species, _levelTxt, _xpTxt, _bondTxt, _stats, _lairHint, _ritualTxt, _reviveTxt, _empty;
        /// <summary>
        /// Fill images of the XP and bond bars, handed to Ui.Bar with their 448 track width and a
        /// fraction.
        /// </summary>
        private static Image _xpFill, _bondFill;
        /// <summary>
        /// _nameField is prefilled with the pet's name only while it is empty and unfocused;
        /// _playerField holds the recipient for the send-to-player order.
        /// </summary>
        private static InputField _nameField, _playerField;
        /// <summary>
        /// Buttons whose interactable state RefreshCompanion recomputes on every pass.
        /// </summary>
        private static Button _skinBtn, _bagBtn, _feedBtn, _sendLairBtn, _sendPlayerBtn, _ritualBtn, _reviveBtn, _mailBtn, _unloadBtn;
        /// <summary>
        /// _ravenGroup is shown only for flying species. _companionGroup is hidden when no pet is
        /// active, leaving _empty as the visible text.
        /// </summary>
        private static GameObject _ravenGroup, _companionGroup;

        // Talents tab
        private static readonly List<Button> Tabs = new List<Button>();
        /// <summary>
        /// Tabs and Pages are index-aligned, one per tab, and SwitchTab activates only the page
        /// matching _tab.
        /// </summary>
        private static readonly List<GameObject> Pages = new List<GameObject>();
        /// <summary>
        /// Entry i is the button for (Mode)i.
        /// </summary>
        private static readonly List<Button> ModeBtns = new List<Button>();
        /// <summary>
        /// Twelve slots in branch-major order: slot n is branch n / 4, tier n % 4. The key is the
        /// talent id the slot's click listener is bound to, and stays empty until first bound.
        /// </summary>
        private static readonly List<KeyValuePair<string, Button>> TalentBtns = new List<KeyValuePair<string, Button>>();
        /// <summary>
        /// One caption per talent branch, index-aligned with the branch number.
        /// </summary>
        private static readonly List<Text> BranchTitles = new List<Text>();
        private static Text _talentInfo, _pointsTxt, _talentEmpty;
        private static Button _raiseBtn, _respecBtn;
        private static GameObject _talentGroup;
        /// <summary>
        /// Talent shown in the info box and raised by the raise button. It is reset to the species'
        /// first talent when empty or belonging to another species.
        /// </summary>
        private static string _selTalent = "";

        // Herd tab
        private static readonly List<Text> HerdTexts = new List<Text>();
        private static readonly List<Button> HerdBtns = new List<Button>();
        private static readonly List<Image> HerdBgs = new List<Image>();

        /// <summary>
        /// Frame count stamped by each Close; its starting value of -10 is a frame number Close can
        /// never record.
        /// </summary>
        public static int ClosedFrame = -10;

        // ---------------------------------------------------------------- lifecycle

        public static void Open(Lair lair)
        {
            // Without the front canvas the panel has nothing to hang from, so the call returns
            // without opening.
            if (GUIManager.CustomGUIFront == null) return;
            try
            {
                // Built once; later opens reuse the same objects until Rebuild destroys them.
                if (_root == null) Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not build the companion window: " + e);
                // A half-built panel is destroyed and _root is nulled, so the next Open attempts a
                // complete build instead of showing a partial window.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }

            // The inventory screen is hidden so it is not left open under this window.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _lair = lair;
            _root.SetActive(true);
            IsOpen = true;
            OpenedFrame = Time.frameCount;
            // Balanced by Close, which releases input only while IsOpen is still set.
            GUIManager.BlockInput(true);

            // No companion yet: land on the herd, which is where the first one is chosen.
            if (Manager.Roster.Pets.Count == 0) _tab = 2;
            // SwitchTab also performs the first Refresh of this opening.
            SwitchTab(_tab);
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Gated on IsOpen so that closing an already closed window does not release input a
            // second time.
            if (IsOpen) GUIManager.BlockInput(false);
            IsOpen = false;
            // With the lair dropped, AtLair reads false until the next Open.
            _lair = null;
            ClosedFrame = Time.frameCount;
        }

        /// <summary>Captions are read into text strings, so a language change has to rebuild the
        /// panel rather than just be answered by a catalogue that may not have loaded yet.</summary>
        public static void Rebuild()
        {
            // Captured before Close clears them, so a rebuilt window reopens at the same lair and
            // in the same open state.
            Lair wasOpenAt = _lair;
            bool wasOpen = IsOpen;
            if (wasOpen) Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Open finds _root null and builds again with freshly looked-up captions.
            if (wasOpen) Open(wasOpenAt);
        }

        private static bool AtLair
        {
            get
            {
                Player p = Player.m_localPlayer;
                // Compares squared distance, so 64 means within 8 units. A player 7 units away
                // gives 49 and counts; one 9 units away gives 81 and does not.
                if (_lair != null && p != null)
                    return (_lair.transform.position - p.transform.position).sqrMagnitude < 64f;
                return false;
            }
        }

        // ---------------------------------------------------------------- build

        private static void Build()
        {
            // The static lists are emptied first because Rebuild destroys the old widgets;
            // otherwise new entries would be appended after dead ones and indices would point at
            // destroyed objects.
            Tabs.Clear();
            Pages.Clear();
            ModeBtns.Clear();
            TalentBtns.Clear();
            BranchTitles.Clear();
            HerdTexts.Clear();
            HerdBtns.Clear();
            HerdBgs.Clear();

            // A wood panel W by H, centred on the front canvas.
            _root = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "Companions_Panel";
            Transform root = _root.transform;

            _title = Ui.Txt(root, Loc.T("ui_title"), 34, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleCenter);
            Ui.Place(_title.gameObject, 160f, 12f, 720f, 46f);

            _subtitle = Ui.Label(root, "", 160f, 56f, 720f, 24f, 15, Ui.Grey, TextAnchor.MiddleCenter);

            // The close button calls Close directly, the same path as closing from outside.
            Button close = Ui.Btn(root, "X", 974f, 22f, 40f, 40f, Close);
            Ui.SetBtnText(close, "X");

            string[] tabNames = { Loc.T("tab_companion"), Loc.T("tab_talents"), Loc.T("tab_herd") };
            // Tab width is (1040 - 60) / 3 ≈ 326.7, so tabs start at x 30, 356.7 and 683.3, each 8
            // narrower than its slot to leave a gap.
            float tw = (W - 60f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // Copied per iteration because a for-loop variable is shared by every lambda;
                // without the copy each tab would switch to index 3.
                int idx = i;
                Tabs.Add(Ui.Btn(root, tabNames[i], 30f + i * tw, 88f, tw - 8f, 40f, () => SwitchTab(idx)));
                // All three pages occupy the same rectangle, and SwitchTab decides which one is
                // visible.
                GameObject page = Ui.Group(root, "Page" + i, 0f, 140f, W, 500f);
                Pages.Add(page);
            }

            BuildCompanionPage(Pages[0].transform);
            BuildTalentPage(Pages[1].transform);
            BuildHerdPage(Pages[2].transform);

            _status = Ui.Label(root, "", 30f, 644f, W - 60f, 30f, 16, Ui.Yellow, TextAnchor.MiddleCenter);
            // Built hidden; Open activates it.
            _root.SetActive(false);
        }

        private static void BuildCompanionPage(Transform page)
        {
            // Lies beneath the companion group and carries text only when no pet is active.
            _empty = Ui.Label(page, "", 60f, 160f, W - 120f, 120f, 20, Ui.Grey, TextAnchor.MiddleCenter);

            _companionGroup = Ui.Group(page, "Companion", 0f, 0f, W, 500f);
            Transform g = _companionGroup.transform;

            // Left: who is with you, what they are doing, how they are getting on.
            Image left = Ui.Img(g, "LeftBg", 30f, 0f, 480f, 490f, Ui.PanelDark);
            Transform L = left.transform;
            _name = Ui.Txt(L, "", 30, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleLeft);
            Ui.Place(_name.gameObject, 16f, 8f, 448f, 40f);
            _species = Ui.Label(L, "", 16f, 46f, 448f, 24f, 15, Ui.Grey);

            _nameField = Ui.Field(L, 16f, 78f, 300f, 34f, 20);
            // Rename passes a null error to Result, so it always reports success.
            Ui.Btn(L, Loc.T("btn_rename"), 324f, 76f, 140f, 38f, () => { Manager.Rename(_nameField.text); Result(null, Loc.T("ok_renamed")); });

            _levelTxt = Ui.Label(L, "", 16f, 124f, 448f, 26f, 18, Ui.Beige);
            _xpFill = Ui.BarFill(L, 16f, 154f, 448f, 20f, new Color(0.95f, 0.75f, 0.25f, 0.9f));
            _xpTxt = Ui.Label(L, "", 16f, 176f, 448f, 22f, 14, Ui.Grey);
            _bondFill = Ui.BarFill(L, 16f, 204f, 448f, 20f, new Color(0.95f, 0.45f, 0.55f, 0.9f));
            _bondTxt = Ui.Label(L, "", 16f, 226f, 448f, 22f, 14, Ui.Grey);

            _stats = Ui.Txt(L, "", 15, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Ui.Place(_stats.gameObject, 16f, 256f, 448f, 180f);
            Ui.Fit(_stats, 10, 15);

            // Cycles to the next skin and redraws immediately, so the caption shows the new skin
            // and the unlocked count.
            _skinBtn = Ui.Btn(L, "", 16f, 440f, 448f, 38f, () => { Manager.NextSkin(); Refresh(); });

            // Right: orders, bag, and the lair-only services. Raven-only things are grouped so Lox does not
            // see a button asking him to carry a letter.
            Transform R = Ui.Group(g, "Right", 530f, 0f, 480f, 490f).transform;
            Ui.Label(R, Loc.T("hdr_orders"), 0f, 0f, 480f, 26f, 18, Ui.Orange);

            for (int i = 0; i < 3; i++)
            {
                Mode m = (Mode)i;
                // One button per Mode value, 160 apart. m is a per-iteration copy, so each click
                // sets its own mode and redraws.
                ModeBtns.Add(Ui.Btn(R, Loc.T("mode_" + i), i * 160f, 30f, 152f, 40f, () => { Manager.SetMode(m); Refresh(); }));
            }

            _bagBtn = Ui.Btn(R, Loc.T("btn_bag"), 0f, 78f, 236f, 40f, () =>
            {
                // The bag needs a spawned pet. The window closes first, releasing input, and then
                // the bag opens.
                if (Manager.Pet == null) { Status(Loc.T("err_not_here"), false); return; }
                Close();
                Manager.Pet.OpenBag();
            });
            _feedBtn = Ui.Btn(R, Loc.T("btn_feed"), 244f, 78f, 236f, 40f, FeedFavorite);

            // Raven-only controls. RefreshCompanion hides this whole group for species that do not
            // fly.
            _ravenGroup = Ui.Group(R, "Raven", 0f, 128f, 480f, 110f);
            Transform rv = _ravenGroup.transform;
            Ui.Label(rv, Loc.T("hdr_post"), 0f, 0f, 480f, 24f, 16, Ui.Orange);
            _sendLairBtn = Ui.Btn(rv, Loc.T("btn_send_lair"), 0f, 28f, 480f, 36f, () => Result(Manager.SendToLair(), Loc.T("ok_sent")));
            _playerField = Ui.Field(rv, 0f, 72f, 230f, 34f, 30);
            _sendPlayerBtn = Ui.Btn(rv, Loc.T("btn_send_player"), 238f, 70f, 242f, 38f, () => Result(Manager.SendToPlayer(_playerField.text), Loc.T("ok_sent")));

            Ui.Label(R, Loc.T("hdr_lair"), 0f, 250f, 480f, 24f, 16, Ui.Orange);
            _lairHint = Ui.Label(R, Loc.T("lair_only"), 0f, 274f, 480f, 22f, 13, Ui.Grey);

            // No confirmation text is given, so a successful ritual only redraws while a refusal
            // still reaches the status line.
            _ritualBtn = Ui.Btn(R, Loc.T("btn_ritual"), 0f, 298f, 200f, 38f, () => Result(Manager.DoRitual(), null));
            _ritualTxt = Ui.Label(R, "", 208f, 298f, 272f, 38f, 13, Ui.Beige);

            _reviveBtn = Ui.Btn(R, Loc.T("btn_revive"), 0f, 342f, 200f, 38f, Revive);
            _reviveTxt = Ui.Label(R, "", 208f, 342f, 272f, 38f, 13, Ui.Beige);

            _mailBtn = Ui.Btn(R, "", 0f, 386f, 480f, 38f, () =>
            {
                // The returned count decides the outcome: 0 shows the combined empty-or-full
                // message as a failure, and any positive n is reported as success with n.
                int n = Manager.TakeMailbox();
                Result(n > 0 ? null : Loc.T("err_mailbox_empty_or_full"), Loc.T("ok_mail", n));
            });

            // With no lair set the click does nothing at all, not even a status message.
            _unloadBtn = Ui.Btn(R, Loc.T("btn_unload"), 0f, 430f, 480f, 38f, () => { if (_lair != null) Result(Manager.UnloadLox(_lair), Loc.T("ok_unloaded")); });
        }

        private static void BuildTalentPage(Transform page)
        {
            _talentEmpty = Ui.Label(page, Loc.T("no_companion_yet"), 60f, 160f, W - 120f, 120f, 20, Ui.Grey, TextAnchor.MiddleCenter);

            _talentGroup = Ui.Group(page, "Talents", 0f, 0f, W, 500f);
            Transform g = _talentGroup.transform;

            // Column width matches the tab width, (1040 - 60) / 3, so the branch columns line up
            // under the tabs.
            float bw = 326.66666f;
            for (int b = 0; b < 3; b++)
            {
                Image col = Ui.Img(g, "Branch" + b, 30f + b * bw, 0f, bw - 10f, 330f, Ui.PanelDark);
                Text title = Ui.Label(col.transform, "", 10f, 4f, bw - 30f, 28f, 18, Ui.Orange, TextAnchor.MiddleCenter);
                BranchTitles.Add(title);
                // Four tiers per branch, 72 apart and 66 high, giving a 6-unit gap between
                // buttons.
                for (int t = 0; t < 4; t++)
                {
                    // Created with no click handler; RefreshTalents binds one once it knows which
                    // talent sits in the slot.
                    Button tb = Ui.Btn(col.transform, "", 10f, 38f + t * 72f, bw - 30f, 66f, null);
                    var lt = tb.GetComponentInChildren<Text>(true);
                    // Rich text is enabled so the colour and size tags that RefreshTalents writes
                    // into captions render.
                    if (lt != null) { lt.alignment = TextAnchor.MiddleCenter; lt.supportRichText = true; lt.resizeTextMaxSize = 15; }
                    // An empty key marks the slot as not yet bound, so the first refresh always
                    // binds it.
                    TalentBtns.Add(new KeyValuePair<string, Button>("", tb));
                }
            }

            Image info = Ui.Img(g, "Info", 30f, 340f, W - 60f, 100f, Ui.PanelDark);
            _talentInfo = Ui.Txt(info.transform, "", 15, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Ui.Place(_talentInfo.gameObject, 14f, 8f, W - 88f, 86f);
            Ui.Fit(_talentInfo, 10, 15);

            _pointsTxt = Ui.Label(g, "", 30f, 450f, 360f, 38f, 17, Ui.Yellow);
            _raiseBtn = Ui.Btn(g, Loc.T("btn_raise"), 400f, 448f, 260f, 40f, () => Result(Manager.RaiseTalent(_selTalent), Loc.T("ok_raised")));
            // Right-aligned with a 30 margin: x = 1040 - 30 - 340 = 670.
            _respecBtn = Ui.Btn(g, "", W - 30f - 340f, 448f, 340f, 40f, () => Result(Manager.Respec(), Loc.T("ok_respec")));
        }

        private static void BuildHerdPage(Transform page)
        {
            // Rows are 90 high with a 6 gap, so row i starts at y = i * 96.
            float h = 90f;
            for (int i = 0; i < Species.All.Count; i++)
            {
                SpeciesDef s = Species.All[i];
                Image bg = Ui.Img(page, "Herd" + i, 30f, i * (h + 6f), W - 60f, h, Ui.RowBase);
                HerdBgs.Add(bg);
                Text t = Ui.Txt(bg.transform, "", 15, Ui.Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
                Ui.Place(t.gameObject, 14f, 6f, W - 330f, h - 10f);
                Ui.Fit(t, 10, 15);
                HerdTexts.Add(t);
                // Copied so each row's lambda keeps its own species id.
                string id = s.Id;
                HerdBtns.Add(Ui.Btn(bg.transform, "", W - 290f, 24f, 210f, 42f, () => HerdAction(id)));
            }
        }
        
        // ---------------------------------------------------------------- tabs & refresh

        private static void SwitchTab(int i)
        {
            _tab = i;
            // Only the selected page stays active.
            for (int p = 0; p < Pages.Count; p++) Pages[p].SetActive(p == i);
            for (int t = 0; t < Tabs.Count; t++)
            {
                Text lbl = Tabs[t].GetComponentInChildren<Text>(true);
                // The selected tab's caption is yellow and the rest beige.
                if (lbl != null) lbl.color = t == i ? Ui.Yellow : Ui.Beige;
            }
            Refresh();
        }

        private static void Refresh()
        {
            if (_root == null) return;
            // The subtitle changes by lair proximity; away from a lair it names the configured
            // window key.
            _subtitle.text = AtLair ? Loc.T("sub_lair") : Loc.T("sub_anywhere", Plugin.WindowKey.Value.ToString());

            try
            {
                // Only the visible tab is refreshed; the others are filled when switched to.
                if (_tab == 0) RefreshCompanion();
                else if (_tab == 1) RefreshTalents();
                else RefreshHerd();
            }
            catch (Exception e)
            {
                // A failure logs its message and leaves earlier widget values in place instead of
                // escaping to Update. At the half-second cadence the same warning can repeat.
                Plugin.Log.LogWarning("Companion window: " + e.Message);
            }
        }

        // ---------------------------------------------------------------- companion tab

        private static void RefreshCompanion()
        {
            PetData d = Manager.Active;
            // Without an active pet the group hides and the explanation shows instead.
            _companionGroup.SetActive(d != null);
            _empty.text = d == null ? Loc.T("no_companion_yet") : "";
            if (d == null) return;

            SpeciesDef def = d.Def;
            Companion pet = Manager.Pet;

            _name.text = Manager.PetNameOf(d);
            _species.text = Loc.T("nc_species_" + def.Id) + " · " + Loc.T("role_" + def.Role.ToString().ToLowerInvariant());
            // Filled only while empty and unfocused, so the periodic refresh does not overwrite
            // typing. Once the field holds text it is left alone.
            if (!_nameField.isFocused && _nameField.text.Length == 0) _nameField.text = d.Name;

            int stage = Species.Stage(d.Level);
            _levelTxt.text = Loc.T("ui_level", d.Level, Species.MaxLevel, Loc.T("stage_" + stage));

            float xpNeed = Species.XpToNext(d.Level);
            bool atCap = d.Level >= Species.MaxLevel;
            // At the level cap the bar is full whatever the Xp. Otherwise it shows Xp / need, for
            // example 150 of 400 fills 0.375.
            Ui.Bar(_xpFill, 448f, atCap ? 1f : d.Xp / xpNeed);
            // Below the cap but at or past the level the next ritual unlocks, an orange note is
            // appended to the XP caption.
            bool gated = !atCap && d.Level >= Species.RitualGate(d.Rituals);
            _xpTxt.text = atCap
                ? Loc.T("ui_xp_max")
                : Loc.T("ui_xp", Mathf.FloorToInt(d.Xp), Mathf.RoundToInt(xpNeed))
                  + (gated ? "  <color=#FF9966>" + Loc.T("ui_gated") + "</color>" : "");

            // Bond is read on a 0 to 100 scale, so 100 fills the bar.
            Ui.Bar(_bondFill, 448f, d.Bond / 100f);
            // The last value maps bond linearly onto 60 to 140 percent: bond 50 gives (0.6 + 0.4)
            // * 100 = 100, and bond 0 gives 60.
            _bondTxt.text = Loc.T("ui_bond", Mathf.RoundToInt(d.Bond), Loc.T(BondWord(d.Bond)),
                Mathf.RoundToInt((0.6f + 0.8f * d.Bond / 100f) * 100f));

            var lines = new List<string>();
            // Health line precedence: a knockout countdown first, then live health, then a
            // not-here note. A spawned pet without a Char adds no line.
            float ko = Manager.KoSecondsLeft(d);
            if (ko > 0f) lines.Add("<color=#FF8866>" + Loc.T("ui_ko", Mathf.CeilToInt(ko)) + "</color>");
            else if (pet != null && pet.Char != null)
                lines.Add(Loc.T("ui_hp", Mathf.RoundToInt(pet.Char.GetHealth()), Mathf.RoundToInt(pet.Char.GetMaxHealth())));
            else if (pet == null) lines.Add(Loc.T("ui_not_here"));

            lines.Add(Loc.T("ui_mode", Loc.T("mode_" + (int)Manager.Roster.Mode)));
            // Damage is listed only for species that do not fly, scaled by level and the
            // configured multiplier.
            if (!def.Flying) lines.Add(Loc.T("ui_damage", Mathf.RoundToInt(def.Damage * Species.DamageMult(d.Level) * Plugin.DamageMultiplier.Value)));

            int rows = Manager.BagRows(d);
            // Bag size is shown as rows times 4 slots, so 3 rows read 12.
            if (rows > 0) lines.Add(Loc.T("ui_bag", rows * 4));
            lines.Add(Loc.T("ui_points", d.PointsFree));
            // Distance is shown in thousands to one decimal: 12345 gives round(123.45) = 123, then
            // 12.3.
            lines.Add(Loc.T("ui_kills", d.Kills, Mathf.RoundToInt(d.Travelled / 1000f * 10f) / 10f));
            // FedUntil is compared with network time in ticks. Without ZNet the comparison is
            // against 0, so any positive FedUntil reads as fed.
            if (d.FedUntil > (ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L)) lines.Add(Loc.T("ui_fed"));
            lines.Add(Loc.T("ui_favorite", FavoriteNames(def)));
            _stats.text = string.Join("\n", lines.ToArray());

            // The caption names the current skin followed by unlocked / total, for example 2/4.
            Ui.SetBtnText(_skinBtn, Loc.T("btn_skin", Loc.T("skin_" + d.Skin)) + "  (" + UnlockedSkins(d) + "/" + def.Skins.Length + ")");

            for (int i = 0; i < ModeBtns.Count; i++)
            {
                // Work mode is disabled for species that cannot work. The current mode is yellow,
                // usable modes beige and disabled ones grey.
                bool can = i != (int)Mode.Work || def.CanWork;
                ModeBtns[i].interactable = can;
                var lt = ModeBtns[i].GetComponentInChildren<Text>(true);
                if (lt != null) lt.color = (int)Manager.Roster.Mode == i ? Ui.Yellow : (can ? Ui.Beige : Ui.Grey);
            }

            // The bag needs both bag rows and a spawned pet.
            _bagBtn.interactable = rows > 0 && pet != null;
            _feedBtn.interactable = pet != null;

            _ravenGroup.SetActive(def.Flying);
            if (def.Flying)
            {
                _sendLairBtn.interactable = pet != null;
                // Sending to a player also needs at least one rank in r_messenger.
                _sendPlayerBtn.interactable = pet != null && d.Rank("r_messenger") > 0;
            }

            bool atLair = AtLair;
            _lairHint.gameObject.SetActive(!atLair);

            bool ok = Manager.RitualReady(d);
            // The ritual needs both presence at the lair and RitualReady.
            _ritualBtn.interactable = atLair && ok;
            // The caption reads all done after three rituals, shows the cost when ready, and
            // otherwise names the level the next ritual opens at.
            _ritualTxt.text = d.Rituals >= 3 ? Loc.T("ritual_all_done")
                : ok ? Loc.T("ritual_cost", Costs.Describe(Manager.RitualCost(d)))
                     : Loc.T("ritual_at", Species.RitualGate(d.Rituals));

            // Revive is offered only at the lair and only while a knockout countdown runs.
            _reviveBtn.interactable = atLair && ko > 0f;
            _reviveTxt.text = Loc.T("revive_cost");

            int count = Manager.MailboxCount();
            Ui.SetBtnText(_mailBtn, Loc.T("btn_mail", count));
            // Mail can be taken only at the lair, and only when something is waiting.
            _mailBtn.interactable = atLair && count > 0;

            // The unload button appears only when the roster holds lox, and works only at the
            // lair.
            _unloadBtn.gameObject.SetActive(Manager.Roster.Has("lox"));
            _unloadBtn.interactable = atLair;
        }

        /// <summary>
        /// Picks one of five caption keys by lower bounds 15, 35, 60 and 85: 59.9 gives bond_2 and
        /// 60 gives bond_3.
        /// </summary>
        private static string BondWord(float b)
        {
            if (b >= 85f) return "bond_4";
            if (b >= 60f) return "bond_3";
            if (b >= 35f) return "bond_2";
            if (b >= 15f) return "bond_1";
            return "bond_0";
        }
        /// <summary>
        /// Counts the skins the pet has unlocked, for the unlocked/total caption.
        /// </summary>
        private static int UnlockedSkins(PetData d)
        {
            int n = 0;
            for (int i = 0; i < d.Def.Skins.Length; i++) if (d.SkinUnlocked(i)) n++;
            return n;
        }
        /// <summary>
        /// Lists at most the first five favourite items, comma-separated.
        /// </summary>
        private static string FavoriteNames(SpeciesDef s)
        {
            var n = new List<string>();
            for (int i = 0; i < s.Favorite.Length && i < 5; i++) n.Add(Costs.ItemName(s.Favorite[i]));
            return string.Join(", ", n.ToArray());
        }

        // ---------------------------------------------------------------- talents tab

        private static void RefreshTalents()
        {
            PetData d = Manager.Active;
            _talentGroup.SetActive(d != null);
            _talentEmpty.gameObject.SetActive(d == null);
            if (d == null) return;

            List<TalentDef> defs = Talents.For(d.Species);

            // Each branch title is followed by the points spent in that branch.
            for (int b = 0; b < 3; b++)
                BranchTitles[b].text = Loc.T("br_" + d.Species + "_" + b) + "  (" + Talents.PointsInBranch(d, b) + ")";

            for (int n = 0; n < TalentBtns.Count; n++)
            {
                // Maps the slot back to its grid position: slot 6 is branch 1, tier 2.
                int branch = n / 4, tier = n % 4;
                // A species with no talent at this position leaves the slot hidden.
                TalentDef def = defs.Find(x => x.Branch == branch && x.Tier == tier);
                KeyValuePair<string, Button> slot = TalentBtns[n];
                Button b = slot.Value;
                if (def == null)
                {
                    b.gameObject.SetActive(false);
                    continue;
                }
                b.gameObject.SetActive(true);

                // Rebuild the listener only when the slot's talent changes. The key carries the id, so an
                // unchanged layout costs nothing and a rebuild does not happen every frame.
                if (slot.Key != def.Id)
                {
                    // A fresh local, so the listener keeps this talent's id and not a later loop
                    // value.
                    string id = def.Id;
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(() => { _selTalent = id; Refresh(); });
                    // KeyValuePair is an immutable struct, so the updated binding is stored as a
                    // new pair.
                    TalentBtns[n] = new KeyValuePair<string, Button>(def.Id, b);
                }

                int rank = d.Rank(def.Id);
                string gate = Talents.CanRaise(d, def);
                // Green when maxed, gold when raisable now (CanRaise returned null), light when
                // ranked but blocked, and dim grey when unranked and blocked.
                string colour = rank >= def.MaxRank ? "#9BE37A" : (gate == null ? "#FFD27A" : (rank > 0 ? "#E8DCC0" : "#8A8478"));
                string mark = _selTalent == def.Id ? "▶ " : "";
                // The second line shows the effect at the current rank, or at rank 1 with a note
                // while the talent is still unranked.
                Ui.SetBtnText(b, "<color=" + colour + ">" + mark + Loc.T("t_" + def.Id) + "  " + rank + "/" + def.MaxRank
                    + "</color>\n<size=12><color=#BFB6A2>" + Talents.Fmt(def, Math.Max(1, rank)) + (rank == 0 ? " " + Loc.T("at_rank1") : "") + "</color></size>");
            }

            TalentDef sel = Talents.Get(_selTalent);
            // A stale or foreign selection falls back to the species' first talent, or to none if
            // the species has no talents.
            if (sel == null || sel.Species != d.Species)
            {
                sel = defs.Count > 0 ? defs[0] : null;
                _selTalent = sel != null ? sel.Id : "";
            }
            if (sel != null)
            {
                int rank = d.Rank(sel.Id);
                string now = rank > 0 ? Talents.Fmt(sel, rank) : "—";
                // A dash stands in for "none" when the talent is unranked or already at its
                // maximum.
                string next = rank < sel.MaxRank ? Talents.Fmt(sel, rank + 1) : "—";
                string gate = Talents.CanRaise(d, sel);
                // The requirement line shows the level and branch points this tier asks for.
                string req = Loc.T("tal_req", Talents.TierLevel[sel.Tier], Talents.TierPoints[sel.Tier]);
                _talentInfo.text = "<color=#F4C870><b>" + Loc.T("t_" + sel.Id) + "</b></color>  <color=#A8A8A8>" + Loc.T("tal_rank", rank, sel.MaxRank) + " · " + req + "</color>\n"
                    + Loc.T("td_" + sel.Id, now, next) + (gate != null && rank < sel.MaxRank ? "\n<color=#FF9977>" + Loc.T(gate) + "</color>" : "");
                // Raising is enabled only when CanRaise reports no gate.
                _raiseBtn.interactable = gate == null;
            }

            _pointsTxt.text = Loc.T("ui_points", d.PointsFree);
            Ui.SetBtnText(_respecBtn, Loc.T("btn_respec", Costs.Describe(Plugin.RespecCost.Value)));
            // Respec is offered only once points have been spent.
            _respecBtn.interactable = d.PointsSpent > 0;
        }

        // ---------------------------------------------------------------- herd tab

        private static void RefreshHerd()
        {
            bool atLair = AtLair;
            // Bounded by both lists, so a species added after Build gets no row.
            for (int i = 0; i < Species.All.Count && i < HerdTexts.Count; i++)
            {
                SpeciesDef s = Species.All[i];
                PetData d;
                bool owned = Manager.Roster.Pets.TryGetValue(s.Id, out d);
                bool active = owned && Manager.Roster.Active == s.Id;
                // A null reason means the species can be adopted; owned species skip the check.
                string locked = owned ? null : Manager.WhyLocked(s);

                string head = "<color=#F4C870><b>" + Loc.T("nc_species_" + s.Id) + "</b></color>  <color=#A8A8A8>" + Loc.T("role_" + s.Role.ToString().ToLowerInvariant()) + "</color>";
                string body;
                if (active) body = "<color=#9BE37A>" + Loc.T("herd_active", Manager.PetNameOf(d), d.Level) + "</color>";
                else if (owned) body = Loc.T("herd_owned", Manager.PetNameOf(d), d.Level);
                else if (locked == null) body = "<color=#FFD27A>" + Loc.T("herd_available") + "</color>";
                else body = "<color=#A0948A>" + locked + "</color>";

                HerdTexts[i].text = head + "   " + body + "\n<size=13>" + Loc.T("desc_" + s.Id) + "</size>";
                // Rows are tinted owned for the active pet, base when owned or adoptable, and
                // locked otherwise.
                HerdBgs[i].color = active ? Ui.RowOwned : (owned || locked == null ? Ui.RowBase : Ui.RowLocked);

                Button b = HerdBtns[i];
                if (active) { Ui.SetBtnText(b, Loc.T("btn_active")); b.interactable = false; }
                else if (owned) { Ui.SetBtnText(b, Loc.T("btn_choose")); b.interactable = atLair; }
                else
                {
                    Ui.SetBtnText(b, Loc.T(Manager.Roster.Pets.Count == 0 ? "btn_choose_first" : "btn_adopt"));
                    // Adoption needs the species unlocked and either the lair or an empty roster,
                    // so the first companion can be chosen anywhere.
                    b.interactable = locked == null && (atLair || Manager.Roster.Pets.Count == 0);
                }
            }
        }

        // ---------------------------------------------------------------- actions

        private static void HerdAction(string id)
        {
            // An owned species is swapped in, and only at the lair; an unowned one goes through
            // adoption.
            if (Manager.Roster.Has(id))
            {
                if (!AtLair) { Status(Loc.T("lair_only"), false); return; }
                Result(Manager.Swap(id), Loc.T("ok_swapped", Loc.T("nc_species_" + id)));
            }
            else
            {
                // Recorded before Adopt changes the roster, so a successful first adoption moves
                // the window to the companion tab.
                bool first = Manager.Roster.Pets.Count == 0;
                string err;
                err = Manager.Adopt(id);
                Result(err, Loc.T("ok_adopted", Loc.T("nc_species_" + id)));
                if (err == null && first) SwitchTab(0);
            }
        }

        private static void FeedFavorite()
        {
            Player p = Player.m_localPlayer;
            PetData d = Manager.Active;
            if (p == null || d == null) return;
            // Feeding needs the pet spawned, not just an active entry in the roster.
            if (Manager.Pet == null) { Status(Loc.T("err_not_here"), false); return; }
            ItemDrop.ItemData pick = null;
            // Uses the first favourite found in inventory order.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Species.IsFavorite(d.Def, it)) { pick = it; break; }
            if (pick == null) { Status(Loc.T("err_no_favorite"), false); return; }
            // Manager.Feed handles the item, and this method shows no confirmation.
            Manager.Feed(Manager.Pet, pick);
            Refresh();
        }

        private static void Revive()
        {
            Player p = Player.m_localPlayer;
            PetData d = Manager.Active;
            // Unlike feeding, revive does not need a spawned pet.
            if (p == null || d == null) return;
            ItemDrop.ItemData pick = null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Species.IsFavorite(d.Def, it)) { pick = it; break; }
            if (pick == null) { Status(Loc.T("err_no_favorite"), false); return; }
            // Costs one of the first favourite found. The confirmation follows regardless, because
            // Result is given a null error.
            p.GetInventory().RemoveItem(pick, 1);
            Manager.Revive();
            Result(null, Loc.T("ok_revived", Manager.PetNameOf(d)));
        }

        /// <summary>Failures and confirmations both land here, so a refused order is never silent.</summary>
        private static void Status(string text, bool ok)
        {
            // Ignored before Build has created the status line.
            if (_status == null) return;
            // Null text clears the line.
            _status.text = text ?? "";
            _status.color = ok ? Ui.Yellow : Ui.Bad;
            // The message stays for six seconds and Update then clears it.
            _statusUntil = Time.time + 6f;
        }

        private static void Result(string err, string okText)
        {
            // Contract: a non-null err is shown as a failure; otherwise okText, if given, is shown
            // as success.
            if (err != null) Status(err, false);
            else if (okText != null) Status(okText, true);
            // Redraws in every case so enabled states reflect the action.
            Refresh();
        }

        // ---------------------------------------------------------------- per-frame

        public static void Update()
        {
            if (!IsOpen || _root == null) return;
            // Expired status text is cleared here rather than by a timer.
            if (_status.text.Length > 0 && Time.time > _statusUntil) _status.text = "";
            _refresh -= Time.deltaTime;
            // Counts down by frame time; at zero or below it resets to 0.5 and redraws, so at 60
            // fps that is about every 30 frames.
            if (_refresh <= 0f) { _refresh = 0.5f; Refresh(); }
        }
    }
}
