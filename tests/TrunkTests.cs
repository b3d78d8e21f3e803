/*
 * Tests the roof-load trunk category: its price list, its camera, buying a tier, previewing
 * another and refusing a lower tier while an item sits in a slot that tier would remove. Load
 * finds the roof model by its MarcoTrunk_ name prefix and counts its meshes named Box, returning
 * null when no load is fitted.
 */
using System.Globalization;
using System.Linq;
using Example;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using MarcosBodyshop.Api;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class TrunkTests : GameTest
{
    public TrunkTests(GameFixture game) : base(game) { }

    /// <summary>The roof load on the yard car: its name and how many boxes it holds, or null.</summary>
    private static (string Name, Transform Parent, int Boxes)? Load()
    {
        var t = World.Car.GetComponentsInChildren<Transform>().FirstOrDefault(x => x.name.StartsWith("MarcoTrunk_"));
        return t == null ? null : (t.name, t.parent, t.GetComponentsInChildren<MeshFilter>().Count(f => f.sharedMesh?.name == "Box"));
    }

    [Fact]
    public void TierTwoBringsBoxesAndTenSlotsAndStockWaitsForTheExtraSlotsToEmpty()
    {
        Open();
        var seen = Do("shop.start", "shop.list trunk");
        var list = Answer(seen);
        foreach (var (id, price) in new[] { ("stock", 0), ("bodyshop_trunk_1", 1250), ("bodyshop_trunk_2", 2500), ("bodyshop_trunk_3", 4375) })
            Assert.Matches($"\"id\":\"{id}\",\"label\":\"[^\"]+\",\"price\":{price},", list);
        var eye = BodyshopApi.Category("trunk").Camera(World.Car).Value.Eye;
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "camera: at ({0:0.00}, {1:0.00}, {2:0.00})", eye.x, eye.y, eye.z), seen);

        seen = Do("shop.buy trunk/bodyshop_trunk_2");
        Assert.Contains("page: flash Box Stack installed. -$2,500", seen);
        // Tier 2 raises the car's storage from the stock 10 slots to 20.
        Assert.Equal(20, World.Car.Storage.SlotCount);
        var load = Load().Value;
        Assert.Equal("MarcoTrunk_2", load.Name);
        Assert.Same(World.Car.transform, load.Parent);
        Assert.True(load.Boxes > 0);

        // A previewed tier shows on the roof until the row is left.
        Do("shop.pick trunk/bodyshop_trunk_3");
        Assert.Equal("MarcoTrunk_3", Load()?.Name);
        // An empty entry id leaves the row, so the roof shows the fitted tier 2 again.
        Do("shop.pick trunk/");
        Assert.Equal("MarcoTrunk_2", Load()?.Name);

        // An item in an extra slot keeps the tier from going down.
        World.Car.Storage.ItemSlots[15].Item = "crate";
        World.Car.Storage.ItemSlots[15].Quantity = 1;
        Assert.Equal("Empty the extra trunk space first.", Answer(Do("shop.buy trunk/stock")));
        Assert.Equal("Empty the extra trunk space first.", Answer(Do("shop.buy trunk/bodyshop_trunk_1")));
        Assert.Equal(20, World.Car.Storage.SlotCount);

        World.Car.Storage.ItemSlots[15].Item = null;
        World.Car.Storage.ItemSlots[15].Quantity = 0;
        Assert.Contains("page: flash None installed.", Do("shop.buy trunk/stock"));
        Assert.Equal(10, World.Car.Storage.SlotCount);
        Assert.Null(Load());
        // Only the tier-2 purchase cost money: 20000 - 2500 = 17500. Going back to stock was free.
        Assert.Equal(20000f - 2500f, NetworkSingleton<MoneyManager>.Instance.cashBalance);
    }
}
