// Stand-in for Unity's uGUI: plain UI objects whose state can be read and clicked (no rendering).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Rect r = ScreenRect(rect);
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.width && screenPoint.y >= r.y && screenPoint.y <= r.y + r.height;
        }

        // A root rect covers the screen (a screen-space canvas); a child is placed in its parent's rect by
        // anchors, pivot, anchoredPosition and sizeDelta. Scale and rotation are ignored.
        internal static Rect ScreenRect(RectTransform t)
        {
            if (!(t.parent is RectTransform p)) return new Rect(0f, 0f, UI.UiProbe.ScreenSize.x, UI.UiProbe.ScreenSize.y);
            Rect pr = ScreenRect(p);
            float x0 = pr.x + t.anchorMin.x * pr.width, x1 = pr.x + t.anchorMax.x * pr.width;
            float y0 = pr.y + t.anchorMin.y * pr.height, y1 = pr.y + t.anchorMax.y * pr.height;
            float w = x1 - x0 + t.sizeDelta.x, h = y1 - y0 + t.sizeDelta.y;
            return new Rect(x0 + (x1 - x0) * t.pivot.x + t.anchoredPosition.x - t.pivot.x * w,
                y0 + (y1 - y0) * t.pivot.y + t.anchoredPosition.y - t.pivot.y * h, w, h);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_calls = new List<Delegate>();
        public void RemoveAllListeners() => m_calls.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        // Instantiate copies fields and remaps only Object ones, so in a clone this still names the
        // original: the clone then makes its own events, whose runtime listeners start empty as in Unity.
        private object m_eventsOf;
        internal bool Fresh() { if (ReferenceEquals(m_eventsOf, this)) return false; m_eventsOf = this; return true; }

        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnDisable() { }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        private float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    /// <summary>
    /// This adds no effect here, unlike Unity, where Shadow adds an offset copy of the graphic's
    /// vertices drawn in its effect color.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
    }

    public class Outline : Shadow { }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public virtual bool IsInteractable() => interactable && GetComponentsInParent<CanvasGroup>().All(g => g.interactable || !g.enabled);
        /// <summary>
        /// This does nothing in the stub, while in Unity Select makes this object the EventSystem's
        /// current selection, which deselects whatever was selected before.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick;
        public ButtonClickedEvent onClick
        {
            get { if (Fresh()) m_OnClick = new ButtonClickedEvent(); return m_OnClick; }
            set { Fresh(); m_OnClick = value; }
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }

        internal static InputField s_focused;
        private string m_Text = "";
        private bool m_AllowInput;
        private Text m_TextComponent;
        private Graphic m_Placeholder;
        private OnChangeEvent m_OnValueChanged;
        private SubmitEvent m_OnSubmit;
        private EndEditEvent m_OnEndEdit;

        public int characterLimit { get; set; }
        public bool isFocused => m_AllowInput;
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public OnChangeEvent onValueChanged { get { Events(); return m_OnValueChanged; } set { Events(); m_OnValueChanged = value; } }
        public SubmitEvent onSubmit { get { Events(); return m_OnSubmit; } set { Events(); m_OnSubmit = value; } }
        public EndEditEvent onEndEdit { get { Events(); return m_OnEndEdit; } set { Events(); m_OnEndEdit = value; } }

        private void Events()
        {
            if (!Fresh()) return;
            m_OnValueChanged = new OnChangeEvent();
            m_OnSubmit = new SubmitEvent();
            m_OnEndEdit = new EndEditEvent();
        }

        public string text { get => m_Text; set => SetText(value, true); }

        private void SetText(string value, bool notify)
        {
            value ??= "";
            // Only characterLimit is applied here, whereas Unity's InputField also strips line
            // breaks in single-line fields and runs its character validation before storing the
            // text.
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(value);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent) m_TextComponent.text = m_Text;
            if (m_Placeholder) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// Focus is taken at once here and needs no text component, unlike Unity, where
        /// ActivateInputField returns early unless textComponent has a font and only sets a flag so
        /// the field activates on its next update, leaving isFocused false until then. The static
        /// s_focused takes the place of the EventSystem selection through which Unity makes the
        /// previous field lose focus.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_AllowInput || !IsActive() || !IsInteractable()) return;
            if (s_focused) s_focused.DeactivateInputField();
            s_focused = this;
            m_AllowInput = true;
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (ReferenceEquals(s_focused, this)) s_focused = null;
            onEndEdit.Invoke(m_Text);
        }

        public override void Select() => ActivateInputField();
        protected override void OnDisable() => DeactivateInputField();
    }

    /// <summary>What the host reads and does on the UI in place of a screen, a mouse and a keyboard.</summary>
    public static class UiProbe
    {
        /// <summary>The screen a root RectTransform covers (RectTransformUtility).</summary>
        public static Vector2 ScreenSize = new Vector2(1920f, 1080f);
        private static readonly Regex s_tags = new Regex("</?[a-zA-Z#][^<>]*>");

        /// <summary>The texts shown: active, enabled Text, TMP_Text and label-less InputField, in hierarchy order.</summary>
        public static IEnumerable<string> VisibleTexts() => All<Component>().Select(Shown).Where(s => !string.IsNullOrEmpty(s));

        /// <summary>Clicks the first active, interactable Button whose label (whole or first line) is <paramref name="label"/>.</summary>
        public static bool Click(string label)
        {
            string want = (label ?? "").Trim();
            foreach (Button b in All<Button>())
            {
                if (!b.IsActive() || !b.IsInteractable() || !b.GetComponentsInChildren<Component>().Any(c => !(c is InputField) && Matches(Shown(c), want))) continue;
                try { b.onClick.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
                return true;
            }
            return false;
        }

        /// <summary>Sets the text of the focused InputField (else the only open one), firing onValueChanged.</summary>
        public static bool Type(string text)
        {
            InputField f = Focused();
            if (f == null) return false;
            f.ActivateInputField();
            f.text = text;
            return true;
        }

        /// <summary>Presses Enter in the focused InputField: onSubmit, then onEndEdit as it loses focus.</summary>
        public static bool Submit()
        {
            InputField f = Focused();
            if (f == null) return false;
            f.ActivateInputField();
            f.onSubmit.Invoke(f.text);
            f.DeactivateInputField();
            return true;
        }

        private static InputField Focused()
        {
            if (InputField.s_focused && InputField.s_focused.IsActive()) return InputField.s_focused;
            InputField[] open = All<InputField>().Where(f => f.IsActive() && f.IsInteractable()).ToArray();
            return open.Length == 1 ? open[0] : null;
        }

        private static IEnumerable<T> All<T>() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null).SelectMany(t => t.GetComponentsInChildren<T>());

        private static string Shown(Component c) => c switch
        {
            Behaviour b when !b.enabled => null,
            Text t => Plain(t.text, t.supportRichText),
            TMPro.TMP_Text t => Plain(t.text, t.richText),
            InputField f when !f.textComponent => Plain(f.text, false),
            _ => null,
        };

        private static string Plain(string s, bool rich) => (rich && s != null ? s_tags.Replace(s, "") : s)?.Trim();

        private static bool Matches(string shown, string want) =>
            shown != null && (string.Equals(shown, want, StringComparison.OrdinalIgnoreCase)
                || string.Equals(shown.Split('\n')[0].Trim(), want, StringComparison.OrdinalIgnoreCase));
    }
}
