using System;
using System.Collections.Generic;
using Chassis.Api;
using Il2CppScheduleOne.Vehicles;

namespace MarcosBodyshop.Api;

/// <summary>
/// A workshop as the bodyshop panel sees it: a title, an icon, its own work area, a camera, and the
/// upgrades it offers.
/// </summary>
[WelteNia.SourceNotice(WelteNia.SourceNotice.Short)]
public sealed class BodyshopCategory
{
    public string Id;
    public string Label;

    /// <summary>
    /// Defaults to the "wrench" icon when none is given.
    /// </summary>
    public string Icon = "wrench";

    /// <summary>
    /// Sort key with a default of 1000, so entries that leave it unset share one value.
    /// </summary>
    public int Order = 1000;

    public string Garage;

    /// <summary>
    /// Each hook takes the vehicle, so the answer can differ per vehicle.
    /// </summary>
    public Func<LandVehicle, bool> AppliesTo;

    /// <summary>A reason it cannot be done right now, or null when it can.</summary>
    public Func<LandVehicle, string> Locked;

    public Func<LandVehicle, string> Note;

    /// <summary>
    /// May return null, since the result type is nullable.
    /// </summary>
    public Func<LandVehicle, CameraShot?> Camera;

    /// <summary>
    /// Entered and Left are a matched pair of hooks around time spent in this section.
    /// </summary>
    public Action<LandVehicle> Entered;
    public Action<LandVehicle> Left;
    public Func<LandVehicle, IEnumerable<BodyshopEntry>> Entries;
}
