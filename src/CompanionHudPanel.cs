/*
 * Draws a panel under the game's small minimap with one row per active companion, showing health
 * and stamina bars, a name, food icons, a rested icon and status-effect icons, and refreshes it
 * every frame. One host object, created by EnsureInstance and kept across scene loads, waits for
 * the minimap root, builds the panel, and rebuilds it if the panel is destroyed. Each Update
 * decides visibility, handles the F7 reposition toggle and mouse drag, grows the row pool,
 * refreshes each row from its companion's components, then resizes the panel and restacks the
 * rows. Rows are only added and hidden, never removed. The dragged offset is kept in PlayerPrefs
 * relative to the default position worked out at build time.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    /// <summary>
    /// Below the minimap, stacked resource bars for each follower: health and stamina (same color language as
    /// the vanilla player HUD), plus name/level chrome and rested / food / status icon rows.
    /// Bars use gradient sprites + <see cref="TextureLoader.LoadUITexture"/> slider border above the fill.
    /// <para>Layout is vertically stacked (one full-width row per follower).</para>
    /// </summary>
    public class CompanionHudPanel : MonoBehaviour
    {
        // ---- Fits under vanilla minimap; tall enough for all bar chrome at vanilla HUD sizes ----
        private const float IconSz = 20f;      // SE icon height inside the slightly taller row
        private const float IconGap = 3f;      // horizontal gap between SE icons
        private const float WidthExtra = 0f;      // extend the card to the right of the inner edge of the mini map
        // One stacked row per companion (vertical only — horizontal extent is unchanged)
        private const float RowHeight = 61f;     // name strip + HP/STA (+ room for SE icons)
        private const float RowGap = 3f;      // vertical gap between stacked companion rows
        private const float PadH = 6f;      // left pad
        private const float PadTop = 4f;      // top pad
        private const float PadBot = 2f;      // bottom pad
        private const float BarH = 16f;     // health/stamina bar height
        private const float BarGap = 3f;      // gap between HP bar and STA bar
        private const float NameFontSz = 10f;     // compact companion name
        private const float NameH = 12f;     // tall enough for text at NameFontSz incl. ascenders/descenders
        private const float NameIconGap = 2f;    // between name and first SE icon row
        private const float BarTextSz = 8f;      // "Health  54 / 82" and stamina mirror on bar chrome
        /// <summary>
        /// Used as the width reserved for the rested icon when placing the status-effect slots to
        /// its left.
        /// </summary>
        private const float RestedSz = IconSz;    // rested glow icon width/height (= 20)

        /// <summary>
        /// Gradient sprites shared by every row. The first row constructor creates them and later
        /// rows reuse them.
        /// </summary>
        private static Sprite _gradHp;
        private static Sprite _gradSta;

        /// <summary>
        /// Root of the built panel. Unity's null check turns true once the panel is destroyed, and
        /// Update uses that to trigger a rebuild.
        /// </summary>
        private RectTransform _panelRoot;
        /// <summary>
        /// Minimap width plus WidthExtra, captured once in BuildUI. Every row and the panel width
        /// use this value.
        /// </summary>
        private float _cardWidth;
        private bool _built;
        private const string PrefKeyHudX = "HC_HudPanelOffsetX";
        private const string PrefKeyHudY = "HC_HudPanelOffsetY";
        private bool _dragMode;
        private bool _dragging;
        /// <summary>
        /// Mouse and panel positions at the moment a drag began. Each drag frame adds the mouse
        /// delta to the stored panel start instead of adding up per-frame deltas.
        /// </summary>
        private Vector2 _dragMouseStart;
        private Vector2 _dragPanelStart;
        /// <summary>
        /// Panel position just under the minimap, computed in BuildUI. The saved user offset is
        /// added on top of it.
        /// </summary>
        private Vector2 _defaultPosition;
        private Vector2 _userOffset;

        /// <summary>
        /// Cached 9-sliced bar border. It stays null, and is retried on each call, while the
        /// texture cannot be loaded.
        /// </summary>
        private static Sprite _sliderSprite;

        public static CompanionHudPanel Instance { get; private set; }

        /// <summary>
        /// Creates the host once. AddComponent runs Awake straight away, which sets Instance, so
        /// repeat calls return early.
        /// </summary>
        internal static void EnsureInstance()
        {
            if (Instance != null)
                return;

            var go = new GameObject("HC_CompanionHudPanelHost");
            // Keeps the host alive across scene loads. The panel itself lives under the minimap's
            // parent and can still be destroyed, which Update handles.
            DontDestroyOnLoad(go);
            go.AddComponent<CompanionHudPanel>();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the singleton only if it still points at this component, so a newer instance
            // is never wiped.
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // The panel was destroyed from outside. Its rows went with it as children, so the list
            // is cleared and the UI is built again on a later frame.
            if (_built && _panelRoot == null)
            {
                _built = false;
                _rows.Clear();
            }

            if (!_built)
            {
                // The minimap may not exist yet. The method returns and retries on the next frame.
                if (Minimap.instance == null || Minimap.instance.m_smallRoot == null)
                    return;
                BuildUI();
                _built = true;
            }

            if (_panelRoot == null)
                return;

            IReadOnlyList<CompanionSetup> active = CompanionSetup.AllCompanions;
            // Shown only when the config allows it, the small minimap is active, and at least one
            // companion exists. Hiding it skips every refresh below.
            bool shouldShow = ModConfig.ShowMinimapHudPanel.Value
                && Minimap.instance != null
                && Minimap.instance.m_smallRoot != null
                && Minimap.instance.m_smallRoot.activeSelf
                && active.Count > 0;
            _panelRoot.gameObject.SetActive(shouldShow);
            if (!shouldShow)
            {
                // Drag mode is dropped while the panel is hidden, so it does not resume when the
                // panel reappears.
                if (_dragMode)
                {
                    _dragMode = false;
                    _dragging = false;
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.F7))
            {
                // F7 is ignored while the interact panel is open. Turning drag mode off is the
                // point where the current position is written to PlayerPrefs.
                if (CompanionInteractPanel.Instance == null || !CompanionInteractPanel.Instance.IsVisible)
                {
                    _dragMode = !_dragMode;
                    _dragging = false;
                    if (_dragMode)
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, ModLocalization.Loc("hc_msg_reposition_on"));
                    else
                    {
                        SaveHudOffset();
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, ModLocalization.Loc("hc_msg_reposition_off"));
                    }
                }
            }
            if (_dragMode)
                HandleDragReposition();

            // Row i always shows active[i]. Rows past the active count, or paired with a null
            // entry, are hidden but kept for reuse.
            EnsureRowCount(active.Count);
            for (var i = 0; i < _rows.Count; i++)
            {
                var hasFollower = i < active.Count && active[i] != null;
                _rows[i].RowRoot.gameObject.SetActive(hasFollower);
                if (hasFollower)
                    _rows[i].Refresh(active[i]);
            }
            // Runs after the refresh so the panel height and row positions match this frame's
            // companion count.
            UpdatePanelSize(active.Count);
        }

        // ================================================================
        //  Build / stack / layout
        // ================================================================

        private void BuildUI()
        {
            // Positions and width come from the minimap root, and the panel becomes its sibling so
            // it shares the same coordinate space.
            var small = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
            var parent = small.parent;
            _cardWidth = small.sizeDelta.x + WidthExtra;

            var panelGo = new GameObject("HC_CompanionHudPanel", typeof(RectTransform));
            panelGo.transform.SetParent(parent, false);
            _panelRoot = panelGo.GetComponent<RectTransform>();
            // Anchor and pivot at the top right, so the panel hangs down from its anchored
            // position and grows downward as rows are added.
            _panelRoot.anchorMin = new Vector2(1f, 1f);
            _panelRoot.anchorMax = new Vector2(1f, 1f);
            _panelRoot.pivot = new Vector2(1f, 1f);
            // Bottom edge of the minimap, then 4 units lower. For example, a minimap at y = -10
            // with height 200 gives a default y of -214.
            var y = small.anchoredPosition.y - small.sizeDelta.y;
            _defaultPosition = new Vector2(small.anchoredPosition.x, y - 4f);
            _panelRoot.anchoredPosition = _defaultPosition;
            // Starts one row tall. UpdatePanelSize sets the real height on the first visible
            // frame.
            _panelRoot.sizeDelta = new Vector2(_cardWidth, PadTop + RowHeight + PadBot);

            var bg = panelGo.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.50f);
            // The background does not block clicks. Dragging still works because it hit-tests the
            // rectangle directly, not through raycasts.
            bg.raycastTarget = false;
            // Must run after _defaultPosition is set, because the stored offset is relative to it.
            ApplyHudOffset();
        }

        private void SaveHudOffset()
        {
            if (_panelRoot == null) return;
            // Stores only the offset from the default position, so the panel keeps its relative
            // placement if the minimap's position changes between builds.
            _userOffset = _panelRoot.anchoredPosition - _defaultPosition;
            PlayerPrefs.SetFloat(PrefKeyHudX, _userOffset.x);
            PlayerPrefs.SetFloat(PrefKeyHudY, _userOffset.y);
            // Flushes the prefs to disk right away instead of waiting for the game to exit.
            PlayerPrefs.Save();
        }

        private void HandleDragReposition()
        {
            if (_panelRoot == null) return;
            // The press check comes first, so a drag starts on the same frame, with a zero delta.
            // No camera is passed, which treats the canvas as screen-space overlay.
            if (Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(_panelRoot, Input.mousePosition))
            {
                _dragging = true;
                _dragMouseStart = Input.mousePosition;
                _dragPanelStart = _panelRoot.anchoredPosition;
            }
            if (_dragging && Input.GetMouseButton(0))
            {
                var mouseDelta = (Vector2)Input.mousePosition - _dragMouseStart;
                var canvas = _panelRoot.GetComponentInParent<Canvas>();
                // Converts screen pixels into canvas units. At scale factor 2, a 100-pixel mouse
                // move shifts the panel by 50 units.
                if (canvas != null) mouseDelta /= canvas.scaleFactor;
                _panelRoot.anchoredPosition = _dragPanelStart + mouseDelta;
            }
            if (Input.GetMouseButtonUp(0) && _dragging)
                _dragging = false;
        }

        /// <summary>Ensure <see cref="_rows"/> has at least <paramref name="needed"/> entries — grows as
        /// you add companions without a fixed stack cap.</summary>
        private void EnsureRowCount(int needed)
        {
            // Each new row gets the current count as its index and is parented to the panel.
            // GetFont scans the scene again for every new row.
            while (_rows.Count < needed)
                _rows.Add(new CompanionRow(_panelRoot, _rows.Count, GetFont(), _cardWidth));
        }

        private void UpdatePanelSize(int activeCount)
        {
            if (_panelRoot == null)
                return;

            // Height covers the padding, every row, and gaps only between rows. For example, 3
            // companions give 4 + 183 + 6 + 2 = 195.
            var h = PadTop + (activeCount * RowHeight) + (Mathf.Max(0, activeCount - 1) * RowGap) + PadBot;
            Vector2 cur = _panelRoot.sizeDelta;
            // Writes sizeDelta only when it changes, so the layout is not dirtied every frame.
            if (!Mathf.Approximately(cur.x, _cardWidth) || !Mathf.Approximately(cur.y, h))
                _panelRoot.sizeDelta = new Vector2(_cardWidth, h);

            var stride = RowHeight + RowGap;
            for (var i = 0; i < _rows.Count; i++)
            {
                // Rows stack downward from the panel top with a 64-unit stride (61 + 3): row 0 at
                // -4, row 1 at -68, row 2 at -132.
                var rowY = -(PadTop + i * stride);
                _rows[i].RowRoot.anchoredPosition = new Vector2(0f, rowY);
            }
        }

        private void ApplyHudOffset()
        {
            // Missing keys give a zero offset, so the first run uses the default position.
            _userOffset = new Vector2(
                PlayerPrefs.GetFloat(PrefKeyHudX, 0f),
                PlayerPrefs.GetFloat(PrefKeyHudY, 0f));
            if (_panelRoot != null)
                _panelRoot.anchoredPosition = _defaultPosition + _userOffset;
        }

        /// <summary>
        /// End colours for the bar gradients. MakeGradientSprite puts the first argument at the top
        /// pixel of its texture and the second at the bottom.
        /// </summary>
        private static readonly Color HpL = new Color(.95f, .2f, .15f);
        private static readonly Color HpR = new Color(.55f, .05f, .03f);
        private static readonly Color StaL = new Color(1f, .92f, .15f);
        private static readonly Color StaR = new Color(.68f, .52f, .02f);
        /// <summary>
        /// Not referenced by the shown code.
        /// </summary>
        private static readonly Color ColDarkOverlay = new Color(0f, 0f, 0f, 0.40f);
        private static readonly Color ColName = new Color(.95f, .9f, .75f);
        private static readonly Color ColBarTxt = Color.white;

        // ================================================================
        //  Row — icons (with status effects) · name · HP/STA + gradients
        // ================================================================

        private class CompanionRow
        {
            /// <summary>
            /// Top-left-anchored container for the row. The panel moves it through anchoredPosition
            /// to stack rows.
            /// </summary>
            internal RectTransform RowRoot;
            private TextMeshProUGUI _nameText;
            private Image _hpFill, _staFill;
            private TextMeshProUGUI _hpText, _staText;
            private Image _restedIcon;
            private Image[] _seIconSlots;   // synced to live SEMan icon list, hidden when not in use
            private Image[] _foodIconSlots; // synced to eaten food effect icons, hidden when not in use

            /// <summary>
            /// Called every visible frame. It looks up each component again, so a companion missing
            /// one part still shows its other parts with fallback values.
            /// </summary>
            internal void Refresh(CompanionSetup comp)
            {
                var ch = comp.GetComponent<Character>();
                var sta = comp.GetComponent<CompanionStamina>();
                var buff = comp.GetComponent<CompanionRestedBuff>();
                var hum = comp.GetComponent<Humanoid>();
                var food = comp.GetComponent<CompanionFood>();

                if (_nameText != null)
                    _nameText.text = ch != null && !string.IsNullOrEmpty(ch.m_name) ? ch.m_name : "Companion";

                var hp = ch != null ? ch.GetHealth() : 0f;
                // Without a Character, this gives 0 of 1, which shows an empty bar and "Health  0
                // / 1".
                var maxHp = ch != null ? ch.GetMaxHealth() : 1f;
                if (_hpFill != null)
                    _hpFill.fillAmount = maxHp > 0 ? Mathf.Clamp01(hp / maxHp) : 0f;
                if (_hpText != null)
                    _hpText.text = $"Health  {hp:F0} / {maxHp:F0}";

                var stamina = sta != null ? sta.Stamina : 0f;
                // Same fallback as health: no stamina component shows 0 of 1.
                var maxStamina = sta != null ? sta.MaxStamina : 1f;
                if (_staFill != null)
                    _staFill.fillAmount = maxStamina > 0 ? Mathf.Clamp01(stamina / maxStamina) : 0f;
                if (_staText != null)
                    _staText.text = $"Stamina  {stamina:F0} / {maxStamina:F0}";

                // Refresh food icon slots — only show eaten food effects (not body SEs).
                if (_foodIconSlots != null)
                {
                    var foodCount = 0;
                    if (food != null)
                        for (var fi = 0; fi < CompanionFood.MaxFoodSlots && foodCount < _foodIconSlots.Length; fi++)
                        {
                            var f = food.GetFood(fi);
                            if (!f.IsActive) continue;

                            Sprite itemIcon = null;
                            if (!string.IsNullOrEmpty(f.ItemPrefabName))
                            {
                                var itemPrefab = ObjectDB.instance?.GetItemPrefab(f.ItemPrefabName);
                                // Looks up the icon from the item prefab by name. Any missing link
                                // in the chain gives null, and that food is skipped.
                                itemIcon = itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                            }
                            if (itemIcon == null)
                                continue;
                            _foodIconSlots[foodCount].sprite = itemIcon;
                            _foodIconSlots[foodCount].gameObject.SetActive(true);
                            foodCount++;
                        }
                    // Hides slots left over from the previous frame when fewer foods are active
                    // now.
                    for (var fj = foodCount; fj < _foodIconSlots.Length; fj++)
                        _foodIconSlots[fj].gameObject.SetActive(false);
                }

                if (_restedIcon != null)
                {
                    var isRested = buff != null && buff.IsRested;
                    _restedIcon.gameObject.SetActive(isRested);
                    if (isRested)
                    {
                        // With no display effect or icon, the image keeps a null sprite and is
                        // tinted green, so it draws as a plain green square.
                        var restedSprite = buff.DisplaySE?.m_icon;
                        _restedIcon.sprite = restedSprite;
                        // White leaves a real icon in its own colours. The green tint is only for
                        // the sprite-less fallback.
                        _restedIcon.color = restedSprite != null ? Color.white : new Color(.4f, 1f, .4f);
                    }
                }

                // Refresh SE icon slots synced to the live status-effect list.
                // Encumbered SE is skipped per design.
                if (_seIconSlots == null) return;

                // A missing Humanoid or SEMan gives null effects, which simply hides every status
                // slot below.
                var effects = hum?.GetSEMan()?.GetStatusEffects();
                var shown = 0;

                if (effects != null)
                    for (var i = 0;
                         i < effects.Count && shown < _seIconSlots.Length;
                         i++)
                    {
                        var eff = effects[i];
                        // Effects with no icon cannot be drawn, and they do not use up a slot.
                        if (eff == null || eff.m_icon == null) continue;
                        if (eff.NameHash() == SEMan.s_statusEffectEncumbered) continue;
                        // Slots are laid out from the right edge leftward, so the first qualifying
                        // effect sits nearest the rested icon.
                        _seIconSlots[shown].sprite = eff.m_icon;
                        _seIconSlots[shown].gameObject.SetActive(true);
                        shown++;
                    }

                // Hides slots not filled this frame, so effects that have ended disappear.
                for (var i = shown; i < _seIconSlots.Length; i++)
                    _seIconSlots[i].gameObject.SetActive(false);
            }

            internal CompanionRow(RectTransform parent, int index, TMP_FontAsset font, float cardWidth)
            {
                // Builds every child once. Refresh later only swaps sprites, text, fill amounts
                // and active flags.
                var go = new GameObject($"CompanionRow_{index}", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RowRoot = go.GetComponent<RectTransform>();
                RowRoot.anchorMin = new Vector2(0f, 1f);
                RowRoot.anchorMax = new Vector2(0f, 1f);
                RowRoot.pivot = new Vector2(0f, 1f);
                // Full card width and one row height, anchored at its top-left corner within the
                // panel.
                RowRoot.sizeDelta = new Vector2(cardWidth, RowHeight);

                var slider = GetSliderSprite();

                if (_gradHp == null) _gradHp = MakeGradientSprite(HpL, HpR);
                if (_gradSta == null) _gradSta = MakeGradientSprite(StaL, StaR);

                // topY is the running top Y of the next element and grows more negative as content
                // is laid out downward.
                var topY = -PadTop;

                // ---- Top: 5 food icon slots (left, only shown when food is buffing) ----
                _foodIconSlots = new Image[5];
                // Food slots start 6 units from the left edge, 23 apart: x = 6, 29, 52, 75, 98.
                const float foodSlotStep = IconSz + IconGap;
                for (var fi = 0; fi < 5; fi++)
                {
                    var fGo = new GameObject($"FoodIcon_{fi}", typeof(RectTransform));
                    fGo.transform.SetParent(RowRoot, false);
                    var fImg = fGo.AddComponent<Image>();
                    fImg.color = Color.white;
                    fImg.raycastTarget = false;
                    var fRt = fGo.GetComponent<RectTransform>();
                    fRt.anchorMin = new Vector2(0f, 1f);
                    fRt.anchorMax = new Vector2(0f, 1f);
                    fRt.pivot = new Vector2(0, 1f);
                    fRt.sizeDelta = new Vector2(IconSz, IconSz);
                    fRt.anchoredPosition = new Vector2(PadH + fi * foodSlotStep, topY);
                    fGo.SetActive(false);
                    _foodIconSlots[fi] = fImg;
                }

                // ---- Top: rested icon (right, only shown when active) ----
                var rGo = new GameObject("RestedIcon", typeof(RectTransform));
                rGo.transform.SetParent(RowRoot, false);
                _restedIcon = rGo.AddComponent<Image>();
                // Green is the default tint until Refresh finds a sprite.
                _restedIcon.color = new Color(.4f, 1f, .4f);
                _restedIcon.raycastTarget = false;
                var rrt = rGo.GetComponent<RectTransform>();
                rrt.anchorMin = new Vector2(1f, 1f);
                rrt.anchorMax = new Vector2(1f, 1f);
                rrt.pivot = new Vector2(1, 1f);
                rrt.sizeDelta = new Vector2(IconSz, IconSz);
                // Sits 6 units in from the right edge, on the same top line as the food icons.
                rrt.anchoredPosition = new Vector2(-PadH, topY);
                rGo.SetActive(false);

                // ---- SE icon slots (right, left of rested icon) ----
                const float seIconRowW = IconSz + IconGap; // width per SE slot incl. gap between icons
                _seIconSlots = new Image[5];
                // 6 + 20 + 3 = 29. The first slot's right edge sits 29 units in from the card's
                // right edge, clear of the rested icon, which spans 6 to 26.
                var seX = PadH + RestedSz + IconGap;
                for (var i = 0; i < 5; i++)
                {
                    var seGo = new GameObject($"SeIcon_{i}", typeof(RectTransform));
                    seGo.transform.SetParent(RowRoot, false);
                    var seImg = seGo.AddComponent<Image>();
                    seImg.color = Color.white;
                    seImg.raycastTarget = false;
                    var seRt = seGo.GetComponent<RectTransform>();
                    seRt.anchorMin = new Vector2(1f, 1f);
                    seRt.anchorMax = new Vector2(1f, 1f);
                    seRt.pivot = new Vector2(1, 1f);
                    seRt.sizeDelta = new Vector2(IconSz, IconSz);
                    // Each later slot steps 23 further left: right edges at 29, 52, 75, 98 and 121
                    // units from the right.
                    seRt.anchoredPosition = new Vector2(-(seX + i * seIconRowW), topY);
                    seGo.SetActive(false);
                    _seIconSlots[i] = seImg;
                }

                // ---- Name row ----
                _nameText = MakeText(RowRoot, "Name", "Companion", font, NameFontSz, ColName,
                    TextAlignmentOptions.Center);
                // The name stretches across the row minus 6 units on each side, is 20 tall and
                // centred. It shares the icon strip's top line and sits between the left and right
                // icon groups.
                var nameRt = _nameText.GetComponent<RectTransform>();
                nameRt.anchorMin = new Vector2(0f, 1f);
                nameRt.anchorMax = new Vector2(1f, 1f);
                nameRt.pivot = new Vector2(0.5f, 1f);
                nameRt.sizeDelta = new Vector2(-PadH * 2.0f, 20f);
                nameRt.anchoredPosition = new Vector2(0f, topY);
                // Moves down past the icon strip (20 + 3), so the HP bar starts 27 units below the
                // row top.
                topY -= IconSz + IconGap;

                // ---- HP bar: gradient + slider + text overlay (own caption) ----
                (_hpFill, _hpText, topY) = MakeBar(RowRoot, "HP", "Health", _gradHp, font, slider, topY);

                // ---- STA bar ----
                (_staFill, _staText, topY) = MakeBar(RowRoot, "STA", "Stamina", _gradSta, font, slider, topY);
            }

            // ---- Helpers ----

            private static TextMeshProUGUI MakeText(Transform parent, string goName, string text,
                TMP_FontAsset font, float size, Color color, TextAlignmentOptions align)
            {
                // Creates a TextMeshPro label with no raycast target, so it never blocks input.
                var go = new GameObject(goName, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var t = go.AddComponent<TextMeshProUGUI>();
                if (font != null)
                {
                    t.font = font;
                    // Uses the font's own material when the component has none. The outline is set
                    // only when a material is present, since it changes material properties.
                    if (t.fontSharedMaterial == null && font.material != null)
                        t.fontSharedMaterial = font.material;
                    if (t.fontSharedMaterial != null)
                    {
                        t.outlineWidth = 0.2f;
                        t.outlineColor = new Color32(0, 0, 0, 200);
                    }
                }

                t.text = text;
                t.fontSize = size;
                t.color = color;
                t.alignment = align;
                t.raycastTarget = false;
                // Overflow lets long names draw past the rectangle instead of being cut off.
                t.overflowMode = TextOverflowModes.Overflow;
                return t;
            }

            private static (Image fill, TextMeshProUGUI text, float nextTopY) MakeBar(
                RectTransform parent, string goName, string statLabel,
                Sprite gradientSprite, TMP_FontAsset font, Sprite sliderSprite,
                float topY)
            {
                // Chrome
                var bgGo = new GameObject(goName + "Bg", typeof(RectTransform));
                bgGo.transform.SetParent(parent, false);
                var bgImg = bgGo.AddComponent<Image>();
                // With the slider sprite, the background draws as a 9-sliced border. Without it, a
                // dark translucent strip is used instead.
                if (sliderSprite != null)
                {
                    bgImg.sprite = sliderSprite;
                    bgImg.type = Image.Type.Sliced;
                    bgImg.color = new Color(1f, 1f, 1f, .9f);
                }
                else
                {
                    bgImg.color = new Color(.08f, .08f, .08f, .75f);
                }

                bgImg.raycastTarget = false;
                var bg = bgGo.GetComponent<RectTransform>();
                bg.anchorMin = new Vector2(0f, 1f);
                bg.anchorMax = new Vector2(1f, 1f);
                bg.pivot = new Vector2(0f, 1f);
                // Anchors 0 to 1 with a zero width delta stretch the bar across the whole row. Its
                // height is fixed at BarH.
                bg.sizeDelta = new Vector2(0f, BarH);
                bg.anchoredPosition = new Vector2(0f, topY);

                var fillGo = new GameObject(goName + "Fill", typeof(RectTransform));
                // The fill is a child of the background, so it moves with the bar. Its 2-by-1
                // inset keeps the border visible around it.
                fillGo.transform.SetParent(bgGo.transform, false);
                var fill = fillGo.AddComponent<Image>();
                fill.sprite = gradientSprite;
                // A horizontal fill from the left makes fillAmount a direct fraction. At 0.5, the
                // left half of the gradient shows.
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
                fill.fillOrigin = (int)Image.OriginHorizontal.Left;
                fill.fillAmount = 1f;
                fill.color = Color.white;
                fill.raycastTarget = false;
                var fillRt = fillGo.GetComponent<RectTransform>();
                fillRt.anchorMin = Vector2.zero;
                fillRt.anchorMax = Vector2.one;
                fillRt.offsetMin = new Vector2(2f, 1f);
                fillRt.offsetMax = new Vector2(-2f, -1f);

                // Data text, centered on bars; readable against red / yellow
                var txtGo = new GameObject(goName + "Text", typeof(RectTransform));
                // Added after the fill, so it draws on top of it as a later sibling.
                txtGo.transform.SetParent(bgGo.transform, false);
                var txt = txtGo.AddComponent<TextMeshProUGUI>();
                if (font != null)
                    txt.font = font;
                txt.text = statLabel + "  0 / 0";
                txt.fontSize = BarTextSz;
                txt.color = ColBarTxt;
                txt.alignment = TextAlignmentOptions.Center;
                txt.raycastTarget = false;
                // Truncate clips numbers that are too wide for the bar.
                txt.overflowMode = TextOverflowModes.Truncate;
                var rt = txtGo.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                // Returns the top Y for the next bar, 16 units lower. This is how the STA bar ends
                // up directly under HP.
                return (fill, txt, topY - BarH);
            }
        }

        /// <summary>
        /// Grows through EnsureRowCount only. Update clears it when the panel, and with it every
        /// row object, has been destroyed.
        /// </summary>
        private readonly List<CompanionRow> _rows = new List<CompanionRow>();

        private static Sprite MakeGradientSprite(Color top, Color bottom)
        {
            // A 1x4 texture with bilinear filtering and clamp. Stretched over a bar, it gives a
            // smooth vertical blend.
            var tex = new Texture2D(1, 4, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (var i = 0; i < 4; i++)
                tex.SetPixel(0, i, Color.Lerp(bottom, top, i / 3f));
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 1f, 4f), new Vector2(.5f, .5f), 1f);
        }

        internal static Sprite GetSliderSprite()
        {
            if (_sliderSprite != null)
                return _sliderSprite;
            // Failure is not cached, so a later call tries the load again. Bars built in the
            // meantime use the plain dark background.
            var tex = TextureLoader.LoadUITexture("SliderBackground");
            if (tex == null)
                return null;
            _sliderSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(6, 6, 6, 6));
            return _sliderSprite;
        }

        /// <summary>Borrows TMP font from any vanilla HUD text.</summary>
        private static TMP_FontAsset GetFont()
        {
            // Takes the first TMP text found with a font. With no sort order, which one is found
            // is not fixed. If none is found, the font is left at the component's default.
            foreach (var t in FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
            {
                if (t != null && t.font != null)
                    return t.font;
            }

            return null;
        }
    }
}
