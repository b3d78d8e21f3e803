using System;
using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppInterop.Runtime;
using MarcosBodyshop.Config;
using MarcosBodyshop.Net;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// Client side reads the key and drains the tank per driven car; the host only forwards a fitted
/// car's flag to everyone, and ThrottlePatch scales the torque on the driver's machine.
/// </summary>
internal static class Nitro
{
    internal const string PartId = "bodyshop_nitro";
    private const string Wheelchair = "rollin_wheelchair";

    // The torque factor approaches the set boost at this rate, so the push settles instead of striking.
    private const float FactorRate = 3f;
    /// <summary>
    /// Seconds of no burning before the tank starts to refill, so short gaps between taps do not
    /// top it up.
    /// </summary>
    private const float RechargeDelay = 1.5f;

    // The push: the car gets (factor - 1) times this as an acceleration along its own direction - about one g per unit of boost.
    private const float PushPerFactor = 10f;
    /// <summary>
    /// Net id of the car being driven with the kit, or -1 when there is none; the patch only acts
    /// while this is set.
    /// </summary>
    private static int _car = -1;
    private static float _factor = 1f;
    private static bool _on;
    /// <summary>
    /// Starts at the delay so a fresh car refills at once rather than waiting.
    /// </summary>
    private static float _sinceNitro = RechargeDelay;
    /// <summary>
    /// Physics steps boosted in the current burn, zeroed when a burn starts and reported when it
    /// ends.
    /// </summary>
    private static int _boostSteps;
    /// <summary>
    /// -1 forces the hint to be rewritten on the next tick.
    /// </summary>
    private static int _shownStep = -1;

    // How much of the shot is left - the driver's, in [0, 1].
    private static readonly Dictionary<int, float> _tank = new();

    // Testing's "nitro" switch: until this moment the throttle is taken as driven, so the nitro can be verified from the keyboard.
    internal static float ForceUntil = -1f;

    internal static void Register()
    {
        ChassisApi.RegisterTuningPart(new TuningPart
        {
            Id = PartId, Slot = "booster", Label = L10n.T("Nitrous Kit"), Price = 5000
        });
        Hint(L10n.T("Nitro"));
    }

    /// <summary>
    /// The key hint only shows to a driver of a fitted car; its label is replaced as the tank
    /// changes.
    /// </summary>
    private static void Hint(string label) => ChassisApi.AddKeyHint("bodyshop.nitro", label,
        static c => c.Driver && Fitted(c.Vehicle), static () => Prefs.NitroKey);

