/*
 * Tests the bodyshop's host and client messages: a client asking to open the menu, the host
 * lending the garage to one player at a time and rechecking each purchase, and the message format.
 * It also checks that bodyshop messages stay apart from the game's own quest traffic. Commands of
 * the form "net MRCO|..." inject a received message, and "net: to ..." lines are what the mod
 * sent. The constructor gives the yard car network id 1 so the hand-written ids match it.
 */
using System;
using System.Linq;
using Example;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using MarcosBodyshop.Net;
using Xunit;

namespace Tests;

public sealed class NetTests : GameTest
{
    // The yard car is net 1, as on the other machines.
    public NetTests(GameFixture game) : base(game) => World.Car.NetworkObject.ObjectId = 1;

    [Fact]
    public void AClientOpensTheMenuOnlyOnTheHostsAnswerToItsOwnRequest()
    {
        // The request carries the garage, the player code and the car's network id 1.
        Assert.Contains("net: to host MRCO|req.open|marco|player-1|1", Do("client", "choose Pimp my ride"));
        // Only the answer to this request opens the menu.
        Assert.DoesNotContain("page: mounted marcosbodyshop", Do("net MRCO|open|marco|player-2|1|1|", "net MRCO|open|marco|player-1|2|1|"));
        // Answer fields are garage, player, net id, a granted flag and a reason. Answers for
        // another player or for net 2 were ignored above; this one matches on every field and is
        // granted.
        Assert.Contains("page: mounted marcosbodyshop", Do("net MRCO|open|marco|player-1|1|1|"));
    }

    [Fact]
    public void TheHostLendsTheGarageToOnePlayerAndRechecksEveryPurchase()
    {
        Do("player add player-2 Bob");
        Open();
        // While the host holds the garage, another player's request is answered with granted 0 and
        // the reason.
        Assert.Contains("net: to clients MRCO|open|marco|player-2|1|0|Player is using the garage.", Do("net MRCO|req.open|marco|player-2|1"));
        Assert.Contains("net: to clients MRCO|lock|marco|", Do("shop.close"));
        var seen = Do("net MRCO|req.open|marco|player-2|1");
        // A granted request first broadcasts the new holder in a lock message, then sends the open
        // answer.
        Assert.Equal(new[] { "net: to clients MRCO|lock|marco|player-2", "net: to clients MRCO|open|marco|player-2|1|1|" }, seen.Where(l => l.StartsWith("net:")));
        Assert.Contains("notice: Bob is using the garage.", Open());

        // The req.buy fields here are net id, category, entry, request number, price and player.
        // The settle reply echoes the request number, then gives a success flag, garage, net id,
        // category and entry, then a reason that is empty on success.
        string Buy(string what) =>
            Do("net MRCO|req.buy|marco|" + what).Single(l => l.StartsWith("net: to clients MRCO|settle|")).Substring("net: to clients MRCO|settle|".Length);
        // Each refusal below changes one field of the purchase that finally succeeds: the wrong
        // player, unknown net 99, an unknown category or entry, a price of 249 against the host's
        // 250, and a part whose prerequisite is missing.
        Assert.Equal("1|0|marco|1|paint|metallic_red|The garage is not yours right now.", Buy("1|paint|metallic_red|1|250|player-1"));
        Assert.Equal("2|0|marco|99|paint|metallic_red|The vehicle is gone.", Buy("99|paint|metallic_red|2|250|player-2"));
        Assert.Equal("3|0|marco|1|nosuch|x|This category is not installed on the host.", Buy("1|nosuch|x|3|250|player-2"));
        Assert.Equal("4|0|marco|1|paint|nosuch|This part is not available on the host.", Buy("1|paint|nosuch|4|250|player-2"));
        Assert.Equal("5|0|marco|1|paint|metallic_red|The price changed to 250.", Buy("1|paint|metallic_red|5|249|player-2"));
        Assert.Equal("6|0|marco|1|looks|neonsides_fb|Fit underglow first.", Buy("1|looks|neonsides_fb|6|125|player-2"));
        Assert.Equal("7|1|marco|1|paint|metallic_red|", Buy("1|paint|metallic_red|7|250|player-2"));
        Assert.Contains(World.Seen, l => l.StartsWith("tuning: Shitbox paint"));

        // Only the holder frees it; a holder who leaves frees it within half a second.
        Assert.DoesNotContain(Do("net MRCO|req.close|marco|player-1"), l => l.StartsWith("net:"));
        // The holder's player object is destroyed without any close message; 16 frames are given
        // for the garage to be freed.
        UnityEngine.Object.Destroy(Player.PlayerList.Single(p => p.PlayerCode == "player-2").gameObject);
        World.Frames(16);
        Assert.Equal("net: to clients MRCO|lock|marco|", World.Seen.Last());
        Assert.Contains("page: mounted marcosbodyshop", Open());
    }

    [Fact]
    public void MessagesAreEncodedAndEachPrefixTakesOnlyItsOwnKind()
    {
        var m = new ShopNet.Msg("req.buy", new[] { "marco", "", "x" });
        Assert.Equal("MRCO|req.buy|marco||x", m.Encode());
        Assert.True(ShopNet.Msg.TryDecode("MRCO|settle|7|0|", out var d));
        Assert.Equal("settle", d.Op);
        Assert.Equal(new[] { "7", "0", "" }, d.Args);
        Assert.True(m.IsRequest && !d.IsRequest);
        Assert.Equal("", d.Arg(5));
        Assert.False(ShopNet.Msg.TryDecode("Deliveries", out _));
        Assert.False(ShopNet.Msg.TryDecode(null, out _));
        Assert.Throws<ArgumentException>(() => new ShopNet.Msg("settle", new[] { "a|b" }).Encode());

        // The game's own quests pass both ways; bodyshop messages never reach the game.
        var quests = NetworkSingleton<QuestManager>.Instance;
        Do("net Deliveries", "net MRCO|nitro|1|1", "client", "net Cartel", "net MRCO|req.open|marco|player-2|1");
        Assert.Equal(new[] { "Cartel", "Deliveries" }, quests.States.Keys.OrderBy(k => k));
        // A result from a client is not the host's word, a request on a client is no one's business.
        Assert.False(Logged("unknown"));
        Assert.False(Logged("[Flames]"));
        Assert.DoesNotContain(World.Seen, l => l.StartsWith("net:") && l.Contains("MRCO"));

        // The host's word on a client is followed.
        Do("getin passenger", "net MRCO|nitro|1|1");
        Assert.True(World.Car.transform.Find("bodyshop_flame").gameObject.activeSelf);
    }
}
