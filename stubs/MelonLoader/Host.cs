// Stand-in for the MelonLoader host: what the example and the tests call to play the loader's part
// (start in a game folder, load mod assemblies, load scenes, run frames).
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonHost
    {
        // A fresh launch in the game folder: folders, an empty Latest.log, no melons, no coroutines.
        public static void Start(string gameFolder)
        {
            var root = Path.GetFullPath(gameFolder);
            MelonEnvironment.GameRootDirectory = root;
            MelonEnvironment.ModsDirectory = Path.Combine(root, "Mods");
            MelonEnvironment.PluginsDirectory = Path.Combine(root, "Plugins");
            MelonEnvironment.UserLibsDirectory = Path.Combine(root, "UserLibs");
            // Unlike the real loader, Start loads no mods: the Mods folder is only created here,
            // and each mod comes in later through LoadMod as an assembly that is already loaded.
            foreach (var dir in new[] { "Mods", "Plugins", "UserLibs", "UserData", "MelonLoader" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            MelonLogger.LogFile = Path.Combine(root, "MelonLoader", "Latest.log");
            File.WriteAllText(MelonLogger.LogFile, "");
            MelonPreferences.FilePath = Path.Combine(root, "UserData", "MelonPreferences.cfg");
            MelonPreferences.Reset();
            MelonCoroutines.Reset();
            MelonBase.Melons.Clear();
            MelonLogger.Write("MelonLoader", null, "started in " + root);
        }

        // Loads one mod assembly as the loader does; version, when given, replaces the one in MelonInfo.
        public static MelonBase LoadMod(Assembly asm, string version = null)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonBase).IsAssignableFrom(info.SystemType))
            {
                MelonLogger.Write("MelonLoader", "ERROR", asm.GetName().Name + " has no valid MelonInfo; not loaded.");
                return null;
            }
            // The real loader always takes the version from MelonInfo; this host can replace it,
            // keeping the type, name and author.
            if (version != null) info = new MelonInfoAttribute(info.SystemType, info.Name, version, info.Author);
            MelonBase melon;
            try { melon = (MelonBase)Activator.CreateInstance(info.SystemType, true); }
            catch (Exception e)
            {
                MelonLogger.Write("MelonLoader", "ERROR", "failed to create " + info.Name + ": " + e);
                return null;
            }
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            melon.HarmonyInstance = new Harmony(info.Name);
            melon.MelonAssembly = new MelonAssembly(asm);
            foreach (var type in AccessTools.GetTypesFromAssembly(asm))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try { melon.HarmonyInstance.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { melon.LoggerInstance.Error("Harmony patch " + type.FullName + " failed: " + e); }
            }
            MelonBase.Melons.Add(melon);
            MelonLogger.Write("MelonLoader", null, $"{info.Name} v{info.Version} by {info.Author} loaded from {asm.Location}");
            Call(melon, m => m.OnInitializeMelon(), "OnInitializeMelon");
            return melon;
        }

        public static void LoadScene(int index, string name)
        {
            foreach (var m in MelonBase.Melons.ToArray()) Call(m, x => x.OnSceneWasLoaded(index, name), "OnSceneWasLoaded");
        }

        public static void Frame(float dt)
        {
            UnityEngine.EngineHost.Frame(dt);
            var melons = MelonBase.Melons.ToArray();
            foreach (var m in melons) Call(m, x => x.OnUpdate(), "OnUpdate");
            MelonCoroutines.Run();
            foreach (var m in melons) Call(m, x => x.OnLateUpdate(), "OnLateUpdate");
        }

        static void Call(MelonBase melon, Action<MelonBase> callback, string what)
        {
            try { callback(melon); }
            catch (Exception e) { melon.LoggerInstance.Error(what + " failed: " + e); }
        }
    }
}
