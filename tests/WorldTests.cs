/*
 * Tests the mod's effects outside the menu and the API it offers other mods: the yard radio and
 * its volume, bay floor marks, German text, the registries and events, failing handlers and
 * resetting when the world is left. Named finds every GameObject with an exact name, including
 * inactive ones, through Resources.FindObjectsOfTypeAll. The world and the mod stay loaded across
 * the whole collection, so tests that change registries, translations or events undo those changes
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Chassis.Api;
using Example;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Net;
using MarcosBodyshop.Shop;
using UnityEngine;
using WelteNia.Localization;
using WelteNia.Requirements;
using Xunit;

namespace Tests;

/// <summary>The radio, the bay marks, German, the API for other mods and leaving the world.</summary>
public sealed class WorldTests : GameTest
{
    public WorldTests(GameFixture game) : base(game) { }

    private static List<GameObject> Named(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).ToList();

    [Fact]
    public void TheRadioStandsFromTheGameModelAndPlaysAtTheMusicVolumeFadingInAndOut()
    {
        var radio = Named("bodyshop_radio").Single();
        // The radio is built from the game's radio mesh and material and placed at Sounds.RadioAt.
        Assert.Equal(Sounds.RadioAt, radio.transform.position);
        Assert.Equal("SM_Item_Radio_01", radio.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("SM_Item_Radio_01", radio.GetComponent<MeshRenderer>().sharedMaterials[0].name);

        var audio = Singleton<AudioManager>.Instance;
        audio.SetVolume(EAudioType.Music, 0.5f);
        Assert.True(BodyshopApi.Open("marco", out _));
        AudioSource music = null;
        // The source may appear and start a few frames after opening, so up to 60 frames are
        // waited for it.
        for (int i = 0; i < 60 && (music == null || !music.isPlaying); i++) { World.Frames(1); music = radio.GetComponent<AudioSource>(); }
        World.Frames(2);
        Assert.True(music.loop);
        Assert.Same(audio.MusicMixer, music.outputAudioMixerGroup);
        Assert.InRange(music.volume, 0.001f, 0.1f);           // fading in
        World.Seconds(1f);
        // After the fade-in the volume is 0.35 of the music setting: 0.35 × 0.5 = 0.175. Setting
        // music to 0.2 gives 0.07 one frame later.
        Assert.Equal(0.35f * 0.5f, music.volume, 3);
        audio.SetVolume(EAudioType.Music, 0.2f);
        World.Frames(1);
        Assert.Equal(0.35f * 0.2f, music.volume, 3);

        // After Close the music keeps playing while it fades out, and it stops within the
        // following second.
        BodyshopApi.Close();
        World.Frames(3);
        Assert.True(music.isPlaying);
        Assert.InRange(music.volume, 0.001f, 0.069f);         // fading out
        var seen = Do("wait 1");
        Assert.False(music.isPlaying);
        Assert.Contains("sound: goat-uk-drill-music-20930 stop", seen);
    }

    [Fact]
    public void TheMarkedBayIsOutlinedOnTheFloorAndAgainWhenABayIsAdded()
    {
        // Only the tow yard's lot is marked: four strips on the floor (top at 0) around (-10, -20).
        var lines = Named("MarcosBodyshop_BayLine_lot");
        Assert.Equal(4, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith("MarcosBodyshop_BayLine_")));
        Assert.All(lines, l => Assert.Equal(0.012f, l.transform.position.y, 3));
        // Distance of each strip's centre from (-10, -20): two at 2 and two at 3.5, so the outline
        // is about 4 wide by 7 long.
        var off = lines.Select(l => Math.Round(Math.Sqrt(Math.Pow(l.transform.position.x + 10f, 2) + Math.Pow(l.transform.position.z + 20f, 2)), 2));
        Assert.Equal(new[] { 2, 2, 3.5, 3.5 }, off.OrderBy(d => d));
        // The strips carry no collider.
        Assert.All(lines, l => Assert.Null(l.GetComponent<Collider>()));

        try
        {
            // Adding a marked bay draws its four strips without drawing the existing lot's strips
            // a second time; the bay is removed again in finally.
            Assert.True(BodyshopApi.AddBay(TowYard.Garage, new BodyshopBay { Id = "lot2", Center = new Vector3(-10f, 1.5f, -35f), Marked = true }));
            Assert.Equal(4, Named("MarcosBodyshop_BayLine_lot2").Count);
            Assert.Equal(4, Named("MarcosBodyshop_BayLine_lot").Count);
        }
        finally { BodyshopApi.Garage(TowYard.Garage).Bays.RemoveAll(b => b.Id == "lot2"); }
    }

    [Fact]
    public void WithAGermanSystemLanguageLabelsRefusalsHostAnswersAndRequirementsAreGerman()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bodyshop-de-" + Guid.NewGuid().ToString("N"));
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{folder}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // LC_ALL and LC_MESSAGES would take precedence over LANG, so they are removed. The world
        // then runs in a separate process that has German from its start and is fed a command
        // script.
        psi.Environment.Remove("LC_ALL");
        psi.Environment.Remove("LC_MESSAGES");
        psi.Environment["LANG"] = "de_DE.UTF-8";
        using var p = Process.Start(psi);
        // The script lets a second player take the garage so the busy notice shows, then frees it.
        // It reports Chassis as 1.14.0 for the too-old refusal, restores 1.15.1, then opens the
        // menu and lists the trunk category.
        p.StandardInput.Write("talk\napi vehiclein towyard\nplayer add p2 Bob\nnet MRCO|req.open|marco|p2|1\nchoose Motz meine Karre auf\n"
            + "net MRCO|req.close|marco|p2\nversion Chassis 1.14.0\nchoose Motz meine Karre auf\nversion Chassis 1.15.1\n"
            + "choose Motz meine Karre auf\nshop.list trunk\nquit\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        Assert.Contains("choice: Motz meine Karre auf", output);
        // The two spaces come from an empty vehicle name followed by the refusal reason.
        Assert.Contains("api:  Das Fahrzeug muss in der Werkstatt stehen", output);
        Assert.Contains("notice: Bob benutzt gerade die Werkstatt.", output);
        Assert.Contains("marco: Chassis 1.14.0 ist zu alt. Nötig ist 1.15.1 oder neuer.", output);
        Assert.Contains("\"title\":\"Kofferraum\",\"stats\":[\"Tempo\",\"Beschleunigung\",\"Bremsen\",\"Handling\"]", output);
        Assert.Contains("\"label\":\"Reifenstapel\",\"price\":1250", output);
    }

    [Fact]
    public void TheTowYardModRegistersAGarageAndACategoryAndHearsTheEvents()
    {
        // The tow-yard garage refuses until the car is moved onto its lot at (-10, -20).
        Assert.Contains("api:  Vehicle must be parked inside the shop", Do("api vehiclein towyard"));
        Do("move -10 -20 90");
        Assert.Contains("api: Shitbox ", Do("api vehiclein towyard"));
        var seen = Do("api open towyard", "api isopen", "shop.start");
        Assert.Contains("api: True ", seen);
        Assert.Contains("api: open True", seen);
        Assert.True(Logged("[TowYard] menu open on Shitbox"));
        // The category list names the tow-yard garage and includes its own towyard_flag category
        // beside the built-in trunk.
        Assert.Contains("\"garage\":\"Tow Yard\"", Answer(seen));
        Assert.Contains("{\"id\":\"towyard_flag\",\"label\":\"Tow Flag\",\"icon\":\"i-wrench\",\"note\":\"None\"}", Answer(seen));
        Assert.Contains("{\"id\":\"trunk\",\"label\":\"Trunk\",\"icon\":\"i-trunk\",\"note\":\"None\"}", Answer(seen));

        seen = Do("shop.buy towyard_flag/flag", "shop.start");
        Assert.Contains("tuning: Shitbox towyard.flag orange", seen);
        Assert.True(Logged("[TowYard] purchased towyard_flag/flag on Shitbox"));
        // The category's note follows the fitted part once the list is fetched again.
        Assert.Contains("\"note\":\"Flagged\"", Answer(seen));

        Assert.Contains("api: open False", Do("api close"));
        Assert.True(Logged("[TowYard] menu closed on Shitbox"));
    }

    [Fact]
    public void AThrowingHandlerIsLoggedAndThePurchaseAndTheCloseStand()
    {
        // Both handlers throw. The purchase must still be fitted and charged and the close must
        // still happen, with each failure only logged.
        Action<LandVehicle, string, string> bought = (v, c, e) => throw new InvalidOperationException("boom");
        Action<LandVehicle, bool> menu = (v, open) => throw new InvalidOperationException("boom");
        BodyshopApi.Purchased += bought;
        BodyshopApi.MenuChanged += menu;
        try
        {
            Open();
            var seen = Do("shop.buy horn/bodyshop_twotone");
            Assert.True(Logged("[Api] a Purchased handler failed"));
            Assert.Contains("tuning: Shitbox horn bodyshop_twotone", seen);
            Assert.Contains("cash: -150", seen);
            Assert.Contains(seen, l => l.StartsWith("page: flash Two-Tone Horn installed."));
            Do("shop.close");
            Assert.True(Logged("[Api] a MenuChanged handler failed"));
            Assert.False(BodyshopApi.IsOpen);
        }
        finally { BodyshopApi.Purchased -= bought; BodyshopApi.MenuChanged -= menu; }
    }

    [Fact]
    public void LeavingTheWorldClosesTheMenuAndResetsItsStateAndComingBackBuildsItAgain()
    {
        // A nitro tank partly burnt, then the menu open with a purchase the host never answers,
        // a horn preview and nitro flames on the car.
        var id = World.Car.NetworkObject.ObjectId;
        ChassisApi.InstallPart(World.Car, "bodyshop_nitro");
        Do("getin", "drive 0.5 LeftControl", "getout");
        World.Car.Rb.velocity = Vector3.zero;
        Do("move 10.05 -18.7 75");
        Open();
        // Switching to client before buying leaves that purchase waiting for a host answer. The
        // nitro message received as passenger puts flames on the car.
        Do("shop.pick horn/bodyshop_twotone", "client", "shop.buy paint/metallic_red", "getin", $"net MRCO|nitro|{id}|1");
        Assert.Single(Named("bodyshop_horn_preview"));
        Assert.NotEmpty(Named("bodyshop_flame"));

        var seen = Do("scene Menu");
        Assert.False(BodyshopApi.IsOpen);
        Assert.Contains("page: unmounted marcosbodyshop", seen);
        Assert.True(Logged("[Pay] 1 purchase(s) never answered by the host before the scene changed."));
        Assert.Empty(Named("MarcosBodyshop_Menu"));
        Assert.Empty(Named("bodyshop_horn_preview"));
        try
        {
            // Away from the world a new bay is not marked; back in it, it is.
            BodyshopApi.AddBay(TowYard.Garage, new BodyshopBay { Id = "away", Center = new Vector3(-10f, 1.5f, -35f), Marked = true });
            Assert.Empty(Named("MarcosBodyshop_BayLine_away"));
            GameFixture.Log.Clear();
            Do("host", "scene Main");
            Assert.Equal(4, Named("MarcosBodyshop_BayLine_away").Count);
            // Marked on world load, and again when the tow yard adds its lot.
            Assert.Equal(2, GameFixture.Log.Count(l => l.Contains("[Bay] 2 bay(s) marked on the ground.")));
        }
        finally { BodyshopApi.Garage(TowYard.Garage).Bays.RemoveAll(b => b.Id == "away"); }
        Assert.Single(Named("bodyshop_radio"));

        // The old holder is forgotten: another player gets the garage.
        Do("player add p2 Bob", $"net MRCO|req.open|marco|p2|{World.Car.NetworkObject.ObjectId}");
        Assert.True(Logged("[Net] garage 'marco' given to Bob."));
        // A new car with the old one's id starts with a full tank.
        World.Car.NetworkObject.ObjectId = id;
        ChassisApi.InstallPart(World.Car, "bodyshop_nitro");
        GameFixture.Log.Clear();
        Do("getin");
        Assert.True(Logged($"[Nitro] driving net {id} with the Nitrous Kit, tank 100%"));
    }

    [Fact]
    public void L10nHeardAndRequirementsTranslateByTheirRules()
    {
        Assert.Null(L10n.T(null));
        Assert.Equal("Unknown {0} text", L10n.T("Unknown {0} text"));   // no arguments: not formatted
        Assert.Equal("Unknown 7 text", L10n.T("Unknown {0} text", 7));

        // The table is registered for whatever the current language is, so the checks below hold
        // in any system language. Finally restores German or an empty table.
        L10n.Register(L10n.Language, new Dictionary<string, string>
        {
            ["Paint"] = "Farbe", ["{0} fitted"] = "{0} drin", ["The price changed to {0}."] = "Preis jetzt {0}.",
            ["{0} is using the garage."] = "{0} hat sie.", ["The vehicle is gone."] = "Weg.", ["{0} is not installed."] = "{0} fehlt.",
        });
        try
        {
            Assert.Equal("Farbe", L10n.T("Paint"));
            // Lookup is by exact key, so lower-case 'paint' is not translated.
            Assert.Equal("paint", L10n.T("paint"));
            Assert.Equal("Horn drin", L10n.T("{0} fitted", "Horn"));

            // Heard turns null and empty into empty. A sentence with a {0} slot matches when its
            // text is filled in, and that text is carried over, such as 625 or a name of two
            // words. A missing period, an empty slot text or an unknown sentence leaves the input
            // unchanged.
            Assert.Equal("", Sync.Heard(null));
            Assert.Equal("", Sync.Heard(""));
            Assert.Equal("Weg.", Sync.Heard("The vehicle is gone."));
            Assert.Equal("Preis jetzt 625.", Sync.Heard("The price changed to 625."));
            Assert.Equal("The price changed to 625", Sync.Heard("The price changed to 625"));
            Assert.Equal("Bob Smith hat sie.", Sync.Heard("Bob Smith is using the garage."));
            Assert.Equal(" is using the garage.", Sync.Heard(" is using the garage."));
            Assert.Equal("A towed car carries no roof load.", Sync.Heard("A towed car carries no roof load."));

            // The mod's table wins over the built-in sentences.
            Assert.Equal("NoSuchMod fehlt.", Require.Installed("NoSuchMod", "1.0.0"));
        }
        finally
        {
            if (L10n.Language == "de") MarcosBodyshop.Localization.German.Register();
            else L10n.Register(L10n.Language, new Dictionary<string, string>());
        }

        // AddTranslations fills only keys the table lacks: the existing 'mine' stays, the missing
        // German sentence is added, and the unknown language 'xx' adds nothing.
        var table = new Dictionary<string, string> { ["{0} is not installed."] = "mine" };
        Require.AddTranslations("de", table);
        Assert.Equal("mine", table["{0} is not installed."]);
        Assert.Equal("{0} {1} oder neuer fehlt.", table["{0} {1} or newer is missing."]);
        var count = table.Count;
        Require.AddTranslations("xx", table);
        Assert.Equal(count, table.Count);
    }

    [Fact]
    public void TheRegistryReplacesRemovesAndGatesByItsRules()
    {
        // A garage: bays replace by id in any case; registering the id again replaces it whole.
        BodyshopApi.RegisterGarage(new BodyshopGarage { Id = "test_g" });
        Assert.True(BodyshopApi.AddBay("test_g", new BodyshopBay { Id = "b1" }));
        var b2 = new BodyshopBay { Id = "B1" };
        Assert.True(BodyshopApi.AddBay("TEST_G", b2));
        Assert.Same(b2, BodyshopApi.Garage("test_g").Bays.Single());
        Assert.False(BodyshopApi.AddBay("no_garage", new BodyshopBay { Id = "b" }));
        Assert.False(BodyshopApi.AddBay("test_g", new BodyshopBay()));
        BodyshopApi.RegisterGarage(new BodyshopGarage { Id = "Test_G", Name = "New" });
        Assert.Equal("New", BodyshopApi.Garage("test_g").Name);
        Assert.Empty(BodyshopApi.Garage("test_g").Bays);

        // Gates given before the category exists stay through a replace and a removal; the first
        // reason wins over the category's own lock, and a throwing gate is skipped.
        var v = World.Car;
        // Gates run in order. The throwing one is logged and skipped, the null one gives no
        // reason, and 'gated' wins over the category's own Locked reason.
        BodyshopApi.Gate("test_c", x => throw new InvalidOperationException("boom"));
        BodyshopApi.Gate("test_c", x => null);
        BodyshopApi.Gate("test_c", x => x == v ? "gated" : null);
        Func<LandVehicle, IEnumerable<BodyshopEntry>> none = x => new BodyshopEntry[0];
        var first = new BodyshopCategory { Id = "test_c", Entries = none, Locked = x => "own lock" };
        var second = new BodyshopCategory { Id = "TEST_C", Entries = none, Garage = "test_g", Locked = x => "own lock" };
        try
        {
            BodyshopApi.RegisterCategory(first);
            Assert.Equal("gated", Registry.StateOf(first, v));
            Assert.True(Logged("[Api] a gate of category 'test_c' failed - ignored: boom"));
            BodyshopApi.RegisterCategory(second);
            // A category without Entries is ignored, so second stays registered.
            BodyshopApi.RegisterCategory(new BodyshopCategory { Id = "test_c" });   // no Entries: ignored
            Assert.Same(second, BodyshopApi.Category("test_c"));
            Assert.Equal("gated", Registry.CategoriesFor("test_g", v).Single(s => s.Category == second).LockedReason);
            // second names garage test_g, so it is not offered in 'marco'. Setting AppliesTo to
            // false hides it even in its own garage.
            Assert.DoesNotContain(Registry.CategoriesFor("marco", v), s => s.Category == second);
            second.AppliesTo = x => false;
            Assert.DoesNotContain(Registry.CategoriesFor("test_g", v), s => s.Category == second);   // hidden

            Assert.True(BodyshopApi.RemoveCategory("Test_C"));
            Assert.Null(BodyshopApi.Category("test_c"));
            Assert.False(BodyshopApi.RemoveCategory("test_c"));
            Assert.False(BodyshopApi.RemoveCategory(null));
            // After removal and re-registration the category still reads 'gated', so gates are
            // kept apart from the category they name.
            BodyshopApi.RegisterCategory(first);
            Assert.Equal("gated", Registry.StateOf(first, v));
        }
        finally { BodyshopApi.RemoveCategory("test_c"); }
    }
}
