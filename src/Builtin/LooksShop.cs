/*
 * Registers a "Lights & Looks" bodyshop category in which each feature (xenon, neon, tint, rims,
 * smoke) reads and writes one Chassis tuning key, with no state kept in the category. Entries
 * builds each feature as a free Stock entry followed by one entry per palette colour, and Key
 * supplies the generic Installed, Preview, Apply and EndPreview closures. Underglow packs its
 * colour and its sides into one "neon" value written as "colour,sides", so Neon and NeonSides each
 * rebuild that value while keeping the other half. Xenon entries are wrapped so that previewing
 * switches the headlights on, and ending the preview restores the state saved in _lightsWere.
 */
using System;
using System.Collections.Generic;
using Chassis.Api;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using L = WelteNia.Localization.L10n;

namespace MarcosBodyshop.Builtin
{
    /// <summary>
    /// Lights and looks: xenon, neon, window tint, rim colour, tyre smoke. Every one of them is a Chassis
    /// tuning - the category does not keep a second copy, it asks Chassis.
    /// </summary>
    internal static class LooksShop
    {
        // the xenon preview switches the headlights on, and switches them back when the browser lets go
        // of the car.
        static bool? _lightsWere;

        /// <summary>
        /// Rim colours are stored through Key with ",metal" appended, so Black becomes the Chassis
        /// value "16181B,metal" while its swatch stays "#16181B".
        /// </summary>
        static readonly (string Name, string Hex)[] Rims =
        {
            ("Black", "16181B"), ("Silver", "B8BDC4"), ("Gold", "D9B44A"),
            ("White", "ECEDEF"), ("Red", "C8312B"), ("Blue", "22408A"),
        };

        /// <summary>
        /// One palette serves xenon, underglow colour and tyre smoke. Its names also form entry ids
        /// with spaces removed, so "Ice Blue" gives "xenon_iceblue" and "neon_iceblue".
        /// </summary>
        static readonly (string Name, string Hex)[] Lights =
        {
            ("White", "F2F4FF"), ("Blue", "3D7BFF"), ("Ice Blue", "9FD8FF"), ("Yellow", "FFD23D"),
            ("Orange", "FF8A2A"), ("Red", "FF3030"), ("Pink", "FF5FB7"), ("Purple", "9B4DFF"), ("Green", "46E06A"),
        };

        // how much of the body the underglow rings - chosen apart from the colour.
        static readonly (string Name, string Sides, string Text)[] Sides =
        {
            ("All Four Sides", "fblr", "Neon all around the body."),
            ("Sides Only", "lr", "Neon along both sides."),
            ("Front and Back", "fb", "Neon under the front and the back."),
        };

        /// <summary>
        /// Tint values have eight hex digits, and the whole string is what gets stored, for example
        /// "030304F8" for Limo.
        /// </summary>
        static readonly (string Name, string Hex)[] Tints =
        {
            ("Light Smoke", "0E1012CC"), ("Dark Smoke", "08090BE6"), ("Limo", "030304F8"),
        };

        internal static void Register()
        {
            BodyshopApi.RegisterCategory(new BodyshopCategory
            {
                Id = "looks",
                Label = L.T("Lights & Looks"),
                Icon = "looks",
                Order = 200,
                Camera = Shots.Front,
                Note = v =>
                {
                    // Counts the features that have any tuning value, so the note reads "Stock"
                    // when none do and "2 fitted" when, say, xenon and rims are set.
                    int n = 0;
                    foreach (var key in new[] { "xenon", "neon", "tint", "rims", "smoke" })
                        if (ChassisApi.GetTuning(v, key) != null) n++;
                    return n == 0 ? L.T("Stock") : L.T("{0} fitted", n);
                },
                Entries = Entries,
            });
        }

