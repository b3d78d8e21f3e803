using System;
using System.Collections.Generic;
using System.Globalization;
using MarcosBodyshop.Shop;
using MelonLoader;
using S1API.Money;

namespace MarcosBodyshop.Net;

/// <summary>
/// Money for parts. A purchase is paid from the local player's cash up front under a ticket;
/// the host's answer then keeps the charge or refunds it.
/// </summary>
internal static class Payment
{
    /// <summary>
    /// This maps each ticket to the amount actually taken. Only tickets issued here can be settled
    /// or refunded.
    /// </summary>
    private static readonly Dictionary<int, int> _pending = new();
    private static readonly Random _rng = new();

    /// <summary>
    /// The local player's cash in whole dollars (0 if it can't be read).
    /// </summary>
    internal static int Cash()
    {
        // Fractional cents are floored, so the affordability check never rounds in the player's
        // favour. For example, 99.99 reads as 99.
        try { return (int)Math.Floor(Money.GetCashBalance()); }
        catch (Exception e) { Core.Log.Error($"[Pay] reading the cash balance failed: {e.Message}"); return 0; }
    }

    /// <summary>
    /// Take the price of a part. Returns the ticket of the charge; ticket 0 means refused
    /// (short of cash, or taking the money failed) and nothing was touched.
    /// </summary>
    internal static int Charge(int amount, string what)
    {
        // A negative price is treated as free. A free part still gets a ticket but moves no money.
        if (amount < 0) amount = 0;
        if (Cash() < amount)
        {
            Core.Log.Msg($"[Pay] {what} refused - short of ${amount}.");
            return 0;
        }

        int t;
        // Ticket numbers start at 1, so 0 stays free to mean "refused". Redrawing avoids clashing
        // with a ticket that is still open.
        do { t = _rng.Next(1, int.MaxValue); } while (_pending.ContainsKey(t));
        if (amount > 0)
        {
            try { Money.ChangeCashBalance(-amount, true, true); }
            catch (Exception e)
            {
                Core.Log.Error($"[Pay] taking ${amount} for {what} failed - not bought: {e.Message}");
                return 0;
            }
        }

        // The ticket is stored only after the cash was taken. If the deduction throws, nothing is
        // pending and nothing can be refunded.
        _pending[t] = amount;
        Core.Log.Msg($"[Pay] {what}: paid ${amount} (ticket {t}).");
        return t;
    }

    /// <summary>
    /// The host's word arrived - drop the ticket; a refusal refunds the charge. Either way
    /// the session hears of the outcome.
    /// </summary>
    internal static void Settle(int ticket, bool kept, string garage, int vehicleId, string category, string entry, string reason)
    {
        if (!_pending.TryGetValue(ticket, out var amount)) return; // already settled (a refund is never granted twice)
        // The ticket is removed before the refund, so a repeated or echoed answer finds nothing
        // and never pays out twice.
        _pending.Remove(ticket);
        if (!kept)
        {
            if (amount > 0)
                try { Money.ChangeCashBalance(amount, true, true); }
                catch (Exception e) { Core.Log.Error($"[Pay] refunding ${amount} (ticket {ticket}) failed: {e.Message}"); }

            // If the refund itself threw, this log still reports the amount as refunded, and the
            // session is told the same.
            Core.Log.Warning($"[Pay] host refused ticket {ticket} ({reason}) - refunded ${amount}.");
        }
        else
        {
            Core.Log.Msg($"[Pay] host confirmed ticket {ticket}.");
        }

        Session.OnSettled(kept, garage, vehicleId, category, entry, amount, reason);
    }

    /// <summary>
    /// Scene change: forget the tickets still open.
    /// </summary>
    internal static void Reset()
    {
        // Open tickets are dropped without a refund, so money charged for unanswered purchases
        // stays spent.
        if (_pending.Count > 0) Core.Log.Warning($"[Pay] {_pending.Count} purchase(s) never answered by the host before the scene changed.");
        _pending.Clear();
    }

    internal static string Ticket(int t) => t.ToString(CultureInfo.InvariantCulture);
}
