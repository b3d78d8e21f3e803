using System;
using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using MarcosBodyshop.Api;
using static MarcosBodyshop.Core;
using MarcosBodyshop.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Shop
{
    /// <summary>What an entry costs on a vehicle, whether it is fitted or unlocked there, and what it
    /// does to the stat bars.</summary>
    internal static class Prices
    {
        /// <summary>Is this part the vehicle's own - the catalogue's report of the fitted part?</summary>
        internal static bool Installed(BodyshopEntry e, LandVehicle v)
        {
            // A throwing catalogue callback counts as not fitted, so a single bad entry cannot
            // break the page.
            try { return e.Installed != null && e.Installed(v); }
            catch (Exception ex)
            {
                Log.Error("[Shop] Installed of '" + e.Id + "' failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Has the unlock been paid on this vehicle?</summary>
        internal static bool Unlocked(BodyshopEntry e, LandVehicle v)
        {
            // Other price rules have no unlock state, so their unlock callback is never called.
            if (e.Rule != PriceRule.UnlockOnce) return false;
            try { return e.Unlocked != null && e.Unlocked(v); }
            catch (Exception ex)
            {
                Log.Error("[Shop] Unlocked of '" + e.Id + "' failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>What keeps an entry off a vehicle, worded for the player - null when nothing does.</summary>
        internal static string BlockedOf(BodyshopEntry e, LandVehicle v)
        {
            try { return e.Blocked?.Invoke(v); }
            catch (Exception ex)
            {
                Log.Error("[Shop] Blocked of '" + e.Id + "' failed - blocked: " + ex.Message);
                // A failing block check shows the entry as blocked rather than letting it be
                // bought.
                return "Not available.";
            }
        }

        /// <summary>The price on this vehicle - 0 once an unlock is paid, and 0 for switching off an
        /// installed toggle under the normal rule.</summary>
        internal static int Of(BodyshopEntry e, LandVehicle v)
        {
            // Once paid is paid - removing and refitting, any rule.
            if (Unlocked(e, v)) return 0;
            // Turning an installed switch off costs nothing under the normal rule.
            if (e.Toggle && Installed(e, v) && e.Rule == PriceRule.EveryTime) return 0;
            // A negative catalogue price is sent as 0 and never paid out.
            return Math.Max(0, e.Price);
        }

        // === what an entry does to the engine ===

        /// <summary>The four bars' names, in order: speed, acceleration, braking, handling.</summary>
        internal static string[] StatNames
        { get { return new[] { L10n.T("Speed"), L10n.T("Acceleration"), L10n.T("Braking"), L10n.T("Handling") }; } }

        /// <summary>Four fractions, 0.05..1, one per bar: a neutral factor sits at 0.45 and each bar
        /// moves by its own weight.</summary>
        internal static float[] Bars(TuningStats s)
        {
            // A null set of stats is read as all-neutral factors.
            s = s ?? new TuningStats();
            // Handling: grip, scaled by the suspension and the steering.
            float handling = s.Grip * Mathf.Sqrt(Mathf.Max(0.01f, s.Spring * s.Damper))
                               * Mathf.Sqrt(Mathf.Max(0.01f, s.Steer));
            // The 0.1 floor guards against a zero or near-zero mass blowing the ratio up. With
            // torque 1.2 and mass 1.0 the ratio is 1.2, which gives a bar of 0.45 + 0.2 * 1.2 =
            // 0.69.
            float acc = s.Torque / Mathf.Max(0.1f, s.Mass);
            return new[] { Bar(s.Gearing, 1.5f), Bar(acc, 1.2f), Bar(s.Brake, 0.9f), Bar(handling, 1.2f) };
        }

        /// <summary>
        /// A factor of 1 sits at 0.45, and the result is clamped to 0.05..1. For example, gearing
        /// 1.2 with weight 1.5 gives 0.45 + 0.3 = 0.75, and gearing 0.5 gives 0.45 - 0.75, which is
        /// clamped to 0.05.
        /// </summary>
        private static float Bar(float factor, float weight) =>
            Mathf.Clamp(0.45f + (factor - 1f) * weight, 0.05f, 1f);

        /// <summary>The fitted engine parts, combined end to end from what the car says it carries.</summary>
        internal static TuningStats RealStats(LandVehicle v)
        {
            // Only keys starting with "part." with a non-empty value count; ids the catalogue does
            // not know are skipped. With no parts at all, neutral stats are returned.
            TuningStats acc = null;
            foreach (KeyValuePair<string, string> kv in ChassisApi.Tuning(v))
                if (kv.Key.StartsWith("part.", StringComparison.OrdinalIgnoreCase) && kv.Value.Length > 0)
                {
                    TuningPart part = ChassisApi.TuningPartById(kv.Value);
                    if (part?.Stats != null) acc = TuningStats.Combine(acc, part.Stats);
                }
            return acc ?? new TuningStats();
        }

        /// <summary>Everything EXCEPT one entry's own part, divided back out of the current stats -
        /// the factors combine by multiplication, the ride height by addition.</summary>
        internal static TuningStats Without(TuningStats all, TuningStats part)
        {
            if (part == null) return all;
            // A zero or near-zero factor in the part leaves that value as it is, avoiding a
            // division by zero; the divide then only undoes that part where the part's factor is
            // non-zero.
            float D(float a, float b) => Mathf.Abs(b) < 0.0001f ? a : a / b;
            return new TuningStats
            {
                Torque = D(all.Torque, part.Torque),
                Gearing = D(all.Gearing, part.Gearing),
                Brake = D(all.Brake, part.Brake),
                Grip = D(all.Grip, part.Grip),
                Steer = D(all.Steer, part.Steer),
                Mass = D(all.Mass, part.Mass),
                Spring = D(all.Spring, part.Spring),
                Damper = D(all.Damper, part.Damper),
                Downforce = D(all.Downforce, part.Downforce),
                EnginePitch = D(all.EnginePitch, part.EnginePitch),
                RideHeight = all.RideHeight - part.RideHeight,
            };
        }

    }
}
