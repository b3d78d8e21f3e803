using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using UnityEngine;

namespace MarcosBodyshop.Config
{
    /// <summary>
    /// The mod's settings: a price per option in whole dollars, and the nitro key and tuning.
    /// Everything is read at use time, so a change applies on the next purchase.
    /// </summary>
    internal static class Prefs
    {
        /// <summary>
        /// This stays null until Init runs. Before that, the nitro getters fall back to their
        /// built-in defaults.
        /// </summary>
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// Ids are matched without regard to case, so "Engine_1" finds engine_1.
        /// </summary>
        private static readonly Dictionary<string, MelonPreferences_Entry<int>> _prices =
            new Dictionary<string, MelonPreferences_Entry<int>>(StringComparer.OrdinalIgnoreCase);

        // The 1.0.x default of the nitro recharge: a config still carrying it moves once to the new default.
        // Anything else the player chose stays.
        private const float OldNitroRecharge = 30f;
        internal const float DefaultNitroRecharge = 90f;

        /// <summary>
        /// When Old equals Default, the price is never moved.
        /// </summary>
        private static readonly (string Id, int Default, string Label, int Old)[] Defaults =
        {
            // Each row: id, price, label, the 1.0.x price.
            ("paint_factory", 100, "A factory colour (the game's own repaint).", 100),
            ("paint_metallic", 250, "A metallic colour.", 250),
            ("paint_matte", 250, "A matte colour.", 250),
            ("paint_chrome", 375, "A chrome finish.", 375),
            ("xenon", 375, "Xenon headlights in a colour.", 375),
            ("neon", 375, "Underglow in a colour.", 375),
            ("neon_sides", 125, "Underglow on other sides (front and back, or the sides only).", 125),
            ("horn", 150, "A horn.", 150),
            ("tint", 250, "Window tint.", 250),
            ("rims", 250, "Rim colour.", 250),
            ("smoke", 125, "Tyre smoke colour.", 125),
            // The performance parts cost more than in 1.0.x; a price still at the old default moves once at start.
            ("engine_1", 625, "Engine Tune 1.", 500),
            ("engine_2", 1575, "Engine Tune 2.", 1250),
            ("engine_3", 3125, "Engine Tune 3.", 2500),
            ("brakes_1", 625, "Street Brakes.", 500),
            ("brakes_2", 1575, "Sport Brakes.", 1250),
            ("brakes_3", 3125, "Race Brakes.", 2500),
            ("transmission_1", 625, "Street Transmission.", 500),
            ("transmission_2", 1575, "Sport Transmission.", 1250),
            ("transmission_3", 3125, "Race Transmission.", 2500),
            ("suspension_1", 625, "Lowered Suspension.", 500),
            ("suspension_2", 1250, "Street Suspension.", 1000),
            ("suspension_3", 2200, "Sport Suspension.", 1750),
            ("suspension_4", 3125, "Competition Suspension.", 2500),
            ("turbo", 4700, "Turbo Tuning.", 3750),
            ("tyres_drift", 950, "Drift Tyres.", 750),
            ("bodyshop_tyres_grip", 950, "Grip Tyres.", 950),
            ("bodyshop_steering_1", 950, "Quick Steering Rack.", 750),
            ("bodyshop_steering_2", 2200, "Race Steering Rack.", 1750),
            ("bodyshop_weight_1", 1250, "Lightweight Panels.", 1000),
            ("bodyshop_weight_2", 3125, "Carbon Body.", 2500),
            ("bodyshop_nitro", 6250, "Nitrous Kit.", 5000),
            ("bodyshop_trunk_1", 1250, "Spare Tyres: 5 more trunk slots.", 1250),
            ("bodyshop_trunk_2", 2500, "Box Stack: 10 more trunk slots.", 2500),
            ("bodyshop_trunk_3", 4375, "Moving Day: 15 more trunk slots.", 4375),
        };

