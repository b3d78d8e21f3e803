using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using MarcosBodyshop.Net;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// The trunk: three tiers of extra trunk slots, each shown as a load on the roof. The tier is the
/// Chassis tuning "trunk", so every machine reads it back and keeps its own copy of the car in step.
/// </summary>
internal static class Trunk
{
    private const string Key = "trunk";
    private const int SlotsPerTier = 5;
    private const string Full = "Empty the extra trunk space first.";

    private static readonly (string Id, string Label, int Price)[] Tiers =
    {
        ("bodyshop_trunk_1", "Spare Tyres", 1250),
        ("bodyshop_trunk_2", "Box Stack", 2500),
        ("bodyshop_trunk_3", "Moving Day", 4375),
    };

    /// <summary>What this machine has built on one car: the shown load, its tier, and the storage's own slot count.</summary>
    private sealed class Car
    {
        internal int Shown;
        internal GameObject Load;
        internal int OwnSlots;
        internal int Slots;
    }

    private static readonly Dictionary<LandVehicle, Car> _cars = new();

    /// <summary>The car whose roof shows a previewed tier; Tick leaves its load alone.</summary>
    private static LandVehicle _previewed;

    internal static void Register()
    {
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "trunk", Label = L10n.T("Trunk"), Icon = "trunk", Order = 1000, Camera = Shots.Roof,
            Note = v => Tier(v) == 0 ? L10n.T("None") : L10n.T("{0} slots", Tier(v) * SlotsPerTier),
            Entries = Entries,
        });
    }

    private static IEnumerable<BodyshopEntry> Entries(LandVehicle v)
    {
        // Free, not refunded, like every stock entry.
        yield return Entry("stock", 0, L10n.T("None"), L10n.T("Back to stock. Free, no refund."), 0);
        for (int i = 0; i < Tiers.Length; i++)
        {
            var (id, label, price) = Tiers[i];
            var e = Entry(id, i + 1, L10n.T(label), L10n.T("{0} slots.", (i + 1) * SlotsPerTier), Prefs.Price(id, price));
            e.Group = L10n.T("Roof Load");
            yield return e;
        }
    }

    private static BodyshopEntry Entry(string id, int tier, string label, string text, int price) => new()
    {
        Id = id, Label = label, Text = text, Price = price,
        Installed = x => Tier(x) == tier,
        // Refused while items sit in the slots this tier would take away.
        Blocked = x => Stranded(x, tier) ? L10n.T(Full) : null,
        Preview = x => { _previewed = x; Show(x, tier); },
        EndPreview = x => { _previewed = null; Show(x, Tier(x)); },
        Apply = x => Stranded(x, tier) ? Full
            : ChassisApi.SetTuning(x, Key, tier == 0 ? "" : tier.ToString()) ? null : "The garage could not do it.",
    };

    /// <summary>The tier stored for the car, 0 for none.</summary>
    private static int Tier(LandVehicle v)
        => int.TryParse(ChassisApi.GetTuning(v, Key), out var t) ? Mathf.Clamp(t, 0, Tiers.Length) : 0;

    /// <summary>Whether going to this tier would drop slots that hold something.</summary>
    private static bool Stranded(LandVehicle v, int tier)
    {
        var storage = v != null ? v.Storage : null;
        if (storage == null) return false;
        var keep = CarOf(v).OwnSlots + tier * SlotsPerTier;
        for (int i = keep; i < storage.ItemSlots.Count; i++)
            if (storage.ItemSlots[i].Quantity > 0) return true;
        return false;
    }

    private static Car CarOf(LandVehicle v)
    {
        if (!_cars.TryGetValue(v, out var car))
        {
            var own = v.Storage != null ? v.Storage.SlotCount : 0;
            _cars[v] = car = new Car { OwnSlots = own, Slots = own };
        }
        return car;
    }

    /// <summary>Builds the roof load of a tier on the car, replacing the one it had.</summary>
    private static void Show(LandVehicle v, int tier)
    {
        if (v == null) return;
        var car = CarOf(v);
        if (car.Load != null && car.Shown == tier) return;
        if (car.Load != null) Object.Destroy(car.Load);
        car.Load = null;
        car.Shown = tier;
        if (tier == 0) return;
        car.Load = RoofLoad.Build(v, tier);
        // Built in the vehicle's own frame, so it keeps its local placement under the vehicle.
        car.Load.transform.SetParent(v.transform, false);
        Core.Log.Msg($"[Trunk] tier {tier} roof load on {Describe(v)}.");
    }

    /// <summary>Keeps every car's roof load and slots in step with its stored tier, on every machine.</summary>
    internal static void Tick()
    {
        var vm = NetworkSingleton<VehicleManager>.Instance;
        if (vm == null || vm.AllVehicles == null) return;
        foreach (var v in vm.AllVehicles)
        {
            if (v == null) continue;
            var car = CarOf(v);
            var tier = Tier(v);
            var slots = car.OwnSlots + tier * SlotsPerTier;
            if (v.Storage != null && car.Slots != slots)
            {
                v.Storage.SlotCount = car.Slots = slots;
                Core.Log.Msg($"[Trunk] {Describe(v)} has {slots} trunk slots ({car.OwnSlots} of its own).");
            }
            if (v != _previewed) Show(v, tier);
        }

        // A destroyed car compares equal to null; its load went with it.
        List<LandVehicle> gone = null;
        foreach (var v in _cars.Keys)
            if (v == null) (gone ??= new()).Add(v);
        if (gone != null)
            foreach (var v in gone) _cars.Remove(v);
    }

    /// <summary>The vehicle's net id and name for the log.</summary>
    internal static string Describe(LandVehicle v)
        => v == null ? "a vehicle that is gone" : $"net {ShopNet.IdOf(v)} ({v.VehicleName})";
}