    /// <summary>The car carries its Nitrous Kit.</summary>
    internal static bool Fitted(LandVehicle lv) => lv != null && !string.Equals(ChassisApi.CodeOf(lv), Wheelchair, StringComparison.OrdinalIgnoreCase)
                                                               && string.Equals(ChassisApi.InstalledPart(lv, "booster"), PartId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears every car's tank, so each one starts full again on its next use.
    /// </summary>
    internal static void Reset()
    {
        _car = -1;
        _factor = 1f;
        _on = false;
        _sinceNitro = RechargeDelay;
        _shownStep = -1;
        _tank.Clear();
        ForceUntil = -1f;
        Flames.Reset();
    }

    private static LandVehicle Driven()
    {
        var net = Player.Local != null ? Player.Local.CurrentVehicle : null;
        if (net == null) return null;
        var lv = net.GetComponent<LandVehicle>();
        return lv != null && lv.LocalPlayerIsDriver ? lv : null;
    }

    /// <summary>Per frame: reads the key, runs the tank, and switches the driven car's nitro on the host.</summary>
    internal static void Tick()
    {
        var lv = Driven();
        var id = lv != null && Fitted(lv) ? ShopNet.IdOf(lv) : -1;
        // The driven car changed, including from or to none: the burn state belongs to the old car
        // and is cleared before switching.
        if (id != _car)
        {
            // Gone before letting go - the host's flag must not be left on.
            if (_on && _car >= 0) Send(_car, false);
            _on = false;
            _factor = 1f;
            _shownStep = -1;
            if (id >= 0)
                Core.Log.Msg("[Nitro] driving net " + id + " with the Nitrous Kit, tank "
                        + Pct(Tank(id)) + ", key " + Prefs.NitroKey + ".");
            else if (_car >= 0)
                Core.Log.Msg("[Nitro] no longer driving net " + _car + ".");
            _car = id;
        }

        if (id < 0) return;

        var dt = Time.deltaTime;
        var forced = Time.time < ForceUntil;
        // Non-short-circuit | so the forced switch wins even while typing or with the shop open.
        var want = (!GameInput.IsTyping && !Shop.Session.IsOpen
                                        && Input.GetKey(Prefs.NitroKey)
                                        && GameInput.VehicleDriveAxis > 0.01f) | forced; // only burns with the accelerator pressed
        var tank = Tank(id);
        var on = want && tank > 0f;
        if (on)
        {
            // Drains linearly: a full tank lasts NitroSeconds; e.g. 4 s at 60 fps takes 1/240 per
            // frame.
            tank = Mathf.Max(0f, tank - dt / Prefs.NitroSeconds);
            _sinceNitro = 0f;
        }
        else
        {
            _sinceNitro += dt;
            // Refill waits RechargeDelay after the last burn, then fills a full tank over
            // NitroRecharge seconds.
            if (_sinceNitro >= RechargeDelay && tank < 1f)
                tank = Mathf.Min(1f, tank + dt / Prefs.NitroRecharge);
        }

        // Kept per net id, so leaving a car and coming back finds its tank where it was.
        _tank[id] = tank;
        // Only edges go to the host, not every frame; an empty tank turns the burn off on its own.
        if (on != _on)
        {
            _on = on;
            if (on) _boostSteps = 0;
            Send(id, on);
            Core.Log.Msg("[Nitro] net " + id + " nitro " + (on ? "on" : "off") + ", tank " + Pct(tank)
                    + (!on && tank <= 0f ? " (empty)" : "")
                    + (on ? "" : ", boosted " + _boostSteps + " physics steps") + ".");
        }

        // Ramps toward the boost at FactorRate per second; a boost of 2 takes a third of a second
        // to reach.
        _factor = Mathf.MoveTowards(_factor, _on ? Prefs.NitroBoost : 1f, dt * FactorRate);

        // The hint shows the shot left, ten per cent steps - seeing it come down.
        var step = Mathf.RoundToInt(tank * 10f);
        if (step != _shownStep)
        {
            _shownStep = step;
            Hint(L10n.T("Nitro {0}%", step * 10));
        }
    }

    private static void Send(int id, bool on) => ShopNet.ToHost("req.nitro",
        id.ToString(CultureInfo.InvariantCulture), on ? "1" : "0");

    /// <summary>Host: applies a driver's nitro asking on his car and tells everyone - the body sound follows this flag. Only a car
    /// carrying the Nitrous Kit gets to burn.</summary>
    internal static void HostNitro(int vehicle, bool on)
    {
        var lv = ShopNet.VehicleById(vehicle);
        if (lv == null)
        {
            Core.Log.Warning("[Nitro] nitro for net " + vehicle + ", which is not here - dropped.");
            return;
        }

        // Only turning on needs the kit; an off always goes through so a car that lost the kit
        // cannot stay burning.
        if (on && !Fitted(lv))
        {
            Core.Log.Warning("[Nitro] nitro for net " + vehicle + ", which has no Nitrous Kit - dropped.");
            return;
        }

        ShopNet.ToAll("nitro", vehicle.ToString(CultureInfo.InvariantCulture), on ? "1" : "0");
    }

    internal static string Describe() => "nitro: " + (_car < 0 ? "not driving a car with the Nitrous Kit"
                                                         : "net " + _car + " x" + F(_factor) + (_on ? ", burning" : "") + ", boosted " + _boostSteps + " steps, tank "
                                                         + Pct(Tank(_car)))
                                         + "; key " + Prefs.NitroKey + ", boost x" + F(Prefs.NitroBoost) + ", " + F(Prefs.NitroSeconds) + " s, refill " + F(Prefs.NitroRecharge)
                                         + " s; " + Flames.Describe();

    /// <summary>
    /// A car with no entry has a full tank.
    /// </summary>
    private static float Tank(int id) => _tank.TryGetValue(id, out var t) ? t : 1f;
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Pct(float t) => Mathf.RoundToInt(t * 100f) + "%";

    [HarmonyPatch(typeof(LandVehicle), "ApplyThrottle")]
    private static class ThrottlePatch
    {
        private static bool _failed;

        // The game works out the drive torque inside ApplyThrottle and does not read it again, so the boost is scaled here, after the
        // game's torque is applied - only under nitro, only with real throttle, only for the driven car on the net.
        private static void Postfix(LandVehicle __instance)
        {
            // Skips when the factor has settled at 1 so the game's own torque is left as it was;
            // after one failure the patch stays off.
            if (_failed || _car < 0 || Mathf.Abs(_factor - 1f) < 0.001f) return;
            if (!__instance.LocalPlayerIsDriver) return;
            try
            {
                if (ShopNet.IdOf(__instance) != _car) return;
                var thr = __instance.currentThrottle; // +forward / -backward, [-1, 1]
                if (thr <= 0f || __instance.HandbrakeApplied) return;
                var kmh = __instance.Speed_Kmh;
                if (kmh < -4f) return; // spinning backwards - leave it alone

                // Exactly what the game computed - the engine reads the speed divided by the factor - scaled. Holding the car at
                // the game's own speed limit is left to the game.
                var engineV = Mathf.Abs(kmh) / _factor;
                var torque = thr * _factor * __instance.motorTorque.Evaluate(engineV) * __instance.diffGearing / 2f;
                var alive = false;
                foreach (var wheel in __instance.driveWheels)
                {
                    if (wheel == null) continue;
                    // Overwrites the torque the game just set on each drive wheel.
                    wheel.motorTorque = torque;
                    alive |= wheel.isGrounded;
                }

                // The topping up: a push along the car's own direction, over its speed. Only with a wheel touching the ground - in
                // the air there is nothing to add.
                if (alive && torque > 0f && __instance.Rb != null)
                    __instance.Rb.AddForce(__instance.transform.forward * (thr * (_factor - 1f) * PushPerFactor), ForceMode.Acceleration);
                // Counts every boosted step, even one with no push because no wheel touched the
                // ground.
                _boostSteps++;
            }
            catch (Exception e)
            {
                // Set before logging so the error is logged once rather than every physics step.
                _failed = true;
                Core.Log.Error("[Nitro] scaling the drive torque failed - nitro gives no boost from now on: " + e);
            }
        }
    }
}
