using Chassis.Api;
using MarcosBodyshop.Api;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Example.TowYard), "TowYard", "1.0.0", "Example")]

namespace Example;

/// <summary>
/// Another mod extending the bodyshop through BodyshopApi, loaded after it: a garage with a marked bay of
/// its own, a category with one entry, a gate on Marco's trunk, and the two events.
/// </summary>
public sealed class TowYard : MelonMod
{
    public const string Garage = "towyard";

    public override void OnInitializeMelon()
    {
        BodyshopApi.RegisterGarage(new BodyshopGarage { Id = Garage, Name = "Tow Yard" });
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "towyard_flag", Label = "Tow Flag", Garage = Garage, Note = v => Flagged(v) ? "Flagged" : "None",
            Entries = v => new[]
            {
                new BodyshopEntry
                {
                    Id = "flag", Label = "Orange Flag", Text = "Marks a towed car.", Price = 50,
                    Installed = Flagged,
                    Apply = x => ChassisApi.SetTuning(x, "towyard.flag", "orange") ? null : "The flag did not fit.",
                },
            },
        });
        BodyshopApi.Gate("trunk", v => Flagged(v) ? "A towed car carries no roof load." : null);
        BodyshopApi.Purchased += (v, cat, entry) => LoggerInstance.Msg($"purchased {cat}/{entry} on {v.VehicleName}");
        BodyshopApi.MenuChanged += (v, open) => LoggerInstance.Msg($"menu {(open ? "open" : "closed")} on {v?.VehicleName}");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // The lot is added with the world, so the bodyshop marks it on the ground when it comes.
        if (sceneName == "Main")
            BodyshopApi.AddBay(Garage, new BodyshopBay
            {
                Id = "lot", Center = new Vector3(-10f, 1.5f, -20f), Size = new Vector3(4f, 3f, 7f), Yaw = 90f, Marked = true,
            });
    }

    private static bool Flagged(Il2CppScheduleOne.Vehicles.LandVehicle v) => ChassisApi.GetTuning(v, "towyard.flag") != null;
}
