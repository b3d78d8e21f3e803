/*
 * Tests the nitrous kit end to end: buying it through the menu, burning the tank while driving,
 * the conditions that block it, its clamped settings and how the host handles nitro requests. The
 * constructor gives the yard car network id 1 to match the messages. Bar reads the game's stamina
 * bar, which shows the tank while driving. Burnt looks for the broadcast that turns nitro on for
 * net 1.
 */
using System.Linq;
using Example;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI;
using MarcosBodyshop.Config;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public sealed class NitroTests : GameTest
{
    // The yard car is net 1, as on the other machines.
    public NitroTests(GameFixture game) : base(game) => World.Car.NetworkObject.ObjectId = 1;

    private static Slider Bar => Object.FindObjectOfType<StaminaBar>(true).Sliders[0];

    private static void BuyKit() => Do("choose Pimp my ride", "shop.start", "shop.buy booster/bodyshop_nitro", "shop.close");

    private static bool Burnt(System.Collections.Generic.List<string> seen) => seen.Contains("net: to clients MRCO|nitro|1|1");

    [Fact]
    public void HoldingTheKeyWithTheKitBurnsTheTankBoostsTheCarAndShowsFlamesSoundAndTheBar()
    {
        BuyKit();
        Do("getin", "drive 1");
        // Speed after one second of plain throttle, the baseline for the boost comparison.
        float plain = World.Car.Speed_Kmh;

        GameInput.VehicleDriveAxis = 1f;
        EngineHost.Hold(KeyCode.LeftControl);
        // The drive axis is set directly and the key is held, so this second runs with throttle
        // and nitro together.
        World.Seconds(1f);
        var flame = World.Car.transform.Find("bodyshop_flame");
        Assert.True(flame.gameObject.activeSelf);
        Assert.InRange(flame.GetComponentInChildren<Light>().intensity, 2.5f, 5f);
        Assert.InRange(Bar.value, 0.86f, 0.89f);            // 1 s of an 8 s tank
        Assert.Equal(new Color(0.3f, 0.62f, 1f, 0.85f), Bar.fillRect.GetComponent<Image>().color);
        EngineHost.Release(KeyCode.LeftControl);
        GameInput.VehicleDriveAxis = 0f;
        World.Frames(1);
        // Twice what the same second gives without nitro.
        Assert.True(World.Car.Speed_Kmh - plain > 2f * plain, World.Car.Speed_Kmh + " after " + plain);
        Assert.False(flame.gameObject.activeSelf);
        // Exactly one engage sound and one release sound are expected; the position after " at "
        // is cut off before comparing.
        Assert.Equal(new[] { "sound: bodyshop_nitro_engage", "sound: bodyshop_nitro_release" },
            World.Seen.Where(l => l.Contains("nitro_engage") || l.Contains("nitro_release")).Select(l => l.Substring(0, l.IndexOf(" at "))));
        Assert.Contains("net: to clients MRCO|nitro|1|0", World.Seen);

        Do("getout");
        // Leaving the car hands the bar back: it is full and no longer in the nitro colour.
        Assert.Equal(1f, Bar.value);
        Assert.NotEqual(new Color(0.3f, 0.62f, 1f, 0.85f), Bar.fillRect.GetComponent<Image>().color);
    }

    [Fact]
    public void TheTankBurnsOnlyUnhinderedEmptiesAndRefillsAfterThePause()
    {
        // An open menu and typing stop it.
        Do("choose Pimp my ride", "shop.start", "shop.buy booster/bodyshop_nitro", "getin");
        // Each drive command holds LeftControl for the given seconds. With the menu open or typing
        // on, no nitro broadcast may appear.
        Assert.False(Burnt(Do("drive 1 LeftControl")));
        Do("shop.close", "typing on");
        Assert.False(Burnt(Do("drive 1 LeftControl")));
        Do("typing off");

        // 8 s empty it; holding on burns nothing, not even what the refill would bring.
        Assert.True(Burnt(Do("drive 9 LeftControl")));
        Assert.True(Logged("(empty)"));
        // Holding on after the tank has run dry broadcasts nothing, and the bar stays at 0.
        Assert.False(Burnt(Do("drive 3 LeftControl")));
        Assert.Equal(0f, Bar.value, 3);

        // Let go: nothing for 1.5 s, then the 90 s refill.
        Do("wait 1.4");
        Assert.Equal(0f, Bar.value, 3);
        Do("wait 9.1");
        // The 1.4 s and 9.1 s waits make 10.5 s since letting go. Minus the 1.5 s pause, that is 9
        // s of a 90 s refill, so about 0.1.
        Assert.InRange(Bar.value, 0.095f, 0.102f);
    }

    [Fact]
    public void TheNitroSettingsAreClampedAndTheOldRechargeWasMoved()
    {
        Assert.Equal(90f, Prefs.NitroRecharge);             // the fixture stored 1.0.x's 30
        var cat = MelonPreferences.CreateCategory("MarcosBodyshop", "Marco's Bodyshop");
        var boost = cat.CreateEntry("NitroBoost", 1.5f);
        var seconds = cat.CreateEntry("NitroSeconds", 8f);
        try
        {
            // Values are clamped when read: the boost to 1.1..3 and the tank to at least 0.5 s. So
            // 5 reads as 3, 0 or -3 read as 0.5, and in-range 2 and 4 pass unchanged.
            boost.Value = 5f; seconds.Value = 0f;
            Assert.Equal(3f, Prefs.NitroBoost);
            Assert.Equal(0.5f, Prefs.NitroSeconds);
            boost.Value = 1f; seconds.Value = -3f;
            Assert.Equal(1.1f, Prefs.NitroBoost);
            Assert.Equal(0.5f, Prefs.NitroSeconds);
            boost.Value = 2f; seconds.Value = 4f;
            Assert.Equal(2f, Prefs.NitroBoost);
            Assert.Equal(4f, Prefs.NitroSeconds);
        }
        finally { boost.Value = 1.5f; seconds.Value = 8f; }
    }

    [Fact]
    public void ACarWithoutTheKitGetsNoNitroAndTheHostDropsOneAskedForIt()
    {
        var seen = Do("getin", "drive 1 LeftControl");
        // Without the kit nothing is sent and no [Nitro] line is logged.
        Assert.DoesNotContain(seen, l => l.StartsWith("net:"));
        Assert.False(Logged("[Nitro]"));

        // The host drops a nitro-on request for a car without the kit and for an unknown net id,
        // logging why in each case.
        Assert.DoesNotContain(Do("net MRCO|req.nitro|1|1"), l => l.StartsWith("net:"));
        Assert.True(Logged("nitro for net 1, which has no Nitrous Kit - dropped."));
        Assert.DoesNotContain(Do("net MRCO|req.nitro|99|1"), l => l.StartsWith("net:"));
        Assert.True(Logged("nitro for net 99, which is not here - dropped."));
        // An off always goes out.
        Assert.Contains("net: to clients MRCO|nitro|1|0", Do("net MRCO|req.nitro|1|0"));
    }
}