        /// <summary>
        /// Each feature yields its Stock entry first and then its colours, all under the same group
        /// label.
        /// </summary>
        static IEnumerable<BodyshopEntry> Entries(LandVehicle v)
        {
            // xenon is judged by its light, so its preview puts the headlights on.
            yield return LightsOnWhilePicked(Stock("Xenon Headlights", "xenon"));
            // For xenon the palette hex serves as both the swatch and the stored tuning value.
            foreach (var (name, hex) in Lights)
                yield return LightsOnWhilePicked(Key("Xenon Headlights", "xenon", name, hex, hex, "Coloured headlight glow.", Shots.Front));

            yield return Stock("Underglow", "neon");
            foreach (var (name, hex) in Lights) yield return Neon(name, hex);

            // the sides are a second choice on the same underglow value.
            foreach (var (name, rings, text) in Sides) yield return NeonSides(name, rings, text);

            yield return Stock("Window Tint", "tint");
            // The fixed swatchHex "3A3D42" takes precedence in Key, so every tint shows the same
            // swatch.
            foreach (var (name, hex) in Tints)
                yield return Key("Window Tint", "tint", name, "#" + hex.Substring(0, 6), hex, "Darker glass.", Shots.Side, "3A3D42");

            yield return Stock("Rim Colour", "rims");
            foreach (var (name, hex) in Rims)
                yield return Key("Rim Colour", "rims", name, hex, hex + ",metal", "Painted rims.", Shots.Wheel);

            yield return Stock("Tyre Smoke", "smoke");
            foreach (var (name, hex) in Lights)
                yield return Key("Tyre Smoke", "smoke", name, hex, hex, "Coloured drift smoke.", Shots.Wheel);
        }

        /// <summary>
        /// Preview also puts the headlights on while you look, and puts them back when you leave. Without
        /// this a headlight colour is judged with the lights off.
        /// </summary>
        static BodyshopEntry LightsOnWhilePicked(BodyshopEntry e)
        {
            // The existing callbacks are captured before being replaced, so each wrapper still
            // runs the Chassis preview or end first and the headlight switch after it. Either
            // callback may be null.
            var preview = e.Preview;
            var end = e.EndPreview;
            e.Preview = v => { preview?.Invoke(v); HeadlightsOn(v); };
            e.EndPreview = v => { end?.Invoke(v); HeadlightsBack(v); };
            return e;
        }

        static void HeadlightsOn(LandVehicle v)
        {
            // A missing vehicle is handled the same way as a vehicle without lights.
            var lights = v != null ? v.lights : null;
            if (lights == null)
            {
                // the preview should never end up dark for a reason nobody is given.
                Core.Log.Warning("[Looks] the vehicle has no headlights - the xenon preview stays dark.");
                return;
            }
            try
            {
                // The state is recorded only on the first preview since the last restore. Without
                // this, moving from one xenon colour to the next would save the preview's own "on"
                // and the car would never get its lights back off.
                if (_lightsWere == null) _lightsWere = lights.HeadlightsOn;
                if (!lights.HeadlightsOn) lights.HeadlightsOn = true;
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Looks] switching the headlights on for the preview failed: " + e.Message);
            }
        }

        static void HeadlightsBack(LandVehicle v)
        {
            // A null value means HeadlightsOn never recorded anything, for example because the car
            // has no lights, so there is nothing to restore.
            if (_lightsWere == null) return;
            var was = _lightsWere.Value;
            // The saved state is cleared before the vehicle is touched, so a missing vehicle or a
            // failed switch still lets the next preview record afresh.
            _lightsWere = null;

            var lights = v != null ? v.lights : null;
            if (lights == null)
            {
                Core.Log.Warning("[Looks] the vehicle is gone - its headlights stay as the preview left them.");
                return;
            }
            try { if (lights.HeadlightsOn != was) lights.HeadlightsOn = was; }
            catch (Exception e) { Core.Log.Warning("[Looks] switching the headlights back after the preview failed: " + e.Message); }
        }

        // ------------------------------------------------------------------ underglow, two values, one "neon"

        /// <summary>The underglow colour out of a neon value - neon is the colour, then a comma, then the sides.</summary>
        static string NeonColour(string value)
        {
            // "FF3030,lr" gives "FF3030"; a value with no comma is returned whole.
            return string.IsNullOrEmpty(value) ? null : value.Split(',')[0];
        }

        /// <summary>The sides out of a neon value. An underglow that was laid before the choice existed has none, and that is all of the body.</summary>
        static string NeonSidesOf(string value)
        {
            if (string.IsNullOrEmpty(value)) return "fblr";
            int i = value.IndexOf(',');
            // "FF3030,lr" gives "lr", while "FF3030" and "FF3030," both fall back to "fblr", the
            // whole body.
            return i < 0 || i + 1 >= value.Length ? "fblr" : value.Substring(i + 1);
        }

