using System;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Api;

/// <summary>
/// A spot the bodyshop may run a vehicle into.
/// </summary>
[WelteNia.SourceNotice(WelteNia.SourceNotice.Short)]
public sealed class BodyshopBay
{
    /// <summary>
    /// Identifies the bay. Nothing shown checks that it is unique.
    /// </summary>
    public string Id;

    /// <summary>The vehicle currently sitting on the bay, or null when it is free.</summary>
    public Func<LandVehicle> FindVehicle;

    /// <summary>
    /// Center and Yaw place the bay in the world.
    /// </summary>
    public Vector3 Center;
    public float Yaw;

    /// <summary>Footprint of the bay.</summary>
    public Vector3 Size = new Vector3(4f, 3f, 7f);

    /// <summary>
    /// Accepts, ParkAt and Camera all receive the vehicle being handled, so each can answer
    /// differently per vehicle.
    /// </summary>
    public Func<LandVehicle, bool> Accepts;
    public Func<LandVehicle, Transform> ParkAt;
    public Func<LandVehicle, CameraShot> Camera;

    /// <summary>
    /// A plain settable flag. No shown code reads or writes it.
    /// </summary>
    public bool Marked;
}
