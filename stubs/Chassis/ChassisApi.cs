// Stand-in for the Chassis mod (not the real one): per-vehicle tuning kept as key/value text, previews,
// tuning parts by slot (with Chassis' own stock parts), paint, horn sounds and key hints.
// What a vehicle shows is reported as "tuning: <vehicle name> <key> <value|stock>".
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Chassis.ChassisMod), "Chassis", "1.15.1", "Stand-in")]

namespace Chassis
{
    public sealed class ChassisMod : MelonMod { }
}

namespace Chassis.Api
{
    public static class ChassisApi
    {
        // What Chassis keeps about one vehicle.
        sealed class Car
        {
            public readonly Dictionary<string, string> Stored = new();
            public readonly Dictionary<string, string> Preview = new();
            public readonly Dictionary<string, string> Shown = new();
            public bool OwnPaint, SecondPaint;
        }

        static readonly Dictionary<LandVehicle, Car> Cars = new(ReferenceEqualityComparer.Instance);
        static readonly List<TuningPart> Parts = new();
        static readonly Dictionary<string, AudioClip> Sounds = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<(string Id, string Label, Func<KeyHintContext, bool> When, Func<KeyCode> Key)> Hints = new();

        // Raised with the vehicle and the key on every change of a stored tuning.
        public static event Action<LandVehicle, string> TuningChanged;

        static ChassisApi()
        {
            // Chassis' own stock parts.
            int[] price = { 500, 1250, 2500 };
            string[] grade = { "Street", "Sport", "Race" };
            for (int i = 1; i <= 3; i++)
            {
                float s = i;
                Stock("engine_" + i, "engine", "Engine Tune " + i, price[i - 1],
                    new TuningStats { Torque = 1f + 0.1f * s, EnginePitch = 1f + 0.04f * s });
                Stock("brakes_" + i, "brakes", grade[i - 1] + " Brakes", price[i - 1], new TuningStats { Brake = 1f + 0.15f * s });
                Stock("transmission_" + i, "transmission", grade[i - 1] + " Transmission", price[i - 1],
                    new TuningStats { Gearing = 1f + 0.08f * s, Torque = 1f + 0.02f * s });
            }
            Stock("suspension_1", "suspension", "Lowered Suspension", 500, new TuningStats { RideHeight = -0.05f, Spring = 1.05f });
            Stock("suspension_2", "suspension", "Street Suspension", 1000,
                new TuningStats { RideHeight = -0.02f, Spring = 1.1f, Damper = 1.1f, Grip = 1.03f });
            Stock("suspension_3", "suspension", "Sport Suspension", 1750,
                new TuningStats { RideHeight = -0.03f, Spring = 1.2f, Damper = 1.2f, Grip = 1.06f });
            Stock("suspension_4", "suspension", "Competition Suspension", 2500,
                new TuningStats { RideHeight = -0.05f, Spring = 1.35f, Damper = 1.3f, Grip = 1.1f, Downforce = 1.15f });
            Stock("turbo", "turbo", "Turbo", 3750, new TuningStats { Torque = 1.3f, EnginePitch = 1.08f });
            Stock("tyres_drift", "tyres", "Drift Tyres", 750, new TuningStats { Grip = 0.8f, Steer = 1.1f });
        }

        static void Stock(string id, string slot, string label, int price, TuningStats stats) =>
            RegisterTuningPart(new TuningPart { Id = id, Slot = slot, Label = label, Price = price, Stats = stats });

        static Car Of(LandVehicle v)
        {
            if (!Cars.TryGetValue(v, out var c)) Cars[v] = c = new Car();
            return c;
        }

        // ---- tuning ----

        // The stored value, null when none.
        public static string GetTuning(LandVehicle v, string key) =>
            v != null && key != null && Of(v).Stored.TryGetValue(key, out var s) ? s : null;

        // Stores the value ("" or null clears it) and shows it.
        public static bool SetTuning(LandVehicle v, string key, string value)
        {
            if (v == null || string.IsNullOrEmpty(key)) return false;
            var c = Of(v);
            string old = GetTuning(v, key);
            if (string.IsNullOrEmpty(value)) c.Stored.Remove(key); else c.Stored[key] = value;
            Show(v, key);
            if (old != GetTuning(v, key)) TuningChanged?.Invoke(v, key);
            return true;
        }

        // The stored pairs.
        public static IEnumerable<KeyValuePair<string, string>> Tuning(LandVehicle v) =>
            v == null ? new List<KeyValuePair<string, string>>() : new List<KeyValuePair<string, string>>(Of(v).Stored);

        // Shows a value ("" = stock) on the vehicle without storing it, until EndPreview of that key.
        public static void PreviewTuning(LandVehicle v, string key, string value)
        {
            if (v == null || key == null) return;
            Of(v).Preview[key] = value ?? "";
            Show(v, key);
        }

        public static void EndPreview(LandVehicle v, string key)
        {
            if (v == null || key == null || !Of(v).Preview.Remove(key)) return;
            Show(v, key);
        }

