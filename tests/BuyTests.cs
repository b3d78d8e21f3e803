/*
 * Tests buying in the bodyshop. Commands go through Do after Open, cash is read from the
 * MoneyManager singleton, and prices are checked against the MelonPreferences file, which some
 * tests rewrite with SetPref and restore in finally. The tests check a purchase's charge, tuning,
 * settle message, thanks and the order of fades and sounds; refusals that charge nothing; a
 * client's prepaid ticket refunded once when the host refuses; Prices.Of under the toggle, unlock
 * and price rules; and that a price edited in the file after load is charged on the next purchase.
 */
using System.IO;
using System.Linq;
using Chassis.Api;
using Example;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using MarcosBodyshop.Shop;
using Xunit;

namespace Tests;

public sealed class BuyTests : GameTest
{
    public BuyTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Current cash balance of the MoneyManager singleton, read fresh on each use.
    /// </summary>
    private static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;

    private string Cfg => Path.Combine(Game.Folder, "UserData", "MelonPreferences.cfg");

    /// <summary>Sets one line of the settings file; returns the old text to put back.</summary>
    private string SetPref(string key, int value)
    {
        // Every line that starts with "key = " gets the new value and all other lines are kept.
        // The caller must write the returned text back.
        var old = File.ReadAllText(Cfg);
        File.WriteAllLines(Cfg, old.Split('\n').Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l));
        return old;
    }

    /// <summary>
    /// Index of the first line starting with the prefix, or -1 if there is none.
    /// </summary>
    private static int Index(System.Collections.Generic.List<string> seen, string start) => seen.FindIndex(l => l.StartsWith(start));

    [Fact]
    public void APurchaseIsChargedFittedByTheHostAndSettledWithFadeSoundsAndThanks()
    {
        Open();
        var seen = Do("shop.start", "shop.list paint", "shop.buy paint/metallic_red");

        // A successful purchase answers with an empty string.
        Assert.Equal("", Answer(seen));
        Assert.Equal("C8312B,metallic", ChassisApi.GetTuning(World.Car, "paint"));
        Assert.Equal(20000f - 250f, Cash);
        Assert.Contains("cash: -250", seen);
        Assert.Contains("page: flash Red installed. -$250", seen);
        // The settle message to clients must contain "|1|marco|" and end with the category and
        // entry.
        Assert.Contains(seen, l => l.StartsWith("net: to clients MRCO|settle|") && l.Contains("|1|marco|") && l.EndsWith("|paint|metallic_red|"));
        Assert.Contains("page: refresh", seen);
        Assert.Contains("marco: Thanks buddy", seen);
        Assert.True(Logged("purchased paint/metallic_red on Shitbox"));
        // The fade out, the spray clip, the cash sound and the fade back, in that order.
        var fadeOut = Index(seen, "fade: out");
        var spray = Index(seen, "sound: spray three times");
        // The last cash sound is used, and it must still come before the fade back in. A missing
        // line gives -1 and breaks the chain.
        var cash = seen.FindLastIndex(l => l == "sound: cash");
        Assert.True(fadeOut >= 0 && fadeOut < spray && spray < cash && cash < Index(seen, "fade: in"));

        // A factory colour bought over the paint job replaces it; grip tyres and a xenon colour are bought as parts.
        Assert.Contains("page: flash White installed. -$120", Do("shop.buy paint/factory_white"));
        // A factory colour clears the "paint" tuning to null.
        Assert.Null(ChassisApi.GetTuning(World.Car, "paint"));
        Assert.Equal("Already installed.", Answer(Do("shop.buy paint/factory_white")));
        Assert.Contains("page: flash Grip Tyres installed. -$950", Do("shop.buy tyres/bodyshop_tyres_grip"));
        Assert.Contains("page: flash Blue installed. -$375", Do("shop.buy looks/xenon_blue"));
        Assert.Equal("3D7BFF", ChassisApi.GetTuning(World.Car, "xenon"));
    }

    [Fact]
    public void RefusalsChargeNothingAndOnePurchaseAtATimeIsOut()
    {
        Open();
        // Buying the tow-yard flag first sets up the gate that refuses the trunk below.
        Do("shop.start", "shop.buy towyard_flag/flag");
        string Buy(string what) => Answer(Do("shop.buy " + what));
        var before = Cash;

        Assert.Equal("Not available.", Buy("paint2/metallic_red"));   // no second paint on this car
        Assert.Equal("Not available.", Buy("paint/no_such_colour"));
        Assert.Equal("Not available.", Buy("no_such_category/x"));
        Assert.Equal("Already installed.", Buy("paint/factory_white"));
        Assert.Equal("Fit underglow first.", Buy("looks/neonsides_lr"));
        Assert.Equal("A towed car carries no roof load.", Buy("trunk/bodyshop_trunk_1")); // a gate's reason
        // None of the refusals above changed the cash.
        Assert.Equal(before, Cash);

        Do("cash 100");
        Assert.Equal("Not enough money.", Buy("paint/metallic_red"));
        Assert.Equal(100f, Cash);
        Assert.False(Logged("[Pay] paint/metallic_red"));

        // A client waits for the host's word on its purchase.
        Do("cash 20000", "client");
        // As a client the first purchase is charged at once and answers empty. A second one while
        // the first is pending is refused and not charged.
        Assert.Equal("", Buy("engine/engine_1"));
        Assert.Equal("One moment.", Buy("engine/engine_2"));
        Assert.Equal(20000f - 625f, Cash);
    }

    [Fact]
    public void AHostRefusalRefundsTheTicketOnceAndFlashesTheReason()
    {
        Open();
        var req = Do("shop.start", "shop.list engine", "client", "shop.buy engine/engine_1")
            .Single(l => l.StartsWith("net: to host MRCO|req.buy|")).Substring("net: to host ".Length);
        // The ticket is the seventh pipe-separated field of the request line.
        var ticket = req.Split('|')[6];
        // The client pays before the host has checked the purchase.
        Assert.Equal(20000f - 625f, Cash);

        // The price goes up in the settings before the host checks the purchase.
        var old = SetPref("Price_engine_1", 800);
        // The finally block writes the original settings text back even if an assertion fails.
        try
        {
            // The host sees the higher price, so it refuses, the client gets its 625 back, and no
            // engine part is fitted.
            var seen = Do("host", "net " + req);
            Assert.Equal(20000f, Cash);
            Assert.Contains("cash: +625", seen);
            Assert.Contains("page: flash The price changed to 800.", seen);
            Assert.Contains("page: refresh", seen);
            Assert.Null(ChassisApi.InstalledPart(World.Car, "engine"));

            // The same answer again pays nothing back, and the shop takes purchases again.
            Do("client", "net MRCO|settle|" + ticket + "|0|marco|1|engine|engine_1|The price changed to 800.", "host");
            // Replaying the settle for the same ticket leaves cash at 20000, so the refund is paid
            // only once.
            Assert.Equal(20000f, Cash);
            // The next purchase is charged at the new price of 800.
            Assert.Contains("page: flash Engine Tune 1 installed. -$800", Do("shop.buy engine/engine_1"));
        }
        finally { File.WriteAllText(Cfg, old); }
    }

    [Fact]
    public void PricesFreeAnInstalledToggleUnderTheNormalRuleAndAPaidUnlock()
    {
        var v = World.Car;
        var on = true;
        // Installed reads the captured variable "on", so changing "on" changes later calls.
        BodyshopEntry E(bool toggle, PriceRule rule, bool unlocked = false, int price = 300) => new()
        { Id = "x", Price = price, Toggle = toggle, Rule = rule, Installed = _ => on, Unlocked = _ => unlocked };

        // Fitted toggle under EveryTime is free. Under UnlockOnce it costs 300. A plain entry
        // costs 300. An unlocked UnlockOnce entry is free, but an unlocked EveryTime entry still
        // costs 300. A negative price gives 0.
        Assert.Equal(0, Prices.Of(E(true, PriceRule.EveryTime), v));
        Assert.Equal(300, Prices.Of(E(true, PriceRule.UnlockOnce), v));
        Assert.Equal(300, Prices.Of(E(false, PriceRule.EveryTime), v));
        Assert.Equal(0, Prices.Of(E(false, PriceRule.UnlockOnce, unlocked: true), v));
        Assert.Equal(300, Prices.Of(E(false, PriceRule.EveryTime, unlocked: true), v));
        Assert.Equal(0, Prices.Of(E(false, PriceRule.EveryTime, price: -5), v));
        on = false;
        Assert.Equal(300, Prices.Of(E(true, PriceRule.EveryTime), v));
        // An Installed check that throws is priced as not installed, at 300.
        Assert.Equal(300, Prices.Of(new BodyshopEntry { Id = "x", Price = 300, Toggle = true, Installed = _ => throw new System.Exception() }, v));

        // Through the shop: a toggle is fitted for its price and taken off again for nothing.
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "test_spoiler", Label = "Spoiler",
            Entries = _ => new[] { new BodyshopEntry
            {
                Id = "wing", Label = "Wing", Price = 300, Toggle = true,
                Installed = x => ChassisApi.GetTuning(x, "test.wing") != null,
                Apply = x => ChassisApi.SetTuning(x, "test.wing", ChassisApi.GetTuning(x, "test.wing") == null ? "1" : "") ? null : "no",
            } },
        });
        try
        {
            Open();
            Assert.Contains("page: flash Wing fitted. -$300", Do("shop.start", "shop.buy test_spoiler/wing"));
            Assert.Contains("page: flash Wing removed.", Do("shop.buy test_spoiler/wing"));
            // Only fitting the wing was charged. Removing it cost nothing.
            Assert.Equal(20000f - 300f, Cash);
        }
        finally { BodyshopApi.RemoveCategory("test_spoiler"); }
    }

    [Fact]
    public void SettingsMoveOldDefaultsOnceAtLoadAndAChangedPriceIsChargedNextTime()
    {
        // Written before load: engine_1 at its 1.0.x default 500 moved, the player's own paint price kept.
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains("Price_engine_1 = 625", cfg);
        Assert.Contains("Price_paint_factory = 120", cfg);
        Assert.Equal(90f, Prefs.NitroRecharge);

        Open();
        Assert.Contains("\"id\":\"factory_red\",\"label\":\"Red\",\"price\":120", Answer(Do("shop.start", "shop.list paint")));
        // The file is edited after load, and the next purchase is charged 130 without a reload.
        var old = SetPref("Price_paint_factory", 130);
        try
        {
            SetPref("Price_engine_1", 500);
            Assert.Contains("cash: -130", Do("shop.buy paint/factory_red"));
            // An old default written after load is the player's price now.
            Assert.Contains("cash: -500", Do("shop.buy engine/engine_1"));
        }
        finally { File.WriteAllText(Cfg, old); }
    }
}
