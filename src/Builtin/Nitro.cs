using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Config;
using MarcosBodyshop.Net;
using MarcosBodyshop.Shop;
using UnityEngine;
using GameInput = Il2CppScheduleOne.GameInput;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// The Nitrous Kit (bodyshop_nitro): a booster-slot part whose tank the
/// driver burns with the nitro key while on the throttle. The tank refills
/// after a short pause without burning. While it burns, the drive torque is
/// scaled and the car is pushed forward (ThrottlePatch); the host tells
/// every player about the burn.
/// </summary>
internal static class Nitro
{
    internal const string PartId = "bodyshop_nitro";
    // The wheelchair never counts as fitted, whatever is installed on it.
    private const string Wheelchair = "rollin_wheelchair";
    /// <summary>
    /// _factor moves toward its target by 3 per second: with a boost of 2 it reaches x2 a third of
    /// a second after the burn starts, and takes as long to settle back to 1.
    /// </summary>
    private const float FactorRate = 3f;
    /// <summary>
    /// The forward push in m/s² is throttle × (factor − 1) × 10, whatever the car weighs: full
    /// throttle at x1.5 adds 5 m/s².
    /// </summary>
    private const float PushPerFactor = 10f;

    private static int _car = -1;                 // the net id we burn now, -1 none
    private static float _factor = 1f;            // the torque multiplier right now
    /// <summary>
    /// Starts at the delay, so a tank can refill at once, before any burn.
    /// </summary>
    private static float _sinceNitro = RechargeDelay; // time since the nitro was last burnt
    /// <summary>
    /// Only the driven car's entry changes, so a tank left behind keeps its level until that car is
    /// driven again.
    /// </summary>
    private static readonly Dictionary<int, float> _tank = new(); // net id -> nitro tank 0..1
    private static bool _on;
    private static int _boostSteps;

    /// <summary>Until this time the nitro burns as if the key were held.</summary>
    internal static float ForceUntil = -1f;

    /// <summary>The tank refills only after a pause without burning.</summary>
    private const float RechargeDelay = 1.5f;

    /// <summary>Registers the part and its key hint.</summary>
    internal static void Register()
    {
        ChassisApi.RegisterTuningPart(new TuningPart
        {
            Id = PartId, Slot = "booster",
            Label = L10n.T("Nitrous Kit"),
            Price = 6250,
        });
        Hint(L10n.T("Nitro"));
    }

    private static void Hint(string label) => ChassisApi.AddKeyHint(
        "bodyshop.nitro", label,
        c => c.Driver && Fitted(c.Vehicle),
        () => Prefs.NitroKey);

