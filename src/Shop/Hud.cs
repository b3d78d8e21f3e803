using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;

namespace MarcosBodyshop.Shop;

// The game's own HUD notices - showing a notice through here is what keeps it looking like
// everything else on the screen
internal static class Hud
{
    /// <summary>
    /// A missing manager or a failure is logged, never thrown, so a notice cannot break the caller.
    /// </summary>
    internal static void Notify(string text)
    {
        try
        {
            var manager = Singleton<NotificationsManager>.Instance;
            if (manager == null) { Core.Log.Warning($"[Hud] no notification list - '{text}' not shown."); return; }
            // Shown for 5 seconds under the shop's name.
            manager.SendNotification("Marco's Bodyshop", text, null, 5f, true);
            Core.Log.Msg($"[Hud] notified: {text}");
        }
        catch (Exception ex) { Core.Log.Warning($"[Hud] the notification '{text}' failed: {ex.Message}"); }
    }
}
