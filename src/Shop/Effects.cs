using System;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;

namespace MarcosBodyshop.Shop;

// The fade and the sounds around a fitting.

// The black fade - the game's own overlay, faded out and back in around a fitting, with the
// fitting's sound and the cash sound in between
internal static class Effects
{
    internal static void FadeOut(float seconds)
    {
        // With no overlay instance nothing happens and nothing is logged.
        try { Singleton<BlackOverlay>.Instance?.Open(seconds, null); }
        catch (Exception ex) { Core.Log.Warning($"[Fx] the fade to black failed - no fade: {ex.Message}"); }
    }

    internal static void FadeIn(float seconds)
    {
        try { Singleton<BlackOverlay>.Instance?.Close(seconds, null); }
        catch (Exception ex) { Core.Log.Warning($"[Fx] the fade back failed: {ex.Message}"); }
    }

    internal static void Workshop(Vector3 at, string category, string entry)
    {
        MelonCoroutines.Start(WorkshopRoutine(at, category, entry));
    }

    private static System.Collections.IEnumerator WorkshopRoutine(Vector3 at, string category, string entry)
    {
        // Real-time waits keep the sequence running while time is paused or slowed. The fitting
        // sound plays once the screen is black, the cash sound 0.7 s later, and the fade back ends
        // about 1.6 s after the start.
        FadeOut(0.2f);
        yield return new WaitForSecondsRealtime(0.2f);
        Sounds.Fitted(category, entry, at);
        yield return new WaitForSecondsRealtime(0.7f);
        Cash();
        yield return new WaitForSecondsRealtime(0.35f);
        FadeIn(0.35f);
    }

    // the game's own money sound
    private static void Cash()
    {
        try { NetworkSingleton<MoneyManager>.Instance?.PlayCashSound(); }
        catch (Exception ex) { Core.Log.Warning($"[Fx] the cash sound failed: {ex.Message}"); }
    }

}
