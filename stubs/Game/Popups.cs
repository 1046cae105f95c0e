// Stand-in for the game's popup dialogs (UnifiedPopup with WarningPopup and YesNoPopup): the popup
// on top of the stack shows its header, text and buttons as readable, clickable UI objects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public readonly string m_header, m_text;
    protected PopupBase(string header, string text, bool localizeText)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
    }
    internal abstract IEnumerable<KeyValuePair<string, PopupButtonCallback>> Buttons();
}

public class WarningPopup : PopupBase
{
    private readonly PopupButtonCallback _ok;
    public WarningPopup(string header, string text, PopupButtonCallback okCallback, bool localizeText = true) : base(header, text, localizeText) { _ok = okCallback; }
    internal override IEnumerable<KeyValuePair<string, PopupButtonCallback>> Buttons() { yield return new KeyValuePair<string, PopupButtonCallback>("OK", _ok); }
}

public class YesNoPopup : PopupBase
{
    private readonly PopupButtonCallback _yes, _no;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showHeader = true)
        : base(header, text, localizeText) { _yes = yesCallback; _no = noCallback; }
    internal override IEnumerable<KeyValuePair<string, PopupButtonCallback>> Buttons()
    {
        yield return new KeyValuePair<string, PopupButtonCallback>("Yes", _yes);
        yield return new KeyValuePair<string, PopupButtonCallback>("No", _no);
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> _stack = new Stack<PopupBase>();
    private GameObject _shown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance != null && instance._stack.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance._stack.Push(popup);
        instance.Show();
    }

    public static void Pop()
    {
        if (instance._stack.Count > 0) instance._stack.Pop();
        instance.Show();
    }

    private void Show()
    {
        if (_shown != null) Destroy(_shown);
        _shown = null;
        if (_stack.Count == 0) return;
        PopupBase p = _stack.Peek();
        _shown = new GameObject("Popup", typeof(RectTransform));
        _shown.transform.SetParent(transform, false);
        Label(_shown.transform, p.m_header);
        Label(_shown.transform, p.m_text);
        foreach (KeyValuePair<string, PopupButtonCallback> b in p.Buttons())
        {
            GameObject go = new GameObject("Button", typeof(RectTransform));
            go.transform.SetParent(_shown.transform, false);
            PopupButtonCallback cb = b.Value;
            go.AddComponent<Button>().onClick.AddListener(() => cb?.Invoke());
            Label(go.transform, b.Key);
        }
    }

    private static void Label(Transform parent, string text)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text t = go.AddComponent<Text>();
        t.supportRichText = true;
        t.text = text;
    }
}