        // Reports what the vehicle shows for a key when that changed.
        static void Show(LandVehicle v, string key)
        {
            var c = Of(v);
            string now = c.Preview.TryGetValue(key, out var p) ? p : GetTuning(v, key) ?? "";
            c.Shown.TryGetValue(key, out var before);
            if ((before ?? "") == now) return;
            c.Shown[key] = now;
            EngineHost.Report("tuning: " + v.VehicleName + " " + key + " " + (now.Length > 0 ? now : "stock"));
        }

        // ---- parts ----

        public static void RegisterTuningPart(TuningPart part)
        {
            if (part?.Id == null) return;
            Parts.RemoveAll(p => string.Equals(p.Id, part.Id, StringComparison.OrdinalIgnoreCase));
            Parts.Add(part);
        }

        public static List<TuningPart> TuningParts(LandVehicle v, string slot) =>
            Parts.FindAll(p => string.Equals(p.Slot, slot, StringComparison.OrdinalIgnoreCase));

        public static TuningPart TuningPartById(string id) =>
            Parts.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        public static string InstalledPart(LandVehicle v, string slot) => GetTuning(v, "part." + slot);

        public static bool InstallPart(LandVehicle v, string id)
        {
            var part = TuningPartById(id);
            return part != null && SetTuning(v, "part." + part.Slot, part.Id);
        }

        public static bool RemovePart(LandVehicle v, string slot) => SetTuning(v, "part." + slot, "");

        public static void PreviewPart(LandVehicle v, string id)
        {
            var part = TuningPartById(id);
            if (part != null) PreviewTuning(v, "part." + part.Slot, part.Id);
        }

        // ---- paint: "RRGGBB,finish" under "paint" or "paint2" ----

        public static bool SetPaint(LandVehicle v, Color color, string finish, bool second)
        {
            if (v == null || second && !HasSecondPaint(v)) return false;
            return SetTuning(v, second ? "paint2" : "paint", Hex(color.r) + Hex(color.g) + Hex(color.b) + "," + finish);
        }

        static string Hex(float f) => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture);

        public static bool ClearPaint(LandVehicle v, bool second) => SetTuning(v, second ? "paint2" : "paint", "");

        public static bool HasSecondPaint(LandVehicle v) => v != null && Of(v).SecondPaint;

        public static bool HasOwnPaintTargets(LandVehicle v) => v != null && Of(v).OwnPaint;

        // ---- sounds ----

        public static void RegisterSound(string id, AudioClip clip)
        {
            if (id != null) Sounds[id] = clip;
        }

        // The clip of the vehicle's horn (the previewed one when preview is set): the registered clip for its
        // id, StockHorn when the horn is stock, null for an id never registered.
        public static AudioClip HornClip(LandVehicle v, bool preview)
        {
            if (v == null) return null;
            string id = preview && Of(v).Preview.TryGetValue("horn", out var p) ? p : GetTuning(v, "horn");
            if (string.IsNullOrEmpty(id)) return StockHorn;
            return Sounds.TryGetValue(id, out var clip) ? clip : null;
        }

        public static string CodeOf(LandVehicle v) => v?.VehicleCode;

        // ---- key hints ----

        public static void AddKeyHint(string id, string label, Func<KeyHintContext, bool> when, Func<KeyCode> key)
        {
            Hints.RemoveAll(h => h.Id == id);
            Hints.Add((id, label, when, key));
        }

        // ---- host side ----

        // The game's own horn clip, handed out for a stock horn (null: none).
        public static AudioClip StockHorn { get; set; }

        // Which paint targets Chassis finds on the vehicle (none by default).
        public static void SetPaintTargets(LandVehicle v, bool own, bool second)
        {
            var c = Of(v);
            c.OwnPaint = own;
            c.SecondPaint = second;
        }

    }

    // What a key hint's condition is asked about.
    public sealed class KeyHintContext
    {
        public bool Driver;
        public LandVehicle Vehicle;
    }

    public class TuningPart
    {
        public string Id;
        public string Slot;
        public string Label;
        public int Price;
        public TuningStats Stats;
    }

    // Factors (1 = unchanged) and an added ride height in metres.
    public class TuningStats
    {
        public float Torque = 1f, Gearing = 1f, Brake = 1f, Grip = 1f, Steer = 1f, Mass = 1f;
        public float Spring = 1f, Damper = 1f, Downforce = 1f, EnginePitch = 1f;
        public float RideHeight;

        // Both applied: factors multiply, ride heights add; a null side counts as neutral.
        public static TuningStats Combine(TuningStats a, TuningStats b)
        {
            a ??= new TuningStats();
            b ??= new TuningStats();
            return new TuningStats
            {
                Torque = a.Torque * b.Torque, Gearing = a.Gearing * b.Gearing, Brake = a.Brake * b.Brake,
                Grip = a.Grip * b.Grip, Steer = a.Steer * b.Steer, Mass = a.Mass * b.Mass,
                Spring = a.Spring * b.Spring, Damper = a.Damper * b.Damper,
                Downforce = a.Downforce * b.Downforce, EnginePitch = a.EnginePitch * b.EnginePitch,
                RideHeight = a.RideHeight + b.RideHeight,
            };
        }
    }
}
