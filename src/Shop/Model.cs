/*
 * Builds the json strings for two views of a garage menu: the root page that lists the categories
 * a vehicle sees in a garage, and one category's entries with prices and stat bars. Root writes
 * the garage name, vehicle name, cash and a block of translated labels, then one item per category
 * from Registry.CategoriesFor, each with either a locked reason or a note. Entries gathers a
 * category's entries once and compares the vehicle's current stats with the stats left after
 * taking out the fitted part, so each entry's bars show what fitting it would change. Every Open
 * on the Json builder is paired with a matching Close before the string is taken.
 */
using System;
using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using MarcosBodyshop.Api;
using static MarcosBodyshop.Core;
using MarcosBodyshop.Net;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Shop
{
    /// <summary>The json behind one garage page, with the page's texts translated in every reply.</summary>
    internal static class Model
    {
        /// <summary>The page labels, sent translated with the root page.</summary>
        private static readonly string[] PageText = new[]
        {
            "Browse", "Buy", "Back", "Nothing here", "more above", "more below",
            "Fitted", "Removed", "Free", "Installed",
            "Unlocked. Removing and refitting is free.",
            "Pay once to unlock. Removing and refitting is free after that.",
            "Not available.", "Already installed.",
            "Not enough cash.", "The garage sent bad data."
        };

        internal static string Root(string garageId, LandVehicle v)
        {
            // An unknown garage id gives null here, so the name falls back to "Bodyshop" below.
            BodyshopGarage g = Registry.Garage(garageId);
            Json j = new Json().Open('{');
            j.Prop("garage", g?.Name ?? "Bodyshop");
            // With no vehicle the name is empty and the items array stays empty, because the loop
            // under it is skipped.
            j.Prop("vehicle", v != null ? v.VehicleName : "");
            j.Prop("cash", Payment.Cash());

            j.Key("text").Open('{');
            // The English text is the key, so the page looks a label up by its English wording
            // whatever the language.
            foreach (string t in PageText) j.Prop(t, L10n.T(t));
            j.Close('}');

            j.Key("items").Open('[');
            if (v != null)
                foreach (Registry.Shown s in Registry.CategoriesFor(garageId, v))
                {
                    BodyshopCategory c = s.Category;
                    // The label falls back to the id, and the icon gets an "i-" prefix: a category
                    // with no icon gets "i-wrench".
                    j.Open('{').Prop("id", c.Id).Prop("label", c.Label ?? c.Id)
                     .Prop("icon", "i-" + (c.Icon ?? "wrench"));
                    // A locked category carries only its reason; only an open one gets a note.
                    if (s.LockedReason != null) j.Prop("locked", s.LockedReason);
                    else j.Prop("note", NoteOf(c, v));
                    j.Close('}');
                }
            j.Close(']');

            return j.Close('}').ToString();
        }

        /// <summary>
        /// The category's own Note callback wins, with null turned into "". Otherwise the note is
        /// the label of the first installed entry that is not a toggle. Any exception is logged and
        /// gives "", so one faulty category cannot break the whole root page.
        /// </summary>
        private static string NoteOf(BodyshopCategory c, LandVehicle v)
        {
            try
            {
                if (c.Note != null) return c.Note(v) ?? "";
                foreach (BodyshopEntry e in Registry.EntriesOf(c, v))
                    if (!e.Toggle && Prices.Installed(e, v)) return e.Label;
                return "";
            }
            catch (Exception ex)
            {
                Log.Error("[Menu] Note of category '" + c.Id + "' failed: " + ex.Message);
                return "";
            }
        }

        internal static string Entries(BodyshopCategory cat, LandVehicle v)
        {
            // Entries are fetched once and reused for the fitted-part search and for the item
            // list.
            List<BodyshopEntry> all = Registry.EntriesOf(cat, v);
            TuningStats current = Prices.RealStats(v);
            // Fitted is the stats of the first installed non-toggle entry with stats; if there is
            // none it stays null and Without hands back the current stats unchanged.
            TuningStats fitted = null;
            foreach (BodyshopEntry e in all)
                if (!e.Toggle && e.Stats != null && Prices.Installed(e, v)) { fitted = e.Stats; break; }
            TuningStats without = Prices.Without(current, fitted);
            // The current bars are worked out once and shared by every item.
            float[] nowBars = Prices.Bars(current);

            Json j = new Json().Open('{');
            j.Prop("id", cat.Id).Prop("title", cat.Label ?? cat.Id);

            j.Key("stats").Open('[');
            // The names are in the same order as the four values of every now and then array.
            foreach (string name in Prices.StatNames) j.Val(name);
            j.Close(']');

            j.Key("items").Open('[');
            foreach (BodyshopEntry e in all)
            {
                bool installed = Prices.Installed(e, v);
                j.Open('{').Prop("id", e.Id).Prop("label", e.Label ?? e.Id)
                 .Prop("price", Prices.Of(e, v)).Prop("installed", installed)
                 .Prop("toggle", e.Toggle);
                // Only unlock-once entries report whether their unlock is paid.
                if (e.Rule == PriceRule.UnlockOnce) j.Prop("unlocked", Prices.Unlocked(e, v));
                if (e.Group != null) j.Prop("group", e.Group);
                if (e.Swatch != null) j.Prop("swatch", e.Swatch);
                if (e.Text != null) j.Prop("text", e.Text);
                // Null means nothing keeps the entry off this vehicle, and then the key is left
                // out.
                string blocked = Prices.BlockedOf(e, v);
                if (blocked != null) j.Prop("blocked", blocked);

                if (e.Stats != null)
                {
                    // An entry that is itself fitted combines back to the current stats, so its
                    // now and then bars match; a fitted toggle is already in them and is not stacked.
                    float[] then = e.Toggle && installed ? nowBars
                        : Prices.Bars(TuningStats.Combine(without, e.Stats));
                    // Now and then are written only for entries with stats, each as four fractions
                    // in stat-name order.
                    j.Key("now").Open('[');
                    foreach (float n in nowBars) j.Val(n);
                    j.Close(']');
                    j.Key("then").Open('[');
                    foreach (float n in then) j.Val(n);
                    j.Close(']');
                }
                j.Close('}');
            }
            j.Close(']');

            return j.Close('}').ToString();
        }
    }
}
