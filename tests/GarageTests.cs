/*
 * Tests the menu of the 'marco' garage from the player's side: opening it through the dialogue
 * choice, each reason it refuses to open, and each way it closes. Every test drives the world with
 * text commands through Do and checks the lines the world reports, the API's IsOpen flag and the
 * MenuChanged events. Those events are collected in the shared static Menu list. Tests that read
 * Menu clear it first, subscribe OnMenu inside try and unsubscribe in finally, so a failed
 * assertion leaves no handler behind for later tests.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.State;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Shop;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Marco's line, opening the bodyshop, its refusals and closing (jobs 2, 3 and 6).</summary>
public sealed class GarageTests : GameTest
{
    public GarageTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Static because the handler is static. It records every (car, open) pair raised while a test
    /// is subscribed, in order, so both the order of events and any missing event can be asserted.
    /// </summary>
    private static readonly List<(LandVehicle Car, bool Open)> Menu = new();
    private static void OnMenu(LandVehicle v, bool open) => Menu.Add((v, open));

    private static PlayerCamera Cam => Object.FindObjectOfType<PlayerCamera>();
    private static MonoState Top => SceneState.Current.InGame.Top;

    [Fact]
    public void MarcosChoiceOpensTheBodyshopOnTheParkedCarAndShopCloseHandsEverythingBack()
    {
        Menu.Clear();
        BodyshopApi.MenuChanged += OnMenu;
        try
        {
            Assert.Contains("choice: Pimp my ride", Do("talk"));
            // A raised floor under the yard spot: the car is parked on it.
            var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube is 0.2 tall and centred at y 0.1, so its top is at 0.2. The car's y of 0.2,
            // asserted below, shows it was set down on this raised floor and not at ground level.
            ramp.transform.position = new Vector3(11.72f, 0.1f, -18f);
            ramp.transform.localScale = new Vector3(3f, 0.2f, 6f);
            var seen = Open();
            Assert.True(BodyshopApi.IsOpen);
            foreach (var line in new[] { "fade: out", "page: mounted marcosbodyshop", "fade: in", "page: cash 20000" })
                Assert.Contains(line, seen);
            Assert.Contains(seen, l => l.StartsWith("sound: goat-uk-drill-music-20930") && l.EndsWith(" loop"));
            // Parked with its middle on the yard spot, turned to the yard's yaw.
            var middle = Session.Bounds(World.Car).center;
            // The centre of the car's bounds is compared with the spot, not its transform
            // position. The yaw of 240 is checked to one decimal.
            Assert.Equal(11.72f, middle.x, 2);
            Assert.Equal(-18f, middle.z, 2);
            Assert.Equal(240f, World.Car.transform.rotation.eulerAngles.y, 1);
            Assert.Equal(0.2f, World.Car.transform.position.y, 3);
            // The camera looks at the car, the menu's state is in force.
            Assert.True(Cam.TransformOverridden);
            Assert.Contains(seen, l => l.StartsWith("camera: at"));
            Assert.Equal(StateProperties.EMovementState.Locked, Top.Properties.Movement);
            // Exactly one event so far: the open for the yard car.
            Assert.Equal(new[] { (World.Car, true) }, Menu);

            // Closing must undo each effect of opening. The lock broadcast with an empty last
            // field tells clients that no one holds the garage.
            seen = Do("shop.close");
            Assert.False(BodyshopApi.IsOpen);
            foreach (var line in new[] { "page: unmounted marcosbodyshop", "camera: back", "sound: goat-uk-drill-music-20930 stop",
                         "net: to clients MRCO|lock|marco|" })
                Assert.Contains(line, seen);
            Assert.False(Cam.TransformOverridden);
            Assert.Same(SceneState.Current.InGame, Top);
            Assert.Equal((World.Car, false), Menu.Last());
            // The garage is free again: a second open is granted.
            Assert.Contains("page: mounted marcosbodyshop", Open());
        }
        finally { BodyshopApi.MenuChanged -= OnMenu; }
    }

    [Fact]
    public void MarcoSaysWhyTheBodyshopDoesNotOpenAndHisRepaintCheckAnswersFromTheBays()
    {
        // The check line ends with a reason after the space; for a car that may be repainted the
        // reason is empty, hence the trailing space.
        Assert.Contains("marco check: True ", Do("check"));

        Do("move 40 40 0");
        Assert.Contains("marco check: False Vehicle must be parked inside the shop", Do("check"));
        Assert.Contains("marco: Vehicle must be parked inside the shop", Open());
        Do("move 10.05 -18.7 75", "getin");
        Assert.Contains("marco check: False Someone is in the vehicle", Do("check"));
        Assert.Contains("marco: Someone is in the vehicle", Open());
        Do("getout");

        // A dependency older than Requirements lists, then one left out.
        var chassis = MelonBase.RegisteredMelons.First(m => m.Info.Name == "Chassis");
        var info = chassis.Info;
        // Info is swapped through reflection to report an older Chassis version; finally puts the
        // real attribute back so later tests see the installed version.
        var infoProp = typeof(MelonBase).GetProperty("Info");
        infoProp.SetValue(chassis, new MelonInfoAttribute(info.SystemType, info.Name, "1.14.0", info.Author));
        try { Assert.Contains("marco: Chassis 1.14.0 is too old. 1.15.1 or newer is needed.", Open()); }
        finally { infoProp.SetValue(chassis, info); }
        // Sideload is removed from the live list and reinserted at its old index, so the order
        // other tests see is unchanged.
        var melons = (List<MelonBase>)MelonBase.RegisteredMelons;
        var sideload = melons.First(m => m.Info.Name == "Sideload");
        var at = melons.IndexOf(sideload);
        melons.Remove(sideload);
        try { Assert.Contains(Open(), l => l.StartsWith("marco: Sideload is ")); }
        finally { melons.Insert(at, sideload); }
        Assert.False(BodyshopApi.IsOpen);

        // Sideload without surfaces: the page cannot mount, and the garage is handed back.
        Sideload.Api.Surfaces.Available = false;
        try
        {
            var seen = Open();
            Assert.Contains("notice: The menu could not open. Details are in MelonLoader/Latest.log.", seen);
            // The last lock message carries an empty holder, so the failed mount released the
            // garage rather than keeping it held.
            Assert.Equal("net: to clients MRCO|lock|marco|", seen.Last(l => l.Contains("|lock|")));
        }
        finally { Sideload.Api.Surfaces.Available = true; }

        // The car without its network id yet.
        var id = World.Car.NetworkObject.ObjectId;
        // An id of -1 makes the open refuse with the not-ready reason; the real id is restored
        // right after.
        World.Car.NetworkObject.ObjectId = -1;
        Assert.Contains("marco: The vehicle is not ready yet.", Open());
        World.Car.NetworkObject.ObjectId = id;

        Open();
        Assert.Contains("marco: The menu is already open.", Open());
        Do("shop.close");

        // No local player yet.
        Do("player remove player-1");
        Assert.Contains("marco: The player is not ready yet.", Open());
        Assert.False(BodyshopApi.IsOpen);
    }

    [Fact]
    public void EscapeTheCarGoneAndASceneChangeEachCloseTheMenu()
    {
        Menu.Clear();
        BodyshopApi.MenuChanged += OnMenu;
        try
        {
            // Escape hands the page its back key; at the categories the page closes.
            Open();
            // While the page is open, Escape is passed to it as its back key; at the categories
            // that does not close the menu.
            Assert.Contains("page: key back", Do("key escape"));
            Assert.True(BodyshopApi.IsOpen);
            Do("shop.close");
            Assert.False(BodyshopApi.IsOpen);
            Assert.DoesNotContain("page: key back", Do("key escape"));

            Open();
            var seen = Do("scene Menu");
            Assert.Contains("page: unmounted marcosbodyshop", seen);
            Assert.False(BodyshopApi.IsOpen);
            Assert.True(Logged("[Menu] closed (scene 'Menu' loaded)."));

            Do("scene Main");
            Open();
            seen = Do("despawn");
            Assert.False(BodyshopApi.IsOpen);
            foreach (var line in new[] { "page: unmounted marcosbodyshop", "camera: back", "net: to clients MRCO|lock|marco|" })
                Assert.Contains(line, seen);
            Assert.True(Logged("[Menu] closed (the vehicle is gone)."));
            // For the event list below: open, shop.close, open before the scene change and open
            // before the despawn give true, false, true, true; neither the scene-change close nor
            // the despawn close adds an entry.
            Assert.Same(SceneState.Current.InGame, Top);
            // A close for a car that is gone raises no MenuChanged.
            Assert.Equal(new[] { true, false, true, true }, Menu.Select(m => m.Open));
        }
        finally { BodyshopApi.MenuChanged -= OnMenu; }
    }
}
