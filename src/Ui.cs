/*
 * Builds the companion window's uGUI pieces in code. Every element is a new RectTransform
 * GameObject that Place pins to its parent's top-left corner, so callers lay out with plain pixel
 * offsets. Label, Btn and Field are built from Txt and Img, and buttons and fields own a child
 * Text that SetBtnText or the input field uses later. A bar is two nested images whose inner one
 * Bar resizes. Tick polls the input fields once a frame so that IsTyping holds for code that reads
 * it later in that frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    /// <summary>
    /// Small builders for the companion window. Positions are in pixels from the top-left corner of
    /// the parent (x right, y down); the parent is a GameObject or a Transform.
    /// </summary>
    internal static class Ui
    {
        public static readonly Color Orange = new Color(1f, 0.63f, 0.24f);
        public static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f);
        public static readonly Color Yellow = new Color(1f, 0.9f, 0.35f);
        public static readonly Color Beige = new Color(0.93f, 0.87f, 0.75f);
        public static readonly Color Bad = new Color(1f, 0.4f, 0.35f);
        public static readonly Color PanelDark = new Color(0f, 0f, 0f, 0.45f);
        public static readonly Color RowBase = new Color(0.15f, 0.12f, 0.1f, 0.6f);
        public static readonly Color RowOwned = new Color(0.35f, 0.25f, 0.08f, 0.75f);
        public static readonly Color RowLocked = new Color(0.08f, 0.08f, 0.08f, 0.6f);

        /// <summary>True while an input field of the window has the keyboard (updated by <see cref="Tick"/>).</summary>
        public static bool IsTyping { get; private set; }

        /// <summary>Once a frame: notes whether the player is typing into one of the window's fields.</summary>
        public static void Tick()
        {
            // Cleared first so a field that lost focus since the last call stops counting; the
            // loop stops at the first focused field.
            IsTyping = false;
            // This overload skips inactive objects and searches every loaded scene, so any active
            // InputField counts, not only this window's, and the whole scan runs on every call.
            foreach (InputField f in UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
                if (f.isFocused) { IsTyping = true; return; }
        }

        /// <summary>
        /// Anything that is neither a GameObject nor a Component fails the cast and throws
        /// InvalidCastException.
        /// </summary>
        private static Transform Parent(UnityEngine.Object parent) =>
            parent is GameObject go ? go.transform : ((Component)parent).transform;

        private static GameObject Make(UnityEngine.Object parent, string name)
        {
            // Created with a RectTransform so the casts in Place and Bar succeed.
            GameObject go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the local position and scale as they are instead of
            // adjusting them to hold a world pose, so Place's offsets stay relative to the parent.
            go.transform.SetParent(Parent(parent), false);
            return go;
        }

        public static void Place(GameObject go, float x, float y, float w, float h)
        {
            RectTransform rt = (RectTransform)go.transform;
            // With anchors and pivot at the top-left, anchoredPosition is a plain offset from that
            // corner and sizeDelta is the real size. Y is negated because UI y grows upward, so
            // Place(go, 10, 20, 100, 30) puts the top-left at (10, -20), and the box reaches down
            // to -50.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static Text Txt(UnityEngine.Object parent, string text, int size, Color color, Font font, TextAnchor anchor)
        {
            Text t = Make(parent, "Text").AddComponent<Text>();
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.font = font;
            t.alignment = anchor;
            t.supportRichText = true;
            return t;
        }

        public static Text Label(UnityEngine.Object parent, string text, float x, float y, float w, float h, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            Text t = Txt(parent, text, size, color, Jotunn.Managers.GUIManager.Instance.AveriaSerif, anchor);
            Place(t.gameObject, x, y, w, h);
            return t;
        }

        /// <summary>Shrinks the text between <paramref name="min"/> and <paramref name="max"/> to fit its box.</summary>
        public static void Fit(Text t, int min, int max)
        {
            // With best fit on, Unity picks a size in this range and uses no fixed fontSize.
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = min;
            t.resizeTextMaxSize = max;
        }

        public static GameObject Group(UnityEngine.Object parent, string name, float x, float y, float w, float h)
        {
            GameObject go = Make(parent, name);
            Place(go, x, y, w, h);
            return go;
        }

        public static Image Img(UnityEngine.Object parent, string name, float x, float y, float w, float h, Color color)
        {
            Image img = Group(parent, name, x, y, w, h).AddComponent<Image>();
            img.color = color;
            return img;
        }

        /// <summary>A button with a centred label; <paramref name="onClick"/> may be null.</summary>
        public static Button Btn(UnityEngine.Object parent, string text, float x, float y, float w, float h, Action onClick)
        {
            Image bg = Img(parent, "Button", x, y, w, h, new Color(0.3f, 0.22f, 0.12f, 0.9f));
            Button b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            Text label = Txt(bg, text, 16, Beige, Jotunn.Managers.GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            // The label is inset by 4 px on each side and 2 px at top and bottom, so a 120×30
            // button gets a 112×26 label at (4, 2).
            Place(label.gameObject, 4f, 2f, w - 8f, h - 4f);
            // The lambda wraps the Action in the UnityAction that onClick takes.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        public static void SetBtnText(Button b, string text)
        {
            // Also searches inactive children and takes the first Text found, which for a button
            // made by Btn is its label.
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) t.text = text;
        }

        public static InputField Field(UnityEngine.Object parent, float x, float y, float w, float h, int limit)
        {
            Image bg = Img(parent, "Field", x, y, w, h, new Color(0f, 0f, 0f, 0.6f));
            InputField f = bg.gameObject.AddComponent<InputField>();
            Text t = Txt(bg, "", 18, Beige, Jotunn.Managers.GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            // The text is inset by 6 px on each side. The field has no placeholder, so when it is
            // empty only its dark background shows.
            Place(t.gameObject, 6f, 2f, w - 12f, h - 4f);
            f.textComponent = t;
            // Unity treats a limit of 0 as no limit.
            f.characterLimit = limit;
            return f;
        }

        /// <summary>A bar background with its fill; <see cref="Bar"/> sets how full it is.</summary>
        public static Image BarFill(UnityEngine.Object parent, float x, float y, float w, float h, Color color)
        {
            Image bg = Img(parent, "Bar", x, y, w, h, new Color(0f, 0f, 0f, 0.5f));
            // The fill starts at the full width w, so the bar shows as full until Bar is called.
            return Img(bg, "Fill", 0f, 0f, w, h, color);
        }

        public static void Bar(Image fill, float width, float fraction)
        {
            RectTransform rt = (RectTransform)fill.transform;
            // width should be the w passed to BarFill. The fill is pinned at its left edge and
            // shrinks from the right. With width 200, a fraction of 0.35 gives 70 px, and 1.3 is
            // clamped to the full 200.
            rt.sizeDelta = new Vector2(width * Mathf.Clamp01(fraction), rt.sizeDelta.y);
        }
    }
}
