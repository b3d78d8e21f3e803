/*
 * Keeps the bodyshop consistent across players, with the host as the only authority. Clients send
 * "req.*" messages that OnRequest handles on the host. The host checks who holds each garage and
 * whether a purchase is valid, then broadcasts "open", "lock", "settle" or "nitro" state that
 * OnState handles on every machine. _holders records the holder of each garage, and Tick releases
 * garages held by players who have left. Refusal reasons travel as English text, and Heard
 * translates them on the receiving side.
 */
namespace MarcosBodyshop.Net;

using System.Collections.Generic;
using System.Globalization;
using WelteNia.Localization;
using MarcosBodyshop.Shop;
using UnityEngine;

/// <summary>
/// Den Laden mehrerer Spieler auf gleichem Stand halten: wer gerade in einer
/// Werkstatt ist und ob ein Kauf gilt. Der Host ist die einzige Wahrheit;
/// von ihm kommt für jeden Kauf die eine Nachricht "settle" für alle,
/// die Käufer inklusive, mit ihrer Rückmeldung schon darin.
/// </summary>
internal static class Sync
{
    /// <summary>
    /// Maps garage name to the code of the player who holds it. Garage names compare without regard
    /// to case.
    /// </summary>
    private static readonly Dictionary<string, string> _holders = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tick runs its check no earlier than this unscaled time.
    /// </summary>
    private static float _nextCheck;

    // Die Texte des Hosts mit einem Wert darin - den Preis und den Besitzer der
    // Werkstatt - werden auf dieser Seite übersetzt.
    private const string PriceChanged = "The price changed to ";
    /// <summary>
    /// Heard strips this suffix to recover the holder's name, so the host text built in HostOpen
    /// must use the same constant.
    /// </summary>
    private const string IsUsing = " is using the garage.";

    // ------------------------------------------------------------------ Eingänge

    internal static void OnRequest(ShopNet.Msg m)
    {
        // The argument positions here must match the order in which the requesting side packs each
        // message. Numbers that fail to parse arrive as -1 through I.
        switch (m.Op)
        {
            case "req.open":
                HostOpen(m.Arg(0), m.Arg(1), I(m.Arg(2)));
                break;
            case "req.close":
                HostClose(m.Arg(0), m.Arg(1), "closed the menu");
                break;
            case "req.buy":
                HostBuy(m.Arg(0), I(m.Arg(1)), m.Arg(2), m.Arg(3),
                        I(m.Arg(4)), I(m.Arg(5)), m.Arg(6));
                break;
            case "req.nitro":
                // "1" turns nitro on; any other value turns it off.
                Builtin.Nitro.HostNitro(I(m.Arg(0)), m.Arg(1) == "1");
                break;
            default:
                Core.Log.Warning("[Net] unknown request " + m + " - ignored.");
                break;
        }
    }

    internal static void OnState(ShopNet.Msg m)
    {
        switch (m.Op)
        {
            case "open":            // vom Host an alle: die Antwort auf einen Wunsch
                // Nur der Bittende hört zu.
                if (m.Arg(1) != ShopNet.MyCode()) return;
                // The answer is broadcast to everyone. Every client except the requester returns
                // above, so only the asking player's session reacts.
                Session.OnOpenAnswer(m.Arg(0), I(m.Arg(2)), m.Arg(3) == "1", m.Arg(4));
                break;
            case "lock":            // garage, code ("" = Laden frei wieder)
            {
                // An empty player code means the garage was released. Here the lock is only
                // logged.
                Core.Log.Msg("[Net] garage '" + m.Arg(0) + "' is " +
                             (m.Arg(1).Length > 0 ? "used by " + ShopNet.NameOf(m.Arg(1)) + "." : "free."));
                break;
            }
            case "settle":          // ticket, ok (1/0), garage, vehicleId, category, entry, reason
                // The ticket is the one sent in "req.buy", echoed back so the buying side can
                // match this result to its own request.
                Payment.Settle(I(m.Arg(0)), m.Arg(1) == "1", m.Arg(2), I(m.Arg(3)),
                               m.Arg(4), m.Arg(5), m.Arg(6));
                break;
            case "nitro":           // netId, an (1/0)
                Builtin.Flames.OnNitro(I(m.Arg(0)), m.Arg(1) == "1");
                break;
            default:
                Core.Log.Warning("[Net] unknown state " + m + " - ignored.");
                break;
        }
    }