        internal static void Init()
        {
            _cat = MelonPreferences.CreateCategory("MarcosBodyshop", "Marco's Bodyshop");
            // One-time move of prices still at the 1.0.x default. CreateEntry returns the value already written down.
            int moved = 0;
            foreach (var (id, def, label, old) in Defaults)
            {
                // The ini key is "Price_" plus the id, for example Price_engine_1.
                var entry = _cat.CreateEntry($"Price_{id}", def, $"Price {id}",
                    $"{label} Whole dollars.");
                // For example, engine_1 stored at 500 becomes 625. The check runs on every start,
                // so a price set back to exactly the old value is moved again on the next start.
                if (entry.Value == old && old != def) { entry.Value = def; moved++; }
                _prices[id] = entry;
            }
            if (moved > 0)
                Core.Log.Msg($"[Config] {moved} price(s) still at the 1.0.x default moved to the new default (performance parts +25 %).");
            _nitroKey = _cat.CreateEntry("NitroKey", KeyCode.LeftControl, "Nitro key",
                "Hold it while you drive a car with the Nitrous Kit.");
            _nitroBoost = _cat.CreateEntry("NitroBoost", 1.5f, "Nitro boost",
                "Pull and top speed while nitro burns, as a factor of the car's own (1.1 to 3).");
            _nitroSeconds = _cat.CreateEntry("NitroSeconds", 8f, "Nitro duration",
                "Seconds a full nitro tank lasts.");
            _nitroRecharge = _cat.CreateEntry("NitroRechargeSeconds", DefaultNitroRecharge, "Nitro recharge",
                "Seconds an empty nitro tank needs to fill up again.");
            // Approximately tolerates float rounding in the stored value. Like the prices, a value
            // set back to 30 is moved again on the next start.
            if (Mathf.Approximately(_nitroRecharge.Value, OldNitroRecharge))
            { // the 1.0.x default of this entry; the player's own value stays.
                _nitroRecharge.Value = DefaultNitroRecharge;
                Core.Log.Msg($"[Config] NitroRechargeSeconds moved from the 1.0.x default {OldNitroRecharge} to {DefaultNitroRecharge}.");
            }
            // Invariant formatting keeps the decimal point the same whatever the system language.
            Core.Log.Msg($"[Config] {_prices.Count} prices loaded; nitro on {NitroKey}, x{NitroBoost.ToString("0.##", CultureInfo.InvariantCulture)} for {NitroSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s, refill {NitroRecharge.ToString("0.#", CultureInfo.InvariantCulture)} s.");
        }

        /// <summary>The ini price for an option. An unlisted id takes the built-in fallback.</summary>
        internal static int Price(string id, int fallback) =>
            (id != null && _prices.TryGetValue(id, out var e)) ? Math.Max(0, e.Value) : Math.Max(0, fallback);

        /// <summary>Nitro. The key is a KeyCode in the ini file.</summary>
        internal static KeyCode NitroKey => _nitroKey?.Value ?? KeyCode.LeftControl;
        private static MelonPreferences_Entry<KeyCode> _nitroKey;
        /// <summary>
        /// Values outside 1.1 to 3 are clamped. For example, 5 gives 3 and 1 gives 1.1.
        /// </summary>
        internal static float NitroBoost => Mathf.Clamp(_nitroBoost?.Value ?? 1.5f, 1.1f, 3f);
        private static MelonPreferences_Entry<float> _nitroBoost;
        /// <summary>
        /// At least half a second, so a zero or negative setting still gives a short burn.
        /// </summary>
        internal static float NitroSeconds => Mathf.Max(0.5f, _nitroSeconds?.Value ?? 8f);
        private static MelonPreferences_Entry<float> _nitroSeconds;
        // How long an empty tank takes to fill again, seconds from empty to full.
        internal static float NitroRecharge => Mathf.Max(1f, _nitroRecharge?.Value ?? DefaultNitroRecharge);
        private static MelonPreferences_Entry<float> _nitroRecharge;
    }
}
