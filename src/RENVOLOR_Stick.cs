/*
 * Reads the four controller stick axes from the game's ZInput type through reflection, and yields
 * 0 whenever something can't be found or throws. The first read runs Init. Init locates ZInput in
 * either assembly and uses Find to pick one float-returning method per axis, caching the method
 * and its argument array. Static methods with no parameters also get a direct delegate. Read tries
 * that delegate first, then invokes the method, fetching a ZInput instance for non-static methods.
 * A failure clears that axis so it reads 0 afterwards, and at most one warning is ever logged.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    // Reads a controller stick through ZInput, whatever parameter shape the
    // ZInput in this game version (assembly_utils or assembly_valheim) uses.
    public static class RENVOLOR_Stick
    {
        /// <summary>
        /// RX, RY, LX and LY index this array by position, so the order must stay left X, left Y,
        /// right X, right Y.
        /// </summary>
        static readonly string[] Names =
        {
            "GetJoyLeftStickX", "GetJoyLeftStickY",
            "GetJoyRightStickX", "GetJoyRightStickY"
        };

        static MethodInfo[] s_methods;
        static object[][] s_args;
        /// <summary>
        /// Only static methods with no parameters get a delegate here, which lets them be called
        /// without MethodInfo.Invoke.
        /// </summary>
        static Func<float>[] s_fast;
        static Type s_zinput;
        static bool s_init;
        static bool s_warned;

        public static float RX() { return Read(2); }
        public static float RY() { return Read(3); }
        public static float LX() { return Read(0); }
        public static float LY() { return Read(1); }

        static float Read(int i)
        {
            if (!s_init) Init();
            if (s_fast[i] != null)
            {
                try { return s_fast[i](); }
                catch (Exception e) { s_fast[i] = null; s_methods[i] = null; Warn(Names[i] + " failed: " + e.Message); return 0f; }
            }
            var m = s_methods[i];
            if (m == null) return 0f;
            try
            {
                object target = null;
                if (!m.IsStatic)
                {
                    target = Instance();
                    if (target == null) return 0f;
                }
                return (float)m.Invoke(target, s_args[i]);
            }
            catch (Exception e) { s_methods[i] = null; Warn(Names[i] + " failed: " + e.Message); return 0f; }
        }

        static void Init()
        {
            // The flag is set first and the arrays are allocated before the early return. Init
            // therefore runs only once, even when ZInput is missing, and Read's indexing still
            // finds null entries that give 0.
            s_init = true;
            s_methods = new MethodInfo[4];
            s_args = new object[4][];
            s_fast = new Func<float>[4];
            s_zinput = Type.GetType("ZInput, assembly_utils") ?? Type.GetType("ZInput, assembly_valheim");
            if (s_zinput == null) { Warn("ZInput type not found"); return; }
            var missing = "";
            for (int i = 0; i < 4; i++)
            {
                object[] a;
                var m = Find(Names[i], out a);
                s_methods[i] = m;
                s_args[i] = a;
                if (m == null) missing += (missing.Length > 0 ? ", " : "") + Names[i];
                else if (m.IsStatic && a.Length == 0)
                {
                    // If the signature can't bind to Func<float>, the delegate stays null and Read
                    // falls back to Invoke.
                    try { s_fast[i] = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), m); }
                    catch (Exception) { s_fast[i] = null; }
                }
            }
            if (missing.Length > 0) Warn("controller stick input not found in this game version (" + missing + ")");
        }

        static void Warn(string msg)
        {
            if (s_warned) return;
            s_warned = true;
            if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Input] " + msg + " - the command wheel's stick input will read as centered");
        }

        // Walk every method on ZInput: any whose every parameter can be
        // satisfied with false or its default counts; the shortest call wins,
        // a static one on a tie.
        static MethodInfo Find(string name, out object[] args)
        {
            args = null;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            MethodInfo best = null;
            object[] bestArgs = null;
            foreach (var m in s_zinput.GetMethods(flags))
            {
                if (m.Name != name || m.ReturnType != typeof(float)) continue;
                var pars = m.GetParameters();
                var a = new object[pars.Length];
                bool ok = true;
                for (int i = 0; i < pars.Length; i++)
                {
                    // A bool parameter always gets false, even when it declares another default.
                    if (pars[i].ParameterType == typeof(bool)) a[i] = false;
                    else if (pars[i].IsOptional) a[i] = pars[i].DefaultValue;
                    else { ok = false; break; }
                }
                if (!ok) continue;
                // The best == null check comes first, so the null bestArgs is never read. For
                // example, a static and an instance overload that each take one bool tie on
                // length, and the static one wins. A parameterless overload beats both.
                if (best == null || pars.Length < bestArgs.Length || (m.IsStatic && !best.IsStatic && pars.Length == bestArgs.Length))
                {
                    best = m; bestArgs = a;
                }
            }
            args = bestArgs;
            return best;
        }

        static object Instance()
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            // The property is tried first, then the instance and m_instance fields. A null result
            // makes instance methods read as 0.
            var p = s_zinput.GetProperty("instance", flags);
            if (p != null) return p.GetValue(null, null);
            var f = s_zinput.GetField("instance", flags) ?? s_zinput.GetField("m_instance", flags);
            if (f != null) return f.GetValue(null);
            return null;
        }
    }
}
