/*
 * Tests browsing the bodyshop menu. After Open, each test sends text commands through Do and
 * checks the reply, either through Answer or parsed as JSON, along with the side-effect lines Do
 * returns, such as tuning, light and camera lines. The tests cover the root and category lists
 * with their prices, notes, locks and stat bars; previews that set tuning until leaving; the
 * free-view camera that mirrors, moves in or fades what blocks it; the turn that keeps the car
 * beside the menu; and a registered category's Entered and Left hooks. Tests that change
 * Screen.width or register a category restore them in finally blocks.
 */
using System.Linq;
using System.Text.Json;
using Chassis.Api;
using Example;
using Il2CppScheduleOne.PlayerScripts;
using MarcosBodyshop.Api;
using MarcosBodyshop.Builtin;
using MarcosBodyshop.Shop;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Browsing the menu: lists, previews and the camera (job 4).</summary>
public sealed class BrowseTests : GameTest
{
    public BrowseTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Parses the answer to one command as a JSON root. JsonDocument.Parse throws on an empty or
    /// non-JSON answer, so use this only where JSON is expected.
    /// </summary>
    private static JsonElement Json(string call) => JsonDocument.Parse(Answer(Do(call))).RootElement;
    /// <summary>
    /// Single throws unless exactly one item has the id, so a duplicated or missing id fails the
    /// test here.
    /// </summary>
    private static JsonElement Item(JsonElement list, string id) => list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == id);
    /// <summary>
    /// Reads one of the numeric arrays an item carries, such as "now" or "then", as floats.
    /// </summary>
    private static float[] Bars(JsonElement item, string which) => item.GetProperty(which).EnumerateArray().Select(b => b.GetSingle()).ToArray();
    private static Transform Cam => Object.FindObjectOfType<PlayerCamera>().transform;
    /// <summary>
    /// Heading about the vertical axis in degrees, where +z gives 0 and +x gives 90, e.g. (1, 0, 0)
    /// gives Atan2(1, 0) = 90.
    /// </summary>
    private static float Yaw(Vector3 d) => (float)System.Math.Atan2(d.x, d.z) * Mathf.Rad2Deg;

    [Fact]
    public void ABrowseStartsListsPreviewsAndLeaves()
    {
        Open();
        var root = Json("shop.start");
        Assert.Equal("Marco's Bodyshop", root.GetProperty("garage").GetString());
        Assert.Equal("Shitbox", root.GetProperty("vehicle").GetString());
        Assert.Equal(20000, root.GetProperty("cash").GetInt32());
        Assert.Equal("Browse", root.GetProperty("text").GetProperty("Browse").GetString());
        Assert.Equal("White", Item(root, "paint").GetProperty("note").GetString());

        var paint = Json("shop.list paint");
        var black = Item(paint, "factory_black");
        Assert.Equal(120, black.GetProperty("price").GetInt32());   // the settings' price
        Assert.Equal("Factory", black.GetProperty("group").GetString());
        Assert.Equal("#1E1E1E", black.GetProperty("swatch").GetString());
        Assert.True(Item(paint, "factory_white").GetProperty("installed").GetBoolean());
        // A list for an unknown category gives an empty answer rather than an empty JSON list.
        Assert.Equal("", Answer(Do("shop.list nothing")));

        var seen = Do("shop.pick paint/metallic_red");
        Assert.Contains("tuning: Shitbox paint C8312B,metallic", seen);
        Assert.Contains(seen, l => l.StartsWith("camera: at"));
        // A pick with nothing after the slash sends the previewed paint back to stock.
        Assert.Contains("tuning: Shitbox paint stock", Do("shop.pick paint/"));

        // Xenon puts the headlights on while it is previewed; leaving ends the preview.
        Json("shop.list looks");
        Assert.Contains("lights: Shitbox headlights on", Do("shop.pick looks/xenon_blue"));
        // The eye position before leaving, so the test can show that leaving moves the camera.
        var eye = Cam.position;
        seen = Do("shop.leave");
        Assert.Contains("lights: Shitbox headlights off", seen);
        Assert.Contains("tuning: Shitbox xenon stock", seen);
        Assert.NotEqual(eye, Cam.position);

        // These commands are echoed to the page as "page:" lines.
        Assert.Contains("page: key up", Do("key up"));
        Assert.Contains("page: cash 500", Do("cash 500"));
    }

    [Fact]
    public void CategoriesAreHiddenLockedOrOpenInTheirOrderWithTheirNotes()
    {
        Open();
        // With engine_2 fitted, the engine row's note becomes that part's label.
        ChassisApi.InstallPart(World.Car, "engine_2");
        var ids = Json("shop.start").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()).ToList();
        Assert.Equal(new[] { "paint", "looks", "horn", "engine", "brakes", "transmission", "suspension", "turbo", "tyres", "steering", "weight", "booster", "trunk" }, ids);
        var root = Json("shop.start");
        Assert.Equal("Engine Tune 2", Item(root, "engine").GetProperty("note").GetString());
        Assert.Equal("None", Item(root, "trunk").GetProperty("note").GetString());

        // AppliesTo: a second paint only on a car with a second paint target. Gate: the tow yard's.
        ChassisApi.SetPaintTargets(World.Car, false, true);
        ChassisApi.SetTuning(World.Car, "towyard.flag", "orange");
        root = Json("shop.start");
        // The second paint appears at index 1, directly after paint.
        Assert.Equal("paint2", root.GetProperty("items")[1].GetProperty("id").GetString());
        var trunk = Item(root, "trunk");
        Assert.Equal("A towed car carries no roof load.", trunk.GetProperty("locked").GetString());
        // A locked row carries its reason in "locked" and has no note.
        Assert.False(trunk.TryGetProperty("note", out _));
        Assert.DoesNotContain(root.GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetString() == "towyard_flag");
    }

    [Fact]
    public void TheBarsShowTheCarNowAndWithEachPartSwappedIn()
    {
        Open();
        ChassisApi.InstallPart(World.Car, "engine_2");          // torque 1.2
        ChassisApi.InstallPart(World.Car, "bodyshop_weight_1"); // mass 0.9
        ChassisApi.InstallPart(World.Car, "brakes_3");          // brake 1.45
        var engine = Json("shop.list engine");
        // Expected bars with these parts: 0.45, 0.45 + (1.2 / 0.9 - 1) * 1.2 = 0.85, 0.45 + 0.45 *
        // 0.9 = 0.855, and 0.45.
        var now = new[] { 0.45f, 0.45f + (1.2f / 0.9f - 1f) * 1.2f, 0.45f + 0.45f * 0.9f, 0.45f };
        // The stock row's "now" matches engine_2's "then" because engine_2 is the fitted part.
        Assert.Equal(now, Bars(Item(engine, "stock"), "now"), new Close());
        Assert.Equal(now, Bars(Item(engine, "engine_2"), "then"), new Close());
        // engine_1 gives 0.45 + (1.1 / 0.9 - 1) * 1.2 ≈ 0.717 and stock gives ≈ 0.583, compared to
        // 3 decimal places.
        Assert.Equal(0.45f + (1.1f / 0.9f - 1f) * 1.2f, Bars(Item(engine, "engine_1"), "then")[1], 3);
        Assert.Equal(0.45f + (1f / 0.9f - 1f) * 1.2f, Bars(Item(engine, "stock"), "then")[1], 3);
        Assert.Equal(625, Item(engine, "engine_1").GetProperty("price").GetInt32());  // 1.0.x price moved
        // Clamped at 1 and at 0.05.
        var bars = Prices.Bars(new TuningStats { Gearing = 2f, Brake = 0.2f });
        Assert.Equal(new[] { 1f, 0.45f, 0.05f, 0.45f }, bars, new Close());
    }

    [Fact]
    public void FreeViewMirrorsMovesInFallsBackOrKeepsAShotAndCutawayFadesWhatStillBlocks()
    {
        Open();
        var car = World.Car;
        // A shot 4 units out along the car's local x and 1 up, aimed at the car with a field of
        // view of 55. Nothing blocks it, so FreeView returns the same eye.
        var open = new CameraShot(car.transform.TransformPoint(new Vector3(4f, 1f, 0f)), car.transform.position, 55f);
        Assert.Equal(open.Eye, Session.FreeView(car, open).Eye);
        // The yard wall stands on the car's left: the side shot is shown from the right.
        var side = Shots.Side(car).Value;
        var mirrored = Session.FreeView(car, side);
        // The mirrored eye sits at the opposite local x, with its sign flipped, to 3 decimals.
        Assert.Equal(-car.transform.InverseTransformPoint(side.Eye).x, car.transform.InverseTransformPoint(mirrored.Eye).x, 3);

        // The car's front to the wall: both sides blocked, the eye moves in with a wider view.
        Do("move 11.875 -18.21 150");
        var front = Shots.Front(car).Value;
        var close = Session.FreeView(car, front);
        var far = (front.Eye - front.Target).magnitude;
        var near = (close.Eye - close.Target).magnitude;
        Assert.True(near < far - 0.5f);
        Assert.Equal(front.Target, close.Target);
        // The view widens so the half-width seen at the target stays the same: tan(27.5°) ≈ 0.52
        // times the old distance equals tan(half the new fov) times the new one. Halving the
        // distance would need tan ≈ 1.04, a fov of about 92°.
        Assert.Equal(Mathf.Tan(27.5f * Mathf.Deg2Rad) * far, Mathf.Tan(close.Fov * 0.5f * Mathf.Deg2Rad) * near, 3);
        // No hit named Yard wall remains between the target and the new eye.
        Assert.DoesNotContain(Physics.RaycastAll(close.Target, close.Eye - close.Target, near), h => h.collider.name == "Yard wall");

        // Closer still: no room before the wall; the bay's shot takes over, or the shot stays and the wall fades.
        Do("move 12.225 -18.82 150");
        front = Shots.Front(car).Value;
        // When a fallback shot is passed, its eye is used. Without one, the front shot is kept
        // unchanged.
        Assert.Equal(open.Eye, Session.FreeView(car, front, open).Eye);
        Assert.Equal(front.Eye, Session.FreeView(car, front).Eye);
        var wall = GameObject.Find("Yard wall").GetComponent<MeshRenderer>();
        // The wall's own material is kept so the test can check that closing restores this same
        // instance.
        var own = wall.sharedMaterials[0];
        Do("shop.list engine");
        Assert.True(Logged("the shot stays, the blockers fade"));
        // While the shot stays, the wall renders with the cutaway material at alpha 0.08.
        Assert.Equal("MarcosBodyshop_Cutaway", wall.sharedMaterials[0].name);
        Assert.Equal(0.08f, wall.sharedMaterials[0].GetColor("_BaseColor").a, 3);
        Do("shop.close");
        Assert.Same(own, wall.sharedMaterials[0]);
    }

    [Fact]
    public void TheCarIsTurnedBesideTheMenuAndPicksSplitAtTheFirstSlashAndLeavingRunsLeft()
    {
        Open();
        var target = Session.Bounds(World.Car).center;
        // Horizontal angle from the camera's forward to the car's bounds centre.
        float Turn() => Yaw(target - Cam.position) - Yaw(Cam.forward);
        // 596 of 1080 page pixels cover the left: the car sits in the middle of the rest, to the right.
        Assert.Equal(Mathf.Atan(596f / 1080f * Mathf.Tan(30f * Mathf.Deg2Rad)) * Mathf.Rad2Deg, Turn(), 2);
        // The finally block puts the width back to 1920, so other tests see the usual screen.
        try
        {
            Screen.width = 500;   // narrower than the menu: the whole width
            Do("shop.leave");
            // At a width of 500: atan(tan 30° * 500 / 1080) ≈ 15.0°.
            Assert.Equal(Mathf.Atan(Mathf.Tan(30f * Mathf.Deg2Rad) * 500f / 1080f) * Mathf.Rad2Deg, Turn(), 2);
            Screen.width = 0;     // not known yet: no turn
            Do("shop.leave");
            Assert.Equal(0f, Turn(), 2);
        }
        finally { Screen.width = 1920; }

        // A category without an entry answers "ok". A second slash or an unknown category answers
        // empty.
        Assert.Equal("ok", Answer(Do("shop.pick paint")));
        Assert.Equal("", Answer(Do("shop.pick paint/metallic_red/x")));
        Assert.Equal("", Answer(Do("shop.pick nothing/red")));

        int entered = 0, left = 0;
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "test_left", Entries = v => new[] { new BodyshopEntry { Id = "a" } },
            Entered = v => entered++, Left = v => left++,
        });
        // RemoveCategory runs in finally so the test category does not stay registered for other
        // tests.
        try
        {
            Do("shop.list test_left", "shop.list test_left");
            // Listing the same category twice enters it only once.
            Assert.Equal((1, 0), (entered, left));
            Do("shop.leave");
            Assert.Equal((1, 1), (entered, left));
            // Switching to another category, leaving and closing each call Left once.
            Do("shop.list test_left", "shop.list paint");
            Assert.Equal((2, 2), (entered, left));
            Do("shop.list test_left", "shop.close");
            Assert.Equal((3, 3), (entered, left));
        }
        finally { BodyshopApi.RemoveCategory("test_left"); }
    }

    /// <summary>
    /// Float comparer with a tolerance of 0.001. GetHashCode is constant, so every comparison goes
    /// through Equals.
    /// </summary>
    private sealed class Close : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.001f;
        public int GetHashCode(float f) => 0;
    }
}
