// Stand-in for the engine's player loop, clock, input and log: Frames.Tick runs one frame
// (Start, Update, FixedUpdate, LateUpdate and coroutines of active behaviours).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Tick runs one frame: Start for unstarted active behaviours, FixedUpdate, Update, coroutine
    /// steps, due Later actions, LateUpdate, then end-of-frame actions, with every clock advanced
    /// by the same dt. Unlike Unity, FixedUpdate runs exactly once per frame instead of as often as
    /// fixedDeltaTime fits, and realtimeSinceStartup counts game time, not wall time.
    /// </summary>
    public static class Frames
    {
        private static readonly List<(float at, Action action)> s_later = new List<(float, Action)>();
        private static readonly List<Action> s_endOfFrame = new List<Action>();

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Tick(float dt = 0.05f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour b in live)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; b.Call("Start"); }
            Run(live, "FixedUpdate");
            Run(live, "Update");
            foreach (MonoBehaviour b in live)
            {
                if (!b || !b.isActiveAndEnabled) continue;
                foreach (Coroutine c in b.m_coroutines.ToArray()) Step(c, false);
            }
            foreach (var l in s_later.Where(l => l.at <= Time.time).ToList()) { s_later.Remove(l); l.action(); }
            Run(live, "LateUpdate");
            foreach (Action a in s_endOfFrame.ToArray()) { s_endOfFrame.Remove(a); a(); }
            Input.EndFrame();
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Tick(dt);
        }

        /// <summary>Destroys every object and resets the clock (a new game).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray()) Object.DestroyImmediate(go);
            s_later.Clear();
            s_endOfFrame.Clear();
        }

        internal static void Later(float t, Action a) => s_later.Add((Time.time + t, a));
        internal static void AtEndOfFrame(Action a) => s_endOfFrame.Add(a);

        private static List<MonoBehaviour> Live() =>
            GameObject.s_all.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();

        private static void Run(List<MonoBehaviour> live, string method)
        {
            foreach (MonoBehaviour b in live)
                if (b && b.isActiveAndEnabled && b.m_started) b.Call(method);
        }

        private class Wait { public float until; public IEnumerator inner; public Coroutine nested; }
        private static readonly Dictionary<Coroutine, Wait> s_waits = new Dictionary<Coroutine, Wait>();

        internal static void Step(Coroutine c, bool first)
        {
            if (c.m_done) return;
            if (s_waits.TryGetValue(c, out Wait w))
            {
                if (w.until > Time.time) return;
                if (w.inner != null && w.inner.MoveNext()) return;
                if (w.nested != null && !w.nested.m_done) return;
                s_waits.Remove(c);
            }
            bool more;
            try { more = c.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { c.m_done = true; c.m_owner.m_coroutines.Remove(c); return; }
            switch (c.m_routine.Current)
            {
                case WaitForSeconds ws: s_waits[c] = new Wait { until = Time.time + ws.m_seconds }; break;
                case Coroutine nested: s_waits[c] = new Wait { nested = nested }; break;
                case IEnumerator inner when !(inner is CustomYieldInstruction): s_waits[c] = new Wait { nested = c.m_owner.StartCoroutine(inner) }; break;
                case IEnumerator custom: s_waits[c] = new Wait { inner = custom }; break;
            }
        }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.05f, unscaledTime, realtimeSinceStartup;
        public static int frameCount;
        /// <summary>
        /// Unity keeps a separate, settable fixed step; here it always equals deltaTime.
        /// </summary>
        public static float fixedDeltaTime => deltaTime;
    }

    public static class Application
    {
        public static bool isBatchMode;
        public static bool isPlaying = true;
    }

    public static class Debug
    {
        /// <summary>Where the engine's log lines go (the host sets it; standard output by default).</summary>
        public static Action<string> Sink = System.Console.WriteLine;
        public static void Log(object message) => Sink("[Log] " + message);
        public static void LogWarning(object message) => Sink("[Warning] " + message);
        public static void LogError(object message) => Sink("[Error] " + message);
        public static void LogException(Exception e) => Sink("[Exception] " + e);
    }
}
