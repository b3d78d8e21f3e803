using System;
using System.Linq;
using System.Reflection;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Shop;
using MelonLoader;
using UnityEngine;

namespace MarcosBodyshop.Net;

/// <summary>
/// Bodyshop traffic rides the game's quest-state messages: a bodyshop message is a prefixed
/// string in the place of the quest name. Harmony prefixes on the logic of SendQuestState
/// (run on the server) and ReceiveQuestState (run on the clients) pick the bodyshop's
/// messages out and leave every other message to the game.
///
///   client request -> SendQuestState -> host: SendPrefix dispatches the request
///   host request   -> dispatched directly
///   host result    -> dispatched on the host, then ReceiveQuestState -> clients:
///                     ReceivePrefix dispatches the result
/// </summary>
internal static class ShopNet
{
    /// <summary>
    /// Quest names that happen to start with this prefix would also be taken as bodyshop traffic
    /// and swallowed.
    /// </summary>
    private const string Prefix = "MRCO|";

    /// <summary>A FishNet listen session is both the server and a client.</summary>
    internal static bool IsHost
    {
        // A role that can't be read counts as client, so requests are sent over the network
        // instead of being handled locally.
        get { try { return InstanceFinder.IsServer; } catch (Exception e) { Core.Log.Warning($"[Net] could not read the server role: {e.Message}"); return false; } }
    }

    /// <summary>A purchase request - acted on by the host only. On the host it is handled right away.</summary>
    internal static void ToHost(string op, params string[] args)
    {
        var m = new Msg(op, args);
        // The host skips the network: its own request is dispatched in-process with no round trip.
        if (IsHost) { Dispatch(m, request: true); return; }
        try
        {
            var qm = NetworkSingleton<QuestManager>.Instance;
            if (qm == null) { Core.Log.Warning($"[Net] no QuestManager - request {m} dropped."); return; }
            // The message stands in for the quest name. EQuestState.Inactive is only a carrier
            // value, and SendPrefix intercepts the message before the game treats it as a quest.
            qm.SendQuestState(m.Encode(), EQuestState.Inactive);
            Core.Log.Msg($"[Net] -> host {m}");
        }
        catch (Exception e) { Core.Log.Error($"[Net] sending {m} to the host failed: {e.Message}"); }
    }