    // ------------------------------------------------------------------ Laden

    private static void HostOpen(string garage, string player, int vehicleId)
    {
        // The garage must exist on the host; otherwise the request is refused before any lock is
        // taken.
        if (Registry.Garage(garage) == null)
        {
            Answer(garage, player, vehicleId, false, "There is no garage here.");
            return;
        }
        // Another holder blocks the request only while that player is still found in the game. A
        // holder who has left is simply replaced, and the same player asking again is granted the
        // garage again.
        if (_holders.TryGetValue(garage, out string who) && who != player &&
            ShopNet.PlayerByCode(who) != null)
        {
            Core.Log.Msg("[Net] " + ShopNet.NameOf(player) + " asked for garage '" + garage +
                         "', which " + ShopNet.NameOf(who) + " is using - refused.");
            Answer(garage, player, vehicleId, false, ShopNet.NameOf(who) + IsUsing);
            return;
        }
        _holders[garage] = player;                 // auch wer das Menü offenhält, hält den Laden
        Core.Log.Msg("[Net] garage '" + garage + "' given to " + ShopNet.NameOf(player) + ".");
        // The lock goes out before the answer, so every machine already knows the holder when the
        // requester opens its menu.
        ShopNet.ToAll("lock", garage, player);
        Answer(garage, player, vehicleId, true, "");
    }

    private static void Answer(string garage, string player, int vehicleId, bool ok, string reason)
    {
        ShopNet.ToAll("open", garage, player, vehicleId.ToString(CultureInfo.InvariantCulture),
                      ok ? "1" : "0", reason);
    }

    private static void HostClose(string garage, string player, string why)
    {
        // Only the current holder can release a garage; a close from anyone else is ignored.
        if (!_holders.TryGetValue(garage, out string who) || who != player) return;
        _holders.Remove(garage);
        Core.Log.Msg("[Net] garage '" + garage + "' free again (" + ShopNet.NameOf(player) + " " + why + ").");
        ShopNet.ToAll("lock", garage, "");
    }

    /// <summary>Auf dem Host: trennt sich ein Spieler, wird seine Werkstatt frei.</summary>
    internal static void Tick()
    {
        // Only the host frees garages, and at most every half second of unscaled time. The early
        // return also skips work when no garage is held.
        if (_holders.Count == 0 || Time.unscaledTime < _nextCheck || !ShopNet.IsHost) return;
        _nextCheck = Time.unscaledTime + 0.5f;
        // The loop walks a copy because HostClose removes from _holders, and changing a Dictionary
        // while enumerating it throws.
        foreach (var g in new List<KeyValuePair<string, string>>(_holders))
        {
            if (ShopNet.PlayerByCode(g.Value) == null) HostClose(g.Key, g.Value, "left the game");
        }
    }

    // ------------------------------------------------------------------ Kauf

    private static void HostBuy(string garage, int vehicleId, string categoryId, string entryId,
                                int ticket, int paid, string player)
    {
        string reason = HostTryBuy(garage, vehicleId, categoryId, entryId, paid, player,
                                   out Il2CppScheduleOne.Vehicles.LandVehicle v);
        // A null reason means success. Every outcome, success or refusal, goes to all players as a
        // single "settle" message.
        bool ok = reason == null;
        ShopNet.ToAll("settle", ticket.ToString(CultureInfo.InvariantCulture), ok ? "1" : "0",
                      garage, vehicleId.ToString(CultureInfo.InvariantCulture), categoryId, entryId, Clean(reason ?? ""));
        if (ok) Core.Log.Msg("[Shop] " + ShopNet.NameOf(player) + " bought " + categoryId + "/" + entryId +
                             " for " + paid + " on net " + vehicleId + ".");
        else Core.Log.Warning("[Shop] " + ShopNet.NameOf(player) + ": " + categoryId + "/" + entryId +
                              " on net " + vehicleId + " refused, " + reason);
    }

