// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and coroutines, driven frame by frame by Frames (the engine's player loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        internal bool m_destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);
        /// <summary>
        /// The worldPositionStays flag is ignored in this stub: the copy keeps its local position,
        /// rotation and scale under the new parent, as Unity does for this overload only when the
        /// flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, null, null, parent);

        private static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            // An original that is neither a GameObject nor a Component is returned as is in this
            // stub, unlike Unity, which returns a new copy of it, for example of a
            // ScriptableObject.
            if (source == null) return original;
            GameObject copy = source.CloneTree(parent);
            copy.name = source.name + "(Clone)";
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            copy.WakeTree();
            if (original is Component oc) return copy.GetComponent(oc.GetType());
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) Frames.Later(t, () => DestroyImmediate(obj));
            else Frames.AtEndOfFrame(() => DestroyImmediate(obj));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component comp) comp.gameObject.RemoveComponent(comp);
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// The body is empty in this stub, so the target gets no special treatment, whereas Unity
        /// keeps it alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sortMode argument is ignored in this stub, so InstanceID never sorts the result,
        /// unlike Unity, which sorts by instance ID for that mode. Results come in the order
        /// GameObjects were created, with each object's components in the order they were added.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindAll<T>(inactive == FindObjectsInactive.Include);

        internal static T[] FindAll<T>(bool inactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go == null || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component comp in go.m_components)
                    if (comp is T t && comp) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform tr = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            tr.m_gameObject = this;
            m_components.Add(tr);
            s_all.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This always returns the default Scene value in this stub, unlike Unity, which returns
        /// the scene that holds the object.
        /// </summary>
        public SceneManagement.Scene scene => default;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) WakeTree();
            else if (was && !now) foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) if (b.enabled) b.Call("OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || (type == typeof(RectTransform) && transform is RectTransform)) return transform;
            if (type == typeof(RectTransform))
            {
                Transform old = transform;
                RectTransform rt = new RectTransform { m_gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
                m_components[0] = rt;
                Transform p = old.parent;
                old.SetParent(null, false);
                rt.SetParent(p, false);
                foreach (Transform child in old.m_children.ToArray()) child.SetParent(rt, false);
                return rt;
            }
            Component comp = (Component)Activator.CreateInstance(type, true);
            comp.m_gameObject = this;
            m_components.Add(comp);
            foreach (object a in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in ((RequireComponent)a).m_Types)
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (activeInHierarchy) Wake(comp);
            return comp;
        }

        internal static void Wake(Component comp)
        {
            if (!(comp is MonoBehaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            b.Call("Awake");
            if (b.enabled && b) b.Call("OnEnable");
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component comp in m_components.ToArray()) Wake(comp);
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.WakeTree();
        }

        internal void RemoveComponent(Component comp)
        {
            if (comp.m_destroyed) return;
            if (comp is MonoBehaviour b && b.m_awoken)
            {
                if (b.enabled && activeInHierarchy) b.Call("OnDisable");
                b.Call("OnDestroy");
            }
            comp.m_destroyed = true;
            m_components.Remove(comp);
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component comp in m_components.ToArray())
                if (!(comp is Transform)) RemoveComponent(comp);
            m_destroyed = true;
            transform.m_destroyed = true;
            transform.SetParent(null);
            s_all.Remove(this);
        }

        internal GameObject CloneTree(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyInto(parent, map);
            foreach (Object o in map.Values)
                if (o is Component comp && !(comp is Transform)) Remap(comp, map);
            return copy;
        }

        private GameObject CopyInto(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = transform is RectTransform ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            copy.layer = layer;
            copy.tag = tag;
            copy._activeSelf = _activeSelf;
            map[this] = copy;
            map[transform] = copy.transform;
            Transform t = copy.transform;
            if (transform is RectTransform rt) rt.CopyTo((RectTransform)t);
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            if (parent != null) t.SetParent(parent, false);
            foreach (Component comp in m_components)
            {
                if (comp is Transform) continue;
                Component clone = comp.ShallowCopy();
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour mb) mb.ResetForClone();
                copy.m_components.Add(clone);
                map[comp] = clone;
            }
            foreach (Transform child in transform.m_children) child.gameObject.CopyInto(t, map);
            return copy;
        }

        private static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (Type t = comp.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(comp) is Object v && map.TryGetValue(v, out Object n)) f.SetValue(comp, n);
                }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        /// <summary>The component whose class has this (unqualified) name.</summary>
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type && !c.m_destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => type.IsInstanceOfType(c) && !c.m_destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => (Component)Tree(false).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// includeInactive is ignored in this stub, and inactive ancestors are always searched. In
        /// Unity they are skipped unless the flag is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        /// <summary>
        /// As with GetComponentInParent, includeInactive is ignored in this stub and inactive
        /// ancestors are always included, whereas Unity leaves them out unless the flag is true.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.m_children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        /// <summary>
        /// Only an exact match on the whole name is found in this stub. Unity also accepts a name
        /// containing '/' and follows it down the hierarchy as a path.
        /// </summary>
        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type[] m_Types;
        public RequireComponent(Type t) { m_Types = new[] { t }; }
        public RequireComponent(Type t, Type t2) { m_Types = new[] { t, t2 }; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal Component ShallowCopy() => (Component)MemberwiseClone();

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b.m_awoken && gameObject.activeInHierarchy) b.Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal IEnumerator m_routine; internal bool m_done; internal MonoBehaviour m_owner; }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _p;
        public WaitUntil(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => !_p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _p;
        public WaitWhile(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => _p();
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();


        internal void ResetForClone()
        {
            m_awoken = false;
            m_started = false;
            m_coroutines = new List<Coroutine>();
        }

        internal static MethodInfo Find(Type type, string method)
        {
            if (s_methods.TryGetValue((type, method), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length <= 1);
            return s_methods[(type, method)] = m;
        }

        internal void Call(string method, object arg = null)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            try
            {
                object result = m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (result is IEnumerator routine && method == "Start") StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_routine = routine, m_owner = this };
            m_coroutines.Add(c);
            Frames.Step(c, true);
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Find(GetType(), methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_coroutines.Where(x => x.m_routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines.ToList()) StopCoroutine(c); }
    }
}