        /// <summary>
        /// Installed compares only the colour half, so changing the sides does not unmark the
        /// colour. Preview and Apply keep the current sides, so "3D7BFF,fb" with Red chosen becomes
        /// "FF3030,fb".
        /// </summary>
        static BodyshopEntry Neon(string name, string hex)
        {
            return new BodyshopEntry
            {
                Id = "neon_" + name.Replace(" ", "").ToLowerInvariant(),
                Group = L.T("Underglow"), Label = L.T(name), Text = L.T("Neon under the body."),
                Price = Prefs.Price("neon", 250), Swatch = "#" + hex,
                Installed = v => string.Equals(NeonColour(ChassisApi.GetTuning(v, "neon")), hex, StringComparison.OrdinalIgnoreCase),
                Preview = v => ChassisApi.PreviewTuning(v, "neon", hex + "," + NeonSidesOf(ChassisApi.GetTuning(v, "neon"))),
                EndPreview = v => ChassisApi.EndPreview(v, "neon"),
                Apply = v => ChassisApi.SetTuning(v, "neon", hex + "," + NeonSidesOf(ChassisApi.GetTuning(v, "neon")))
                        ? null : "The garage could not fit it.",
                Camera = Shots.Side,
            };
        }

        /// <summary>
        /// Blocked, Preview and Apply each require an existing underglow, and the new value keeps
        /// its colour, so "FF3030,fblr" with Sides Only becomes "FF3030,lr". Because a value
        /// without sides reads as "fblr", such an underglow counts as All Four Sides.
        /// </summary>
        static BodyshopEntry NeonSides(string name, string sides, string text)
        {
            return new BodyshopEntry
            {
                Id = "neonsides_" + sides,
                Group = L.T("Underglow Sides"), Label = L.T(name), Text = L.T(text),
                Price = Prefs.Price("neon_sides", 125),
                Installed = v => ChassisApi.GetTuning(v, "neon") != null && NeonSidesOf(ChassisApi.GetTuning(v, "neon")) == sides,
                Blocked = v => ChassisApi.GetTuning(v, "neon") == null ? L.T("Fit underglow first.") : null,
                Preview = v => { if (ChassisApi.GetTuning(v, "neon") != null) ChassisApi.PreviewTuning(v, "neon", NeonColour(ChassisApi.GetTuning(v, "neon")) + "," + sides); },
                EndPreview = v => ChassisApi.EndPreview(v, "neon"),
                Apply = v => ChassisApi.GetTuning(v, "neon") != null
                        ? (ChassisApi.SetTuning(v, "neon", NeonColour(ChassisApi.GetTuning(v, "neon")) + "," + sides)
                           ? null : "The garage could not do it.")
                        : "Fit underglow first.",
                Camera = Shots.Side,
            };
        }

        /// <summary>
        /// The stored value is matched ignoring case, so "ff3030" still marks Red as installed. The
        /// price comes from Prefs.Price under the tuning key with 250 as the default, and Apply
        /// returns null on success or a message on failure.
        /// </summary>
        static BodyshopEntry Key(string group, string key, string name, string hex, string value, string text,
            Func<LandVehicle, CameraShot?> camera, string swatchHex = null)
        {
            return new BodyshopEntry
            {
                Id = key + "_" + name.Replace(" ", "").ToLowerInvariant(),
                Group = L.T(group), Label = L.T(name), Text = L.T(text),
                Price = Prefs.Price(key, 250), Swatch = "#" + (swatchHex ?? hex.TrimStart('#')),
                Installed = v => string.Equals(ChassisApi.GetTuning(v, key), value, StringComparison.OrdinalIgnoreCase),
                Preview = v => ChassisApi.PreviewTuning(v, key, value),
                EndPreview = v => ChassisApi.EndPreview(v, key),
                Apply = v => ChassisApi.SetTuning(v, key, value) ? null : "The garage could not fit it.",
                Camera = camera,
            };
        }

        /// <summary>
        /// A feature counts as stock when Chassis returns no tuning for its key. Preview and Apply
        /// send an empty string for that key, and the entry costs nothing.
        /// </summary>
        static BodyshopEntry Stock(string group, string key)
        {
            return new BodyshopEntry
            {
                Id = key + "_stock",
                Group = L.T(group), Label = L.T("Stock"), Text = L.T("Back to stock. Free, no refund."), Price = 0,
                Installed = v => ChassisApi.GetTuning(v, key) == null,
                Preview = v => ChassisApi.PreviewTuning(v, key, ""),
                EndPreview = v => ChassisApi.EndPreview(v, key),
                Apply = v => ChassisApi.SetTuning(v, key, "") ? null : "The garage could not do it.",
            };
        }
    }
}