    private static string HostTryBuy(string garage, int vehicleId, string categoryId, string entryId,
                                     int paid, string player, out Il2CppScheduleOne.Vehicles.LandVehicle v)
    {
        // The checks run cheapest first. The first failure returns its reason, and only the last
        // step changes the vehicle.
        v = ShopNet.VehicleById(vehicleId);
        if (v == null) return "The vehicle is gone.";                                  // not translated: the client speaks
        if (!_holders.TryGetValue(garage, out var holder) || holder != player)
            return "The garage is not yours right now.";
        var cat = Registry.Category(categoryId);
        if (cat == null) return "This category is not installed on the host.";
        string state = Registry.StateOf(cat, v);
        // StateOf returns "" for a category that does not fit, null when buying is allowed, and
        // any other string as the refusal reason itself.
        if (state == "") return "This category does not fit the vehicle.";
        if (state != null) return state;
        var entry = Registry.Entry(cat, v, entryId);
        if (entry == null) return "This part is not available on the host.";
        // Was der Käufer zahlte, muss den Preis des Hosts decken.
        int price = Prices.Of(entry, v);
        // A buyer who paid at least the host's price is accepted. For example, with a host price
        // of 1250 and 1000 paid, the refusal is "The price changed to 1250.", which Heard later
        // turns back into a translated message.
        if (paid < price) return PriceChanged + price.ToString(CultureInfo.InvariantCulture) + ".";
        string blocked = Prices.BlockedOf(entry, v);
        if (blocked != null) return blocked;
        if (entry.Apply == null) return "This part cannot be fitted.";
        // Whatever Apply returns becomes the reason, so null from Apply counts as a successful
        // fit. An exception is logged and reported as a generic failure.
        try { return entry.Apply(v); }
        catch (System.Exception ex)
        {
            Core.Log.Error("[Shop] Apply of " + categoryId + "/" + entryId + " failed: " + ex);
            return "The garage could not fit it.";
        }
    }

    /// <summary>
    /// Swaps every '|' in the reason for '/' before the reason is sent in the settle message.
    /// </summary>
    private static string Clean(string s) => s.Replace('|', '/');

    /// <summary>Was der Host gesagt hat, im eigenen Ton dieser Seite.</summary>
    internal static string Heard(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return reason ?? "";
        // Example: "The price changed to 1250." has a 21-character prefix. The substring from 21
        // with length 26-21-1 = 4 gives "1250", which then fills {0} in the translated text.
        if (reason.StartsWith(PriceChanged, System.StringComparison.Ordinal) && reason.EndsWith(".", System.StringComparison.Ordinal))
            return L10n.T(PriceChanged + "{0}.", reason.Substring(PriceChanged.Length, reason.Length - PriceChanged.Length - 1));
        // The length check keeps a bare suffix with no name in front from yielding an empty name.
        // Otherwise the leading part is the holder's name and fills {0}.
        if (reason.EndsWith(IsUsing, System.StringComparison.Ordinal) && reason.Length > IsUsing.Length)
            return L10n.T("{0}" + IsUsing, reason.Substring(0, reason.Length - IsUsing.Length));
        return L10n.T(reason);
    }

    /// <summary>
    /// Parses with the invariant culture, and any unparsable text becomes -1.
    /// </summary>
    private static int I(string s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;

    /// <summary>
    /// Clears every garage hold and makes the next Tick check at once.
    /// </summary>
    internal static void Reset()
    {
        _holders.Clear();
        _nextCheck = 0f;
    }
}
