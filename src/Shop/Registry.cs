/*
 * Keeps the garages, the categories and the per-category gate rules, each in a table keyed by id
 * without regard to case, and answers what a vehicle sees in a garage. CategoriesFor walks the
 * categories by order and id, keeps those bound to the asked garage or to none, and uses StateOf
 * to hide, open or lock each one. EntriesOf and Entry read a category's entries through its
 * callback and drop null or id-less ones. VehicleIn asks a garage's bays in turn for a free
 * vehicle, with InBox as the default position test. Callback failures are logged and replaced by a
 * fallback result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteNia.Localization;
using MarcosBodyshop.Api;
using static MarcosBodyshop.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Shop
{
    /// <summary>The host-side register: garages with their bays, the categories - catalogues - that
    /// mods fill, and the gates on those categories.</summary>
    internal static class Registry
    {
        /// <summary>
        /// Ids match without regard to case: "Paint" and "paint" are the same key.
        /// </summary>
        private static readonly Dictionary<string, BodyshopGarage> _garages =
            new Dictionary<string, BodyshopGarage>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, BodyshopCategory> _categories =
            new Dictionary<string, BodyshopCategory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Gate lists are kept apart from the categories: AddGate does not check that the category
        /// exists, and RemoveCategory leaves its gates in place.
        /// </summary>
        private static readonly Dictionary<string, List<Func<LandVehicle, string>>> _gates =
            new Dictionary<string, List<Func<LandVehicle, string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The dictionary's live value collection, so it reflects later registrations.
        /// </summary>
        internal static IEnumerable<BodyshopGarage> Garages => _garages.Values;

        internal static void AddGarage(BodyshopGarage g)
        {
            if (g == null || string.IsNullOrEmpty(g.Id)) { Log.Warning("[Api] RegisterGarage: a garage needs an id - ignored."); return; }
            bool replaced = _garages.ContainsKey(g.Id);
            // Registering an existing id replaces the whole garage, bays included.
            _garages[g.Id] = g;
            Log.Msg("[Api] garage '" + g.Id + "' " + (replaced ? "replaced" : "registered") + " with " + g.Bays.Count + " bay(s).");
        }

        /// <summary>
        /// A null id gives null instead of reaching TryGetValue, which would throw on a null key.
        /// </summary>
        internal static BodyshopGarage Garage(string id) =>
            id != null && _garages.TryGetValue(id, out BodyshopGarage g) ? g : null;

        internal static bool AddBay(string garageId, BodyshopBay bay)
        {
            BodyshopGarage g = Garage(garageId);
            // The garage is checked first, so a null bay for an unknown garage logs the garage
            // message; bay?.Id keeps that message from failing.
            if (g == null) { Log.Warning("[Api] AddBay: no garage '" + garageId + "' - bay '" + bay?.Id + "' not added."); return false; }
            if (bay == null || string.IsNullOrEmpty(bay.Id)) { Log.Warning("[Api] AddBay: a bay needs an id - ignored."); return false; }
            // A bay with the same id is dropped and the new one appended, so re-adding a bay moves
            // it to the end of the order VehicleIn searches.
            g.Bays.RemoveAll(b => string.Equals(b.Id, bay.Id, StringComparison.OrdinalIgnoreCase));
            g.Bays.Add(bay);
            Log.Msg("[Api] bay '" + bay.Id + "' added to garage '" + garageId + "'.");
            Marking.Refresh();
            return true;
        }

        // === categories ===

        internal static void AddCategory(BodyshopCategory c)
        {
            if (c == null || string.IsNullOrEmpty(c.Id)) { Log.Warning("[Api] RegisterCategory: a category needs an id - ignored."); return; }
            // Requiring Entries here lets EntriesOf call it without a null check.
            if (c.Entries == null) { Log.Warning("[Api] RegisterCategory: category '" + c.Id + "' has no Entries - ignored."); return; }
            bool replaced = _categories.ContainsKey(c.Id);
            _categories[c.Id] = c;
            Log.Msg("[Api] category '" + c.Id + "' " + (replaced ? "replaced." : "registered."));
        }

        internal static bool RemoveCategory(string id)
        {
            // A null id returns false instead of throwing.
            bool gone = id != null && _categories.Remove(id);
            Log.Msg("[Api] category '" + id + "' " + (gone ? "removed." : "was not registered."));
            return gone;
        }

        internal static BodyshopCategory Category(string id) =>
            id != null && _categories.TryGetValue(id, out BodyshopCategory c) ? c : null;

        internal static void AddGate(string categoryId, Func<LandVehicle, string> rule)
        {
            if (string.IsNullOrEmpty(categoryId) || rule == null) { Log.Warning("[Api] Gate: needs a category id and a rule - ignored."); return; }
            // Gates accumulate in the order added, with no check for duplicates, and StateOf asks
            // them in that order.
            if (!_gates.TryGetValue(categoryId, out List<Func<LandVehicle, string>> gs))
                _gates[categoryId] = gs = new List<Func<LandVehicle, string>>();
            gs.Add(rule);
            Log.Msg("[Api] gate added to category '" + categoryId + "' (" + gs.Count + " in all).");
        }

        /// <summary>A category as a vehicle sees it in a garage: open, or locked with the reason why.</summary>
        internal sealed class Shown
        {
            internal BodyshopCategory Category;
            internal string LockedReason;  // null = open
        }

        internal static List<Shown> CategoriesFor(string garageId, LandVehicle v)
        {
            var result = new List<Shown>();
            // Categories sort by Order, ties broken by id in case-sensitive ordinal order: with
            // equal Order, "Wheels" comes before "paint" because capitals sort first.
            foreach (BodyshopCategory c in _categories.Values.OrderBy(c => c.Order).ThenBy(c => c.Id, StringComparer.Ordinal))
            {
                // A category with no Garage shows in every garage.
                if (c.Garage != null && !string.Equals(c.Garage, garageId, StringComparison.OrdinalIgnoreCase)) continue;
                string reason = StateOf(c, v);
                // Null means open and is kept, with LockedReason left null.
                if (reason == "") continue;   // hidden
                result.Add(new Shown { Category = c, LockedReason = reason });
            }
            return result;
        }

        /// <summary>"" = hidden, null = the category applies, otherwise the reason it stands locked.</summary>
        internal static string StateOf(BodyshopCategory c, LandVehicle v)
        {
            // A false AppliesTo hides the category, and so does one that throws.
            try { if (c.AppliesTo != null && !c.AppliesTo(v)) return ""; }
            catch (Exception e) { Log.Error("[Api] AppliesTo of category '" + c.Id + "' failed - hidden: " + e.Message); return ""; }

            if (_gates.TryGetValue(c.Id, out List<Func<LandVehicle, string>> gs))
                foreach (Func<LandVehicle, string> g in gs)
                {
                    string r;
                    try { r = g(v); }
                    catch (Exception e) { Log.Error("[Api] a gate of category '" + c.Id + "' failed - ignored: " + e.Message); continue; }
                    // A gate that returns "" hides the category, as "" is the hidden marker; a
                    // gate that throws is skipped.
                    if (r != null) return r;   // a gate with a reason wins: an external rule over the built-in
                }

            // A Locked that throws leaves the category shown but locked with a translated "Not
            // available.".
            try { return c.Locked?.Invoke(v); }
            catch (Exception e) { Log.Error("[Api] Locked of category '" + c.Id + "' failed - shown locked: " + e.Message); return L10n.T("Not available."); }
        }

        internal static List<BodyshopEntry> EntriesOf(BodyshopCategory c, LandVehicle v)
        {
            var result = new List<BodyshopEntry>();
            try
            {
                IEnumerable<BodyshopEntry> all = c.Entries(v);
                // Null entries and entries without an id are left out, so callers can rely on
                // every entry having an id.
                if (all != null) foreach (BodyshopEntry e in all) if (e != null && !string.IsNullOrEmpty(e.Id)) result.Add(e);
            }
            catch (Exception e) { Log.Error("[Api] Entries of category '" + c.Id + "' failed - the category shows empty: " + e); }
            return result;
        }

        /// <summary>
        /// Null when no entry matches, a null entryId included; the callback is called again on
        /// every lookup.
        /// </summary>
        internal static BodyshopEntry Entry(BodyshopCategory c, LandVehicle v, string entryId) =>
            EntriesOf(c, v).FirstOrDefault(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));

        /// <summary>The vehicle serving a garage - the first free one a bay finds and accepts.</summary>
        internal static LandVehicle VehicleIn(string garageId, out string reason, out BodyshopBay bay)
        {
            // Both out values must be set on every path, so bay starts null and reason is set
            // before each return.
            bay = null;
            BodyshopGarage g = Garage(garageId);
            if (g == null) { reason = L10n.T("There is no garage '{0}'.", garageId); return null; }
            // Only the last occupied vehicle is kept, and only to pick the message when no free
            // vehicle turns up.
            LandVehicle occupied = null;   // a vehicle in the box but taken by a player
            foreach (BodyshopBay b in g.Bays)
            {
                LandVehicle v;
                // A bay's own FindVehicle replaces the box test; a bay whose callbacks throw is
                // skipped and the next one is tried.
                try { v = b.FindVehicle != null ? b.FindVehicle() : InBox(b); }
                catch (Exception e) { Log.Error("[Api] FindVehicle of bay '" + b.Id + "' failed: " + e.Message); continue; }
                if (v == null) continue;
                try { if (b.Accepts != null && !b.Accepts(v)) continue; }
                catch (Exception e) { Log.Error("[Api] Accepts of bay '" + b.Id + "' failed: " + e.Message); continue; }
                // A vehicle somebody sits in is not served.
                if (v.IsOccupied) { occupied = v; continue; }
                // The first free, accepted vehicle wins, so bay order decides which vehicle is
                // served.
                bay = b; reason = null; return v;
            }
            reason = L10n.T(occupied != null
                                ? "Someone is in the vehicle"
                                : "Vehicle must be parked inside the shop");
            return null;
        }

        internal static LandVehicle InBox(BodyshopBay b)
        {
            // No vehicle manager or vehicle list yields no vehicle.
            VehicleManager vm = NetworkSingleton<VehicleManager>.Instance;
            if (vm == null || vm.AllVehicles == null) return null;
            // The vehicle position is turned into the bay's own frame by undoing the bay's yaw, so
            // the box test runs along the bay's axes.
            var inv = Quaternion.Inverse(Quaternion.Euler(0f, b.Yaw, 0f));
            Vector3 half = b.Size * 0.5f;
            LandVehicle best = null; float bestD = float.MaxValue;
            foreach (LandVehicle v in vm.AllVehicles)
            {
                if (v == null) continue;
                Vector3 p = inv * (v.transform.position - b.Center);
                // With Size (4, 3, 8) the half-sizes are (2, 1.5, 4): a vehicle at local (1, 0, 3)
                // is inside, one at (3, 0, 0) is not; a point right on a face counts as inside.
                if (Mathf.Abs(p.x) > half.x || Mathf.Abs(p.y) > half.y || Mathf.Abs(p.z) > half.z) continue;
                // Among vehicles inside, the one closest to the bay centre wins: (1, 0, 3) gives
                // 10 and beats anything farther.
                float d = p.sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        internal static void Reset() { }
    }
}
