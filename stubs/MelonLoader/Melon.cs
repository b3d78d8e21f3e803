// Stand-in for MelonLoader (the mod loader), for building and running the mod without the game:
// melons, their info, loggers and the folders. The host's part is MelonHost (Host.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        /// <summary>
        /// Takes no download link, unlike MelonLoader's MelonInfo, which also accepts an optional
        /// one.
        /// </summary>
        public MelonInfoAttribute(Type melonType, string name, string version, string author)
        {
            SystemType = melonType; Name = name; Version = version; Author = author;
        }
    }

    public sealed class MelonAssembly
    {
        public Assembly Assembly { get; }
        public string Location => Assembly.Location;
        internal MelonAssembly(Assembly assembly) => Assembly = assembly;
    }

    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> Melons = new List<MelonBase>();
        public static IReadOnlyList<MelonBase> RegisteredMelons => Melons;

        public MelonInfoAttribute Info { get; set; } // host: set to stand for another version
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }

        /// <summary>
        /// Only these four callbacks exist here; MelonLoader's melons have more, such as
        /// OnDeinitializeMelon.
        /// </summary>
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    public abstract class MelonMod : MelonBase { }

    public class MelonLogger
    {
        internal static string LogFile;

        /// <summary>Host side: every line as it is written.</summary>
        public static event Action<string> Logged;

        // A line on the console and in Latest.log: "[HH:mm:ss.fff] [Name] [WARNING] text".
        internal static void Write(string name, string level, string text)
        {
            var line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "]"
                + (string.IsNullOrEmpty(name) ? "" : " [" + name + "]")
                + (level == null ? "" : " [" + level + "]") + " " + text;
            Console.WriteLine(line);
            Logged?.Invoke(line);
            if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
        }

        // The static calls are logged under the melon of the calling assembly, as the loader does.
        static string Caller(Assembly asm)
        {
            foreach (var m in MelonBase.Melons)
                if (m.MelonAssembly?.Assembly == asm) return m.Info.Name;
            return null;
        }

        /// <summary>
        /// Only plain strings are taken, unlike MelonLogger, which also has overloads for objects,
        /// format arguments and colours.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(Caller(Assembly.GetCallingAssembly()), null, text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(Caller(Assembly.GetCallingAssembly()), "WARNING", text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write(Caller(Assembly.GetCallingAssembly()), "ERROR", text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "WARNING", text);
            public void Error(string text) => Write(_name, "ERROR", text);
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>
    /// Only these four folders are given; MelonLoader's MelonEnvironment has more, such as
    /// UserDataDirectory.
    /// </summary>
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; }
        public static string ModsDirectory { get; internal set; }
        public static string PluginsDirectory { get; internal set; }
        public static string UserLibsDirectory { get; internal set; }
    }
}
