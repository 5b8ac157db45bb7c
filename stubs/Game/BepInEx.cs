// Stand-in for BepInEx (IL2CPP flavour): the plug-in base class, its attributes, paths and logging.
// The host (stubs/Host) plays the loader: it sets Paths, creates the plug-ins and calls Load().
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) => ProcessName = processName;
    }

    /// The loader's folders. Both programs run in one process here, each under its own loader, so
    /// a plug-in assembly sees the BepInEx folder of the loader that loaded it.
    public static class Paths
    {
        static readonly Dictionary<System.Reflection.Assembly, string> roots = new();

        public static string GameRootPath { get; set; } = "";
        /// <summary>
        /// In BepInEx this is one path for the whole process, set by the loader; this stub returns
        /// the root registered through SetRoot for the calling assembly, or DefaultRoot when none
        /// was set. The getter is kept from inlining so that GetCallingAssembly sees the plug-in's
        /// assembly and not this one.
        /// </summary>
        public static string BepInExRootPath
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => roots.TryGetValue(System.Reflection.Assembly.GetCallingAssembly(), out string root) ? root : DefaultRoot;
        }
        public static string DefaultRoot { get; set; } = "";

        public static void SetRoot(System.Reflection.Assembly plugin, string bepInExRoot) => roots[plugin] = bepInExRoot;
    }

    public static class HarmonyExtensions
    {
        /// HarmonyX's UnpatchSelf: removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new();
        internal static void Send(LogEventArgs args)
        {
            foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(args.Source, args);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Logger.Send(new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The namespace of BepInEx's interpolated log handlers; plain strings serve here.
    internal static class Placeholder { }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public BepInEx.Logging.ManualLogSource Log { get; internal set; }

        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new BepInEx.Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public abstract void Load();
        public virtual bool Unload() => false;

        /// Adds a component of T to the loader's own persistent object, as the IL2CPP loader does.
        public T AddComponent<T>() where T : UnityEngine.Component => Host.AddComponent<T>();

        static UnityEngine.GameObject host;
        static UnityEngine.GameObject Host
        {
            get
            {
                if (host == null)
                {
                    host = new UnityEngine.GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(host);
                }
                return host;
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator routine) => new(routine);
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour self, System.Collections.IEnumerator routine)
            => self.StartCoroutine(new Il2CppSystem.Collections.IEnumerator(routine));
    }
}
