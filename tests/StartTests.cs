/*
 * Checks what loading the mod sets up: four Harmony-patched methods, the 'marco' garage with its
 * hall and yard bays, and the seven built-in categories. The two RPC methods are matched by name
 * prefix only.
 */
using System.Linq;
using MarcosBodyshop.Api;
using MelonLoader;
using Xunit;

namespace Tests;

public sealed class StartTests : GameTest
{
    public StartTests(GameFixture game) : base(game) { }

    [Fact]
    public void TheLoadedModRegistersItsGarageAndCataloguesAndPatchesItsFourTargets()
    {
        var core = MelonBase.RegisteredMelons.OfType<MarcosBodyshop.Core>().Single();
        var patched = core.HarmonyInstance.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n).ToList();
        Assert.Equal(4, patched.Count);
        Assert.Contains("ApplyThrottle", patched);
        Assert.Contains("RepaintVehicleValid", patched);
        Assert.Contains(patched, n => n.StartsWith("RpcLogic___SendQuestState"));
        Assert.Contains(patched, n => n.StartsWith("RpcLogic___ReceiveQuestState"));

        Assert.Equal(new[] { "hall", "yard" }, BodyshopApi.Garage("marco").Bays.Select(b => b.Id));
        foreach (var id in new[] { "paint", "paint2", "looks", "horn", "engine", "booster", "trunk" })
            Assert.NotNull(BodyshopApi.Category(id));
    }
}
