/*
 * Shares one body shop across a networked game. The host keeps a table of which player code holds
 * each garage, answers open, close, buy and nitro requests, and broadcasts the outcomes as state
 * messages that every machine handles in OnState. HostOpen grants a garage when it is free,
 * already held by the asker, or held by a player who can no longer be found. Tick frees garages
 * whose holder has left. Each purchase is checked again by HostTryBuy before a settle message goes
 * to everyone, and refusal reasons travel as English sentences that Heard renders in the local
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MarcosBodyshop.Api;
using MarcosBodyshop.Shop;
using Il2CppScheduleOne.Vehicles;
using WelteNia.Localization;
using UnityEngine;

namespace MarcosBodyshop.Net
{
    /// <summary>Keeps one garage shared by all machines: the host decides who holds it and settles purchases.</summary>
    internal static class Sync
    {
        // garage id to holder, a player's ShopNet code.
        private static readonly Dictionary<string, string> _holders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unscaled time before which Tick skips its sweep of the holders.
        /// </summary>
        private static float _nextCheck;

        // ----- host: answer requests ----------------------------------------------------------
        internal static void OnRequest(ShopNet.Msg m)
        {
            // Each request is an op name with positional string arguments. Integer arguments go
            // through I, so a missing or malformed number arrives as -1 instead of throwing.
            switch (m.Op)
            {
                case "req.open": HostOpen(m.Arg(0), m.Arg(1), I(m.Arg(2))); break;
                case "req.close": HostClose(m.Arg(0), m.Arg(1), "closed the menu"); break;
                // The argument order is garage, vehicle id, category, entry, ticket, paid amount
                // and player code, matching HostBuy's parameters.
                case "req.buy": HostBuy(m.Arg(0), I(m.Arg(1)), m.Arg(2), m.Arg(3), I(m.Arg(4)), I(m.Arg(5)), m.Arg(6)); break;
                case "req.nitro": Builtin.Nitro.HostNitro(I(m.Arg(0)), m.Arg(1) == "1"); break;
                default: Core.Log.Warning("[Net] unknown request " + m + " - ignored."); break;
            }
        }

        // ----- everyone: follow the host's state ----------------------------------------------
        internal static void OnState(ShopNet.Msg m)
        {
            switch (m.Op)
            {
                case "open":
                    // Open answers are broadcast to every machine, so each machine drops the
                    // answers addressed to another player's code.
                    if (m.Arg(1) != ShopNet.MyCode()) return;
                    // The arguments line up with Answer: garage, player, vehicle id, an ok flag of
                    // "1" or "0", then the reason.
                    Session.OnOpenAnswer(m.Arg(0), I(m.Arg(2)), m.Arg(3) == "1", m.Arg(4));
                    break;
                case "lock":
                    // An empty holder code means the garage was released. This branch only logs
                    // and keeps no local copy of the lock.
                    Core.Log.Msg("[Net] garage '" + m.Arg(0) + "' is " +
                        (m.Arg(1).Length == 0 ? "free." : "used by " + ShopNet.NameOf(m.Arg(1)) + "."));
                    break;
                // The arguments follow HostBuy's broadcast: ticket, ok flag, garage, vehicle id,
                // category, entry and reason.
                case "settle": Payment.Settle(I(m.Arg(0)), m.Arg(1) == "1", m.Arg(2), I(m.Arg(3)), m.Arg(4), m.Arg(5), m.Arg(6)); break;
                case "nitro": Builtin.Flames.OnNitro(I(m.Arg(0)), m.Arg(1) == "1"); break;
                default: Core.Log.Warning("[Net] unknown state " + m + " - ignored."); break;
            }
        }

        /// <summary>
        /// Both fragments must match the English text built in HostTryBuy and HostOpen; otherwise
        /// Heard cannot pick out the two answers that carry a value.
        /// </summary>
        private const string PriceChanged = "The price changed to ";
        private const string IsUsing = " is using the garage.";

        // Translates an answer into the player's game language.
        // Two answers carry a value, and such a value is translated from its own pattern.
        internal static string Heard(string reason)
        {
            // Null and empty input both come back as an empty string.
            if (string.IsNullOrEmpty(reason)) return reason ?? "";
            if (reason.StartsWith(PriceChanged, StringComparison.Ordinal) && reason.EndsWith(".", StringComparison.Ordinal))
            {
                // Strips the prefix and the final dot. For "The price changed to 625." (25
                // characters, prefix 21), this takes 3 characters from index 21, giving "625".
                string paid = reason.Substring(PriceChanged.Length, reason.Length - PriceChanged.Length - 1);
                return L10n.T("The price changed to {0}.", paid);
            }
            // The length test requires a name before the suffix. "Player2 is using the garage."
            // yields "Player2".
            if (reason.EndsWith(IsUsing, StringComparison.Ordinal) && reason.Length > IsUsing.Length)
                return L10n.T("{0} is using the garage.", reason.Substring(0, reason.Length - IsUsing.Length));
            return L10n.T(reason);
        }

        private static void HostOpen(string garage, string player, int vehicleId)
        {
            if (Registry.Garage(garage) == null) { Answer(garage, player, vehicleId, false, "There is no garage here."); return; }
            // A different holder causes a refusal only while its code still resolves to a player.
            // A holder who has left is replaced, and the current holder may reopen freely.
            if (_holders.TryGetValue(garage, out string holder) && holder != player &&
                ShopNet.PlayerByCode(holder) != null)
            {
                Core.Log.Msg("[Net] " + ShopNet.NameOf(player) + " asked for garage '" + garage + "', which " + ShopNet.NameOf(holder) + " is using - refused.");
                Answer(garage, player, vehicleId, false, ShopNet.NameOf(holder) + " is using the garage.");
                return;
            }
            _holders[garage] = player;
            Core.Log.Msg("[Net] garage '" + garage + "' given to " + ShopNet.NameOf(player) + ".");
            // The lock broadcast is sent before the answer, so the new holder is announced ahead
            // of the asker's open reply.
            ShopNet.ToAll("lock", garage, player);
            Answer(garage, player, vehicleId, true, "");
        }

        private static void Answer(string garage, string player, int vehicleId, bool ok, string reason)
        {
            ShopNet.ToAll("open", garage, player, vehicleId.ToString(CultureInfo.InvariantCulture), ok ? "1" : "0", reason);
        }

        private static void HostClose(string garage, string player, string why)
        {
            // Only the current holder can release a garage. A close from anyone else, or for an
            // unheld garage, is ignored, so a stale close cannot free another player's lock.
            if (!_holders.TryGetValue(garage, out string holder) || holder != player) return;
            _holders.Remove(garage);
            Core.Log.Msg("[Net] garage '" + garage + "' free again (" + ShopNet.NameOf(player) + " " + why + ").");
            ShopNet.ToAll("lock", garage, "");
        }

        internal static void Tick()
        {
            // Runs at most every half second of unscaled time, only on the host, and only while
            // some garage is held.
            if (_holders.Count == 0 || Time.unscaledTime < _nextCheck || !ShopNet.IsHost) return;
            _nextCheck = Time.unscaledTime + 0.5f;
            // Iterates over a copy because HostClose removes entries from _holders, which would
            // break enumeration of the live dictionary.
            foreach (var h in new List<KeyValuePair<string, string>>(_holders))
                if (ShopNet.PlayerByCode(h.Value) == null) HostClose(h.Key, h.Value, "left the game");
        }

        private static void HostBuy(string garage, int vehicleId, string categoryId, string entryId,
            int ticket, int paid, string player)
        {
            // The host re-checks the price and whether the part still fits.
            string err = HostTryBuy(garage, vehicleId, categoryId, entryId, paid, player, out var v);
            // The request's ticket is echoed back unchanged. A null error becomes the "1" flag
            // with an empty reason.
            ShopNet.ToAll("settle", ticket.ToString(CultureInfo.InvariantCulture), err == null ? "1" : "0",
                garage, vehicleId.ToString(CultureInfo.InvariantCulture), categoryId, entryId, Clean(err ?? ""));
            if (err == null) Core.Log.Msg("[Shop] " + ShopNet.NameOf(player) + " bought " + categoryId + "/" + entryId + " for " + paid + " on net " + vehicleId + ".");
            else Core.Log.Warning("[Shop] " + ShopNet.NameOf(player) + ": " + categoryId + "/" + entryId + " on net " + vehicleId + " refused, " + err);
        }

        /// <summary>
        /// Returns null once the part is fitted, otherwise the English reason. Apply is reached
        /// only after the vehicle, holder, category, fit, entry, price and block checks all pass.
        /// </summary>
        private static string HostTryBuy(string garage, int vehicleId, string categoryId, string entryId,
            int paid, string player, out LandVehicle v)
        {
            v = ShopNet.VehicleById(vehicleId);
            if (v == null) return "The vehicle is gone.";
            if (!_holders.TryGetValue(garage, out string holder) || holder != player) return "The garage is not yours right now.";
            var cat = Registry.Category(categoryId);
            if (cat == null) return "This category is not installed on the host.";
            string state = Registry.StateOf(cat, v);
            // StateOf has three outcomes. An empty string means the category does not fit, any
            // other non-null text is passed on as the refusal, and null lets the purchase
            // continue.
            if (state == "") return "This category does not fit the vehicle.";
            if (state != null) return state; // the host's own words
            var entry = Registry.Entry(cat, v, entryId);
            if (entry == null) return "This part is not available on the host.";
            int price = Prices.Of(entry, v);
            // Paying more than the current price passes, while paying less is refused with the new
            // price. A payment of 500 against a price of 625 gives "The price changed to 625.".
            if (paid < price) return PriceChanged + price.ToString(CultureInfo.InvariantCulture) + ".";
            string blocked = Prices.BlockedOf(entry, v);
            if (blocked != null) return blocked;
            if (entry.Apply == null) return "This part cannot be fitted.";
            // Apply's return value becomes the result, so a non-null string from it counts as a
            // refusal in HostBuy. An exception is logged and replaced by a generic refusal.
            try { return entry.Apply(v); }
            catch (Exception ex) { Core.Log.Error("[Shop] Apply of " + categoryId + "/" + entryId + " failed: " + ex); return "The garage could not fit it."; }
        }

        /// <summary>
        /// Used only on the free-text reason; the other settle fields are ids and numbers sent as
        /// they are.
        /// </summary>
        private static string Clean(string s) { return s.Replace('|', '/'); }

        /// <summary>
        /// Parses with the invariant culture. Anything that is not a whole number, including null
        /// or empty, gives -1: "12" gives 12, and "abc" gives -1.
        /// </summary>
        private static int I(string s) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1; }

        /// <summary>Releases every holder.</summary>
        internal static void Reset() { _holders.Clear(); _nextCheck = 0f; }
    }
}
