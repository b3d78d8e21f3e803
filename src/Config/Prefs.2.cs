/*
 * Exposes every part price and the nitro settings as MelonLoader preferences in one category, so
 * players edit them in one settings file. Init must run first: it creates one int entry per row of
 * Defaults and fills the price lookup, then creates the four nitro entries and logs the values in
 * effect. Until Init runs, the nitro properties return their built-in defaults and Price returns
 * the caller's fallback. Every value read back is clamped here, so a hand-edited file cannot yield
 * a negative price or an out-of-range nitro setting.
 */
namespace MarcosBodyshop.Config;

using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using UnityEngine;

/// <summary>
/// One settings file holds every price of every part, so changing one number
/// changes the same part on every car at once.
/// </summary>
internal static class Prefs
{
    /// <summary>
    /// Stays null until Init creates the category.
    /// </summary>
    private static MelonPreferences_Category? _cat;
    /// <summary>
    /// Maps part id to its price entry. The comparer ignores case, so a lookup for "Engine_1" finds
    /// the "engine_1" entry.
    /// </summary>
    private static readonly Dictionary<string, MelonPreferences_Entry<int>> _prices =
        new(StringComparer.OrdinalIgnoreCase);

    // Nitro settings
    private static MelonPreferences_Entry<KeyCode>? _nitroKey;
    private static MelonPreferences_Entry<float>? _nitroBoost;
    private static MelonPreferences_Entry<float>? _nitroSeconds;
    private static MelonPreferences_Entry<float>? _nitroRecharge;

    /// <summary>
    /// Each property reads the live entry value, so an edit to the file takes effect on the next
    /// read.
    /// </summary>
    internal static KeyCode NitroKey => _nitroKey?.Value ?? KeyCode.LeftControl;
    /// <summary>
    /// The value is clamped to 1.1–3.0 whatever the file says. For example, 5 becomes 3 and 1.0
    /// becomes 1.1.
    /// </summary>
    internal static float NitroBoost => Mathf.Clamp(_nitroBoost?.Value ?? 1.5f, 1.1f, 3.0f);
    /// <summary>
    /// The value has a floor but no ceiling. A stored 0 becomes 0.5 seconds, and a stored 0
    /// recharge below becomes 1 second.
    /// </summary>
    internal static float NitroSeconds => Mathf.Max(0.5f, _nitroSeconds?.Value ?? 8.0f);
    internal static float NitroRecharge => Mathf.Max(1.0f, _nitroRecharge?.Value ?? 30.0f);

    // Part id, default price in whole dollars, and the wording shown in the
    // settings file.
    private static readonly (string Id, int Default, string Wording)[] Defaults =
    {
        ("paint_factory",          100, "A factory colour (the game's own repaint)."),
        ("paint_metallic",         250, "A metallic colour."),
        ("paint_matte",            250, "A matte colour."),
        ("paint_chrome",           375, "A chrome finish."),
        ("xenon",                  375, "Xenon headlights in a colour."),
        ("neon",                   375, "Underglow in a colour."),
        ("neon_sides",             125, "Underglow on other sides (front and back, or the sides only)."),
        ("horn",                   150, "A horn."),
        ("tint",                   250, "Window tint."),
        ("rims",                   250, "Rim colour."),
        ("smoke",                  125, "Tyre smoke colour."),
        ("engine_1",               500, "Engine Tune 1."),
        ("engine_2",             1_250, "Engine Tune 2."),
        ("engine_3",             2_500, "Engine Tune 3."),
        ("brakes_1",               500, "Street Brakes."),
        ("brakes_2",             1_250, "Sport Brakes."),
        ("brakes_3",             2_500, "Race Brakes."),
        ("transmission_1",         500, "Street Transmission."),
        ("transmission_2",       1_250, "Sport Transmission."),
        ("transmission_3",       2_500, "Race Transmission."),
        ("suspension_1",           500, "Lowered Suspension."),
        ("suspension_2",         1_000, "Street Suspension."),
        ("suspension_3",         1_750, "Sport Suspension."),
        ("suspension_4",         2_500, "Competition Suspension."),
        ("turbo",                3_750, "Turbo Tuning."),
        ("tyres_drift",            750, "Drift Tyres."),
        ("bodyshop_steering_1",    750, "Quick Steering Rack."),
        ("bodyshop_steering_2",  1_750, "Race Steering Rack."),
        ("bodyshop_weight_1",    1_000, "Lightweight Panels."),
        ("bodyshop_weight_2",    2_500, "Carbon Body."),
        ("bodyshop_nitro",       5_000, "Nitrous Kit."),
    };

    internal static void Init()
    {
        _cat = MelonPreferences.CreateCategory("MarcosBodyshop", "Marco's Bodyshop");
        foreach (var d in Defaults)
        {
            // The stored key is "Price_" plus the id, for example "Price_engine_1". The dictionary
            // is written with the indexer, so a repeated id replaces the earlier entry instead of
            // throwing.
            _prices[d.Id] = _cat.CreateEntry($"Price_{d.Id}", d.Default, "Price " + d.Id,
                d.Wording + " Whole dollars.");
        }
        _nitroKey = _cat.CreateEntry("NitroKey", KeyCode.LeftControl, "Nitro key",
            "Hold it while you drive a car with the Nitrous Kit.");
        _nitroBoost = _cat.CreateEntry("NitroBoost", 1.5f, "Nitro boost",
            "Pull and top speed while nitro burns, as a factor of the car's own (1.1 to 3).");
        _nitroSeconds = _cat.CreateEntry("NitroSeconds", 8.0f, "Nitro duration",
            "Seconds a full nitro tank lasts.");
        _nitroRecharge = _cat.CreateEntry("NitroRechargeSeconds", 30.0f, "Nitro recharge",
            "Seconds an empty nitro tank needs to fill up again.");
        // The log shows the clamped values the properties return, not the raw numbers in the file.
        Core.Log.Msg("[Config] " + _prices.Count + " prices loaded; nitro on " + NitroKey +
                     ", x" + NitroBoost.ToString("0.##", CultureInfo.InvariantCulture) +
                     " for " + NitroSeconds.ToString("0.#", CultureInfo.InvariantCulture) +
                     " s, refill " + NitroRecharge.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
    }

    /// <summary>
    /// A null id or an id missing from _prices falls back to the caller's price. Both paths floor
    /// at zero, so a stored -50 and a fallback of -1 both give 0.
    /// </summary>
    internal static int Price(string? id, int fallback)
        => id != null && _prices.TryGetValue(id, out var e) ? Math.Max(0, e.Value) : Math.Max(0, fallback);
}