    /// <summary>Result traffic - the host's word reaches everyone, itself included.</summary>
    internal static void ToAll(string op, params string[] args)
    {
        var m = new Msg(op, args);
        if (!IsHost) { Core.Log.Warning($"[Net] a client tried to broadcast {m} - only the host does."); return; }

        // The host first, straight - its own re-broadcast echo gets ignored on arrival.
        Dispatch(m, request: false);
        try
        {
            var qm = NetworkSingleton<QuestManager>.Instance;
            if (qm == null) { Core.Log.Warning($"[Net] no QuestManager - broadcast {m} reaches no client."); return; }
            // This call goes through the patched receive path. On the host, ReceivePrefix ignores
            // results, so the local dispatch above is not repeated.
            qm.ReceiveQuestState(null, m.Encode(), EQuestState.Inactive);
        }
        catch (Exception e) { Core.Log.Error($"[Net] broadcasting {m} failed: {e.Message}"); }
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed here, so one bad message never escapes into the
    /// game's network callbacks or a Harmony prefix.
    /// </summary>
    private static void Dispatch(Msg m, bool request)
    {
        try
        {
            if (request) Sync.OnRequest(m);
            else Sync.OnState(m);
        }
        catch (Exception e) { Core.Log.Error($"[Net] handling {(request ? "request " : "state ")}{m} failed: {e}"); }
    }

    internal static void Apply(Harmony h)
    {
        Patch(h, "RpcLogic___SendQuestState", nameof(SendPrefix));
        Patch(h, "RpcLogic___ReceiveQuestState", nameof(ReceivePrefix));
    }

    private static void Patch(Harmony h, string namePrefix, string prefix)
    {
        try
        {
            // The method is matched by name prefix, and the first match in reflection order is
            // taken. If several methods share the prefix, the patched one depends on that order.
            var original = typeof(QuestManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name.StartsWith(namePrefix, StringComparison.Ordinal));
            if (original == null)
            {
                Core.Log.Error($"[Net] {namePrefix} not found - the bodyshop works in single player only.");
                return;
            }

            h.Patch(original, prefix: new HarmonyMethod(typeof(ShopNet).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            Core.Log.Msg($"[Net] carrier patched: {original.Name}.");
        }
        catch (Exception e) { Core.Log.Error($"[Net] patching {namePrefix} failed - the bodyshop works in single player only: {e.Message}"); }
    }

    // ── the two carrier prefixes ──────────────────────────────────────────────────────────

    /// <summary>The server side of SendQuestState: a client's bodyshop request reaches the host here.</summary>
    private static bool SendPrefix(string __0)
    {
        // Returning false for every bodyshop message keeps the game from ever processing it as a
        // real quest state, even when it is not acted on here.
        if (!Msg.TryDecode(__0, out var m)) return true; // not ours - the game's own send handles it

        if (IsHost && m.IsRequest) Dispatch(m, request: true);
        return false;
    }

    /// <summary>ReceiveQuestState's route, by where the packet lands.</summary>
    private static bool ReceivePrefix(string __1)
    {
        if (!Msg.TryDecode(__1, out var m)) return true; // not ours - the game's own receiver handles it

        if (IsHost)
        {
            // Only requests count on the host; its own results were handled when sent.
            if (m.IsRequest) Dispatch(m, request: true);
        }
        else if (!m.IsRequest)
        {
            // The host's word on a client.
            Dispatch(m, request: false);
        }
        return false;
    }

    // ── identity on the wire ──────────────────────────────────────────────────────────────

    /// <summary>The network id both sides can name a car by.</summary>
    internal static int IdOf(LandVehicle v)
    {
        // -1 means no network identity. VehicleById rejects negative ids, so -1 never resolves to
        // a car.
        if (v == null) return -1;
        var id = v.NetworkObject;
        return id != null ? id.ObjectId : -1;
    }

    /// <summary>The car behind a network id, or null (despawned, or client roster not synced yet).</summary>
    internal static LandVehicle VehicleById(int id)
    {
        if (id < 0) return null;
        var vm = NetworkSingleton<VehicleManager>.Instance;
        if (vm == null || vm.AllVehicles == null) return null;
        foreach (var v in vm.AllVehicles)
            if (v != null && IdOf(v) == id) return v;
        return null;
    }

    /// <summary>The local player's code, or empty before the world is up.</summary>
    internal static string MyCode()
    {
        var p = Player.Local;
        return p != null ? (p.PlayerCode ?? string.Empty) : string.Empty;
    }

    /// <summary>The online player behind a code, or null.</summary>
    internal static Player PlayerByCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        var all = Player.PlayerList;
        if (all == null) return null;
        foreach (var p in all)
            if (p != null && p.PlayerCode == code) return p;
        return null;
    }

    /// <summary>The display name of a player code, host and client alike.</summary>
    internal static string NameOf(string code)
    {
        var p = PlayerByCode(code);
        return p != null ? p.PlayerName : L10n.T("Another player");
    }

    /// <summary>One message: a purchase request or the host's result, a pipe-joined string.</summary>
    internal sealed class Msg
    {
        internal readonly string Op;
        internal readonly string[] Args;

        internal Msg(string op, string[] args)
        {
            Op = op;
            Args = args ?? Array.Empty<string>();
        }

        /// <summary>
        /// Op names starting with "req." are requests; every other Op is a result. The routing in
        /// both prefixes depends on this naming.
        /// </summary>
        internal bool IsRequest => Op.StartsWith("req.", StringComparison.Ordinal);

        internal string Arg(int i) => i < Args.Length ? Args[i] : string.Empty;

        internal string Encode()
        {
            foreach (var a in Args)
                if (a != null && a.Contains('|')) throw new ArgumentException("a bodyshop message argument may not contain '|': " + a);
            return Prefix + Op + (Args.Length > 0 ? "|" + string.Join("|", Args) : string.Empty);
        }

        internal static bool TryDecode(string s, out Msg m)
        {
            m = null;
            if (s == null || !s.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // Split always yields at least one element, so parts[0] exists even for the bare
            // prefix, where it gives an empty Op. An empty trailing argument survives as an empty
            // string.
            var parts = s.Substring(Prefix.Length).Split('|');
            m = new Msg(parts[0], parts.Skip(1).ToArray());
            return true;
        }

        public override string ToString() => Op + "(" + string.Join(", ", Args) + ")";
    }
}
