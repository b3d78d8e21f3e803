/*
 * A MelonLoader mod entry point. At start it assigns the shared logger first, then runs the prefs,
 * localization, network patches and each builtin feature's registration in a fixed order, and logs
 * how many methods Harmony patched. Each frame it forwards ticks to the session, sync and builtin
 * features only while the scene named Main is loaded. A scene change into or out of that world
 * notifies the world-bound systems, and leaving the world resets them.
 */
using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(MarcosBodyshop.Core), "MarcosBodyshop", WelteNia.ModVersion.Current, "WelteNia")]

namespace MarcosBodyshop;

[WelteNia.SourceNotice("MarcosBodyshop by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://code.example/bodyshop-mod. License: https://code.example/bodyshop-mod/blob/main/LICENSE.md.")]
public sealed class Core : MelonMod
{
    public static MelonLogger.Instance Log { get; private set; } = null!;

    /// <summary>
    /// True while the Main scene is loaded; it gates the per-frame ticks, and scene loads act only
    /// when this value changes.
    /// </summary>
    bool _inWorld;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Config.Prefs.Init();
        Localization.German.Register();
        Net.ShopNet.Apply(HarmonyInstance);
        Builtin.MarcoGarage.Register();
        Builtin.PaintShop.Register();
        Builtin.LooksShop.Register();
        Builtin.HornShop.Register();
        Builtin.PerformanceShop.Register();
        Builtin.Trunk.Register();
        var patched = 0;
        // The patched methods come back as a sequence, so they are counted by enumerating it.
        foreach (var _ in HarmonyInstance.GetPatchedMethods()) patched++;
        Log.Msg("[Core] loaded; Harmony patches on " + patched + " method(s).");
    }

    public override void OnUpdate()
    {
        // Runs before the world check, so it keeps ticking outside the Main scene as well.
        Later.Tick();
        if (!_inWorld) return;
        Shop.Session.Tick();
        Net.Sync.Tick();
        Builtin.Nitro.Tick();
        Builtin.MarcoGarage.Tick();
        Builtin.Trunk.Tick();
    }

    public override void OnLateUpdate()
    {
        if (!_inWorld) return;
        Builtin.Flames.LateTick();
        Builtin.NitroSound.Tick();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        var inWorld = sceneName == "Main";
        // The session hears of every scene load, even one that keeps the world state, such as one
        // non-Main scene after another.
        Shop.Session.SceneChanged(sceneName);
        // Reloading Main while already in the world returns here, so WorldLoaded does not run
        // twice.
        if (inWorld == _inWorld)
            return;

        _inWorld = inWorld;
        if (inWorld)
        {
            Shop.Marking.WorldLoaded();
            Shop.Sounds.WorldLoaded();
            Log.Msg("[Core] world loaded.");
        }
        else
        {
            Shop.Marking.WorldLeft();
            Builtin.MarcoGarage.WorldLeft();
            Net.Sync.Reset();
            Net.Payment.Reset();
            Builtin.Nitro.Reset();
            Shop.Sounds.Reset();
            Log.Msg("[Core] left the world (" + sceneName + ").");
        }
    }
}
