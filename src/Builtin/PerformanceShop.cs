using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// The performance parts Chassis has, one category for each slot.
internal static class PerformanceShop
{
    /// <summary>
    /// The price also serves as the category order, so the slots list from cheapest to dearest.
    /// Nitro has no blurb and gets its key hint in its place.
    /// </summary>
    private static readonly (string slot, string part, string icon, int price, string blurb)[] Slots =
    {
        ("engine",       "Engine",       "engine", 300, "Engine upgrade."),
        ("brakes",       "Brakes",       "brakes", 400, "Brake upgrade."),
        ("transmission", "Transmission", "gears",  500, "Transmission upgrade."),
        ("suspension",   "Suspension",   "susp",   600, "Suspension upgrade."),
        ("turbo",        "Turbo",        "turbo",  700, "Turbo upgrade."),
        ("tyres",        "Tyres",        "tyres",  800, "Tyre upgrade."),
        ("steering",     "Steering",     "steer",  850, "Steering upgrade."),
        ("weight",       "Weight",       "weight", 900, "Less weight, quicker off the line."),
        ("booster",      "Nitro",        "nitro",  950, null),
    };

    internal static void Register()
    {
        // The extra stages are registered with Chassis before the categories, so AppliesTo finds
        // parts in these slots.
        Stage("bodyshop_tyres_grip", "tyres",    "Grip Tyres",          950,  new TuningStats { Grip  = 1.15f });
        Stage("bodyshop_steering_1", "steering", "Quick Steering Rack", 750,  new TuningStats { Steer = 1.15f });
        Stage("bodyshop_steering_2", "steering", "Race Steering Rack",  1750, new TuningStats { Steer = 1.30f });
        Stage("bodyshop_weight_1",   "weight",   "Lightweight Panels",  1000, new TuningStats { Mass  = 0.90f });
        Stage("bodyshop_weight_2",   "weight",   "Carbon Body",         2500, new TuningStats { Mass  = 0.80f });
        Nitro.Register();

        // The tuple is deconstructed into fresh locals on each pass, so every category's lambdas
        // keep their own slot.
        foreach (var (slot, part, icon, price, blurb) in Slots)
        {
            // Translated now, because the lazy delegate below runs every frame and would retranslate each time.
            var blurbT = blurb != null ? L10n.T(blurb) : null;
            BodyshopApi.RegisterCategory(new BodyshopCategory
            {
                Id = slot, Label = L10n.T(part), Icon = icon, Order = price,
                Camera = slot == "engine" || slot == "turbo" ? Shots.Front
                       : slot == "transmission" || slot == "booster" ? Shots.Rear
                       : slot == "weight" ? Shots.Side : Shots.Wheel,
                AppliesTo = v => ChassisApi.TuningParts(v, slot).Count > 0,
                Note = v => ChassisApi.TuningPartById(ChassisApi.InstalledPart(v, slot) ?? "")?.Label
                            ?? L10n.T(Empty(slot) ? "None" : "Stock"),
                Entries = v => Entries(v, slot, blurbT),
            });
        }
    }

    private static IEnumerable<BodyshopEntry> Entries(LandVehicle v, string slot, string blurb)
    {
        // Free, not refunded. Refunding a part you never bought is not a thing you can do.
        yield return new BodyshopEntry
        {
            Id = "stock", Label = L10n.T(Empty(slot) ? "None" : "Stock"),
            Text = L10n.T("Back to stock. Free, no refund."), Price = 0, Stats = new TuningStats(),
            Installed = x => ChassisApi.InstalledPart(x, slot) == null,
            Preview = x => ChassisApi.PreviewTuning(x, "part." + slot, ""),
            EndPreview = x => ChassisApi.EndPreview(x, "part." + slot),
            Apply = x => ChassisApi.RemovePart(x, slot) ? null : "The garage could not do it.",
        };

        var parts = ChassisApi.TuningParts(v, slot);
        // Sorted by the configured price, not Chassis' own, so the list matches what is charged;
        // the stock entry stays first.
        parts.Sort((a, b) => Prefs.Price(a.Id, a.Price).CompareTo(Prefs.Price(b.Id, b.Price)));
        foreach (var part in parts)
        {
            // Copied so the lambdas below hold this part's id.
            var id = part.Id;
            yield return new BodyshopEntry
            {
                Id = id, Label = part.Label ?? id,
                Text = blurb ?? L10n.T("Hold {0} for nitro. The tank refills by itself.",
                    KeyName(Prefs.NitroKey)),
                Price = Prefs.Price(id, part.Price), Stats = part.Stats ?? new TuningStats(),
                Installed = x => string.Equals(ChassisApi.InstalledPart(x, slot), id,
                    System.StringComparison.OrdinalIgnoreCase),
                Preview = x => ChassisApi.PreviewPart(x, id),
                EndPreview = x => ChassisApi.EndPreview(x, "part." + slot),
                Apply = x => ChassisApi.InstallPart(x, id) ? null : "The part does not fit.",
            };
        }
    }

    /// A slot where no part at all is the normal setup.
    private static bool Empty(string slot) => slot == "turbo" || slot == "booster";

    /// <summary>
    /// Registers a part with Chassis; the stats given are multipliers, for example Mass 0.80 for
    /// the carbon body.
    /// </summary>
    private static void Stage(string id, string slot, string label, int price, TuningStats stats)
        => ChassisApi.RegisterTuningPart(new TuningPart
        {
            Id = id, Slot = slot, Label = L10n.T(label), Price = price, Stats = stats,
        });

    /// <summary>
    /// Only these keys get a friendlier name; every other key shows the enum name.
    /// </summary>
    internal static string KeyName(KeyCode k) => k switch
    {
        KeyCode.LeftControl => L10n.T("Left Ctrl"), KeyCode.RightControl => L10n.T("Right Ctrl"),
        KeyCode.LeftShift => L10n.T("Left Shift"),
        KeyCode.LeftAlt => L10n.T("Left Alt"), _ => k.ToString(),
    };
}