    /// <summary>A car with the Nitrous Kit fitted in the booster slot
    /// (the wheelchair never counts).</summary>
    internal static bool Fitted(LandVehicle lv) =>
        lv != null
        && !string.Equals(ChassisApi.CodeOf(lv), Wheelchair, System.StringComparison.OrdinalIgnoreCase)
        && string.Equals(ChassisApi.InstalledPart(lv, "booster"), PartId,
            System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Forgets every tank and burn.</summary>
    internal static void Reset()
    {
        _car = -1;
        _factor = 1f;
        _on = false;
        _sinceNitro = RechargeDelay;
        _tank.Clear();
        NitroBar.Reset();
        ForceUntil = -1f;
        Flames.Reset();
    }

    // The LandVehicle the local player is driving, or null.
    private static LandVehicle Driven()
    {
        var local = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var cur = local != null ? local.CurrentVehicle : null;
        if (cur == null) return null;
        var lv = cur.GetComponent<LandVehicle>();
        return lv != null && lv.LocalPlayerIsDriver ? lv : null;
    }

    internal static void Tick()
    {
        var lv = Driven();
        int id = lv != null && Fitted(lv) ? ShopNet.IdOf(lv) : -1;
        if (id != _car)
        {
            if (_on && _car >= 0) Send(_car, false);     // the net lets go of the old car
            _on = false; _factor = 1f;
            if (id >= 0)
                Core.Log.Msg($"[Nitro] driving net {id} with the Nitrous Kit, tank {Pct(Tank(id))}, key {Prefs.NitroKey}.");
            else if (_car >= 0)
                Core.Log.Msg($"[Nitro] no longer driving net {_car}.");
            _car = id;
        }
        if (id < 0) { NitroBar.Hide(); return; }     // no car with a nitro tank: back to stamina

        float dt = Time.deltaTime;
        bool forced = Time.time < ForceUntil;
        // The non-short-circuit | lets ForceUntil burn while typing, in a session, or off the key
        // and throttle. It still needs nitro in the tank.
        bool wantOn =
            (!GameInput.IsTyping && !Session.IsOpen &&
             Input.GetKey(Prefs.NitroKey) &&
             GameInput.VehicleDriveAxis > 0.01f) | forced;
        float tank = Tank(id);
        bool burn = wantOn && tank > 0f;             // no nitro left: no force, no boost
        if (burn)
        {
            // A full tank drains in NitroSeconds of burning: with 4 s, each second takes 0.25.
            tank = Mathf.Max(0f, tank - dt / Prefs.NitroSeconds);
            _sinceNitro = 0f;
        }
        else
        {
            // Holding the key on an empty tank keeps the wait at 0, so it never burns a sliver.
            _sinceNitro = wantOn ? 0f : _sinceNitro + dt;
            // Refills only after RechargeDelay seconds without burning, then goes from empty to
            // full in NitroRecharge seconds. Any burn restarts the wait.
            if (_sinceNitro >= RechargeDelay && tank < 1f)
                tank = Mathf.Min(1f, tank + dt / Prefs.NitroRecharge);
        }
        _tank[id] = tank;
        // Only a change is sent, so the host gets one message per burn start or stop, not one per
        // frame.
        if (burn != _on)
        {
            _on = burn;
            if (burn) _boostSteps = 0;         // ThrottlePatch counts the steps of this burn
            Send(id, burn);
            // On an off, _boostSteps still holds the count of the burn that just ended.
            Core.Log.Msg($"[Nitro] net {id} nitro {(burn ? "on" : "off")}, tank {Pct(tank)}{(!burn && tank <= 0f ? " (empty)" : "")}{(burn ? "" : $", boosted {_boostSteps} physics steps")}.");
        }
        // After the burn ends the factor eases back to 1, and ThrottlePatch keeps boosting until
        // it is within 0.001 of 1.
        _factor = Mathf.MoveTowards(_factor, _on ? Prefs.NitroBoost : 1f, dt * FactorRate);
        NitroBar.Show(tank);
    }

    private static void Send(int id, bool on) =>
        ShopNet.ToHost("req.nitro", [id.ToString(CultureInfo.InvariantCulture), on ? "1" : "0"]);

    /// <summary>Host side: tell EVERYONE about the nitro of one vehicle.</summary>
    internal static void HostNitro(int vehicle, bool on)
    {
        var lv = ShopNet.VehicleById(vehicle);
        if (lv == null)
        {
            Core.Log.Warning($"[Nitro] nitro for net {vehicle}, which is not here - dropped.");
            return;
        }
        // Only an on needs the kit. An off always passes, so every player hears a burn end even
        // when the kit is gone.
        if (on && !Fitted(lv))
        {
            Core.Log.Warning($"[Nitro] nitro for net {vehicle}, which has no Nitrous Kit - dropped.");
            return;
        }
        ShopNet.ToAll("nitro", [vehicle.ToString(CultureInfo.InvariantCulture), on ? "1" : "0"]);
    }

    internal static string Describe() =>
        $"nitro: {(_car < 0 ? "not driving a car with the Nitrous Kit" : $"net {_car} x{F(_factor)}{(_on ? ", burning" : "")}, boosted {_boostSteps} steps, tank {Pct(Tank(_car))}")}; key {Prefs.NitroKey}, boost x{F(Prefs.NitroBoost)}, {F(Prefs.NitroSeconds)} s, refill {F(Prefs.NitroRecharge)} s; {Flames.Describe()}";

    // A tank never seen yet is full.
    private static float Tank(int id) => _tank.TryGetValue(id, out var t) ? t : 1f;

    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Pct(float t) => Mathf.RoundToInt(t * 100f) + "%";

    // ---- physics tap: the actual speed boost -------------------------------
    [HarmonyPatch(typeof(LandVehicle), "ApplyThrottle")]
    private static class ThrottlePatch
    {
        private static bool _failed;

        private static void Postfix(LandVehicle __instance)
        {
            // The patch runs for every LandVehicle, and with the factor at 1 the game's own torque
            // stands. Once _failed is set nothing here clears it, so the boost stays off for the
            // rest of the run.
            if (_failed || _car < 0 || Mathf.Abs(_factor - 1f) < 0.001f || !__instance.LocalPlayerIsDriver)
                return;
            try
            {
                if (ShopNet.IdOf(__instance) != _car) return;
                float throttle = __instance.currentThrottle;
                if (throttle <= 0f || __instance.HandbrakeApplied) return;
                float speed = __instance.Speed_Kmh;
                // Rolling backwards faster than 4 km/h gets no boost.
                if (speed < -4f) return;
                // the torque curve is read at a lower speed, so the car keeps pulling past its top speed
                float curveSpeed = Mathf.Abs(speed) / _factor;
                // Overwrites the torque the game just set on each drive wheel. At 120 km/h and x2
                // the curve is read at 60 km/h.
                float torque = throttle * _factor * __instance.motorTorque.Evaluate(curveSpeed) * __instance.diffGearing / 2f;
                bool grounded = false;
                foreach (var wheel in __instance.driveWheels)
                {
                    if (wheel == null) continue;
                    wheel.motorTorque = torque;
                    grounded |= wheel.isGrounded;
                }
                // The push needs at least one drive wheel on the ground and a forward torque.
                if (grounded && torque > 0f && __instance.Rb != null)
                    __instance.Rb.AddForce(__instance.transform.forward * (throttle * (_factor - 1f) * PushPerFactor), ForceMode.Acceleration);
                _boostSteps++;
            }
            catch (System.Exception e)
            {
                _failed = true;
                Core.Log.Error($"[Nitro] scaling the drive torque failed - nitro gives no boost from now on: {e}");
            }
        }
    }
}
