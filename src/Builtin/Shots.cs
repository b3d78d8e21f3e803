using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// Camera positions and targets are in the vehicle's own frame and scaled by its half extents, so
/// they follow its size. Negative X is the left side.
/// </summary>
internal static class Shots
{
    /// <summary>The vehicle's bounds in its own frame.</summary>
    private static void Box(LandVehicle v, out Vector3 c, out Vector3 half)
    {
        Bounds b = Shop.Session.LocalBox(v);
        c = b.center;
        half = b.extents;
    }

    /// <summary>From ahead and to the left, looking at the front of the vehicle.</summary>
    internal static CameraShot? Front(LandVehicle v)
    {
        Box(v, out Vector3 c, out Vector3 e);
        return CameraShot.Around(v, c + new Vector3(-e.x * 1.6f, e.y * 1.4f, e.z * 1.9f),
            c + new Vector3(0f, e.y * 0.3f, e.z * 0.6f), 55f);
    }

    /// <summary>Low beside the front wheel on the left side.</summary>
    internal static CameraShot? Wheel(LandVehicle v)
    {
        Box(v, out Vector3 c, out Vector3 e);
        // The front-left wheel is estimated from the box: on the left face, 55% of the way down
        // and 60% toward the front.
        Vector3 wheel = c + new Vector3(-e.x, -e.y * 0.55f, e.z * 0.6f);
        return CameraShot.Around(v, wheel + new Vector3(-e.x * 2.2f, e.y * 0.3f, e.z * 0.35f), wheel, 50f);
    }

    /// <summary>From behind and to the left, looking at the rear of the vehicle.</summary>
    internal static CameraShot? Rear(LandVehicle v)
    {
        Box(v, out Vector3 c, out Vector3 e);
        return CameraShot.Around(v, c + new Vector3(-e.x * 1.8f, e.y * 0.2f, -e.z * 1.9f),
            c + new Vector3(0f, -e.y * 0.2f, -e.z * 0.3f), 55f);
    }

    /// <summary>From high behind and to the left, looking down onto the roof.</summary>
    internal static CameraShot? Roof(LandVehicle v)
    {
        Box(v, out Vector3 c, out Vector3 e);
        return CameraShot.Around(v, c + new Vector3(-e.x * 1.9f, e.y * 2.6f, -e.z * 1.5f),
            c + new Vector3(0f, e.y * 0.7f, 0f), 55f);
    }

    /// <summary>Straight from the left side.</summary>
    internal static CameraShot? Side(LandVehicle v)
    {
        Box(v, out Vector3 c, out Vector3 e);
        // The distance grows with the vehicle's length as well as its width, so the camera moves
        // further out for longer vehicles.
        return CameraShot.Around(v, c + new Vector3(-e.x - e.z * 2.3f, e.y * 0.1f, 0f),
            c + new Vector3(0f, -e.y * 0.3f, 0f), 55f);
    }
}
