// Stand-in for the BepInEx loader's plug-in base class, attributes, paths and logging, and for
// the two HarmonyX-only calls the mod makes (PatchAll(Type), UnpatchSelf) over Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is dropped here and never checked, while BepInEx keeps it and checks
        /// it against the installed dependency when loading plugins.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute { public BepInProcess(string ProcessName) { } }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Runs calls from other threads (a file watcher's events) on the main thread, at the next frame.</summary>
    public class ThreadingHelper : UnityEngine.MonoBehaviour, System.ComponentModel.ISynchronizeInvoke
    {
        private static ThreadingHelper s_instance;
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> m_queue = new System.Collections.Concurrent.ConcurrentQueue<Action>();

        public static ThreadingHelper Instance
        {
            get
            {
                if (s_instance == null)
                {
                    UnityEngine.GameObject go = new UnityEngine.GameObject("BepInEx_ThreadingHelper");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<ThreadingHelper>();
                }
                return s_instance;
            }
        }

        public static System.ComponentModel.ISynchronizeInvoke SynchronizingObject => Instance;

        private void Update()
        {
            while (m_queue.TryDequeue(out Action a)) a();
        }

        public bool InvokeRequired => true;
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            m_queue.Enqueue(() => method.DynamicInvoke(args));
            return null;
        }
        public object EndInvoke(IAsyncResult result) => null;
        /// <summary>
        /// Invoke only queues the call and returns null at once, before the call runs.
        /// ISynchronizeInvoke.Invoke waits for the call and returns its result. BeginInvoke
        /// likewise returns null rather than an IAsyncResult.
        /// </summary>
        public object Invoke(Delegate method, object[] args) { BeginInvoke(method, args); return null; }
    }


    public static class Paths
    {
        /// <summary>
        /// Here the root is a per-process folder under the system temp path, so config files land
        /// there. Under BepInEx it is the BepInEx folder of the game install.
        /// </summary>
        public static string BepInExRootPath = Path.Combine(Path.GetTempPath(), "bepinex-" + Environment.ProcessId);
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        /// <summary>Where every log line goes (the host sets it; standard output by default).</summary>
        public static Action<string> Sink = System.Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Sink($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace HarmonyLib
{
    /// <summary>The HarmonyX calls that Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        /// <summary>Patches a class: by its class-level [HarmonyPatch], or by the [HarmonyPatch] on each of its methods.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                List<HarmonyMethod> infos = HarmonyMethodExtensions.GetFromMethod(m);
                if (!m.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;
                HarmonyMethod info = HarmonyMethod.Merge(infos);
                MethodBase original = info.methodType == MethodType.Constructor
                    ? AccessTools.Constructor(info.declaringType, info.argumentTypes)
                    : info.methodType == MethodType.Getter ? AccessTools.PropertyGetter(info.declaringType, info.methodName)
                    : info.methodType == MethodType.Setter ? AccessTools.PropertySetter(info.declaringType, info.methodName)
                    : AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                if (original == null) throw new ArgumentException("No method to patch for " + type.Name + "." + m.Name);
                HarmonyMethod patch = new HarmonyMethod(m) { priority = info.priority, before = info.before, after = info.after };
                if (m.IsDefined(typeof(HarmonyPrefix))) harmony.Patch(original, prefix: patch);
                else if (m.IsDefined(typeof(HarmonyTranspiler))) harmony.Patch(original, transpiler: patch);
                else if (m.IsDefined(typeof(HarmonyFinalizer))) harmony.Patch(original, finalizer: patch);
                else harmony.Patch(original, postfix: patch);
            }
        }

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
