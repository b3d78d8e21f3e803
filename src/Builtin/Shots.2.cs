using MarcosBodyshop.Api;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// Camera shots framed on the vehicle's own bounds. They live here, and not in MarcosBodyshop.Api
/// with the rest of the camera, because they are not part of what the API offers: a mod that wants
/// to point the camera somewhere picks its own box, or uses a shot the game already has.
internal static class Shots
{
    /// The bounds of the vehicle in its own local space.
    private static void Box(LandVehicle v, out Vector3 c, out Vector3 half)
    {
        // Already in the vehicle's own local space: the mesh it was baked for can be grounded on
        // its wheels, so its centre and extents are not where its origin sits.
        var b = MarcosBodyshop.Shop.Session.LocalBox(v);
        // Centre and half-extents; the shots below scale these, so one shot fits any vehicle size.
        c = b.center; half = b.extents;
    }

    internal static CameraShot? Front(LandVehicle v)
    {
        // The bonnet, from above and a little offside.
        Box(v, out var c, out var e);
        // The x axis is negated, so a positive x factor sits on the side opposite the vehicle's
        // local +x.
        Vector3 p(float x, float y, float z) => c + new Vector3(-e.x * x, e.y * y, e.z * z);
        return CameraShot.Around(v, p(1.6f, 1.4f, 1.9f), p(0f, 0.3f, 0.6f), fov: 55f);
    }

    internal static CameraShot? Wheel(LandVehicle v)
    {
        // The arch the part being fitted sits in: pulled well back and swung offside a touch so
        // the wheel and the brake are visible together and the camera is not behind the rim.
        Box(v, out var c, out var e);
        // Target sits at the edge of the box on the negative-x side, below the centre and forward;
        // the eye is 2.2 half-widths further out.
        var target = c + new Vector3(-e.x * 1f, e.y * -0.55f, e.z * 0.6f);
        return CameraShot.Around(v, target + new Vector3(-e.x * 2.2f, e.y * 0.3f, e.z * 0.35f), target, fov: 50f);
    }

    internal static CameraShot? Rear(LandVehicle v)
    {
        Box(v, out var c, out var e);
        Vector3 p(float x, float y, float z) => c + new Vector3(-e.x * x, e.y * y, e.z * z);
        return CameraShot.Around(v, p(1.8f, 0.2f, -1.9f), p(0f, -0.2f, -0.3f), fov: 55f);
    }

    internal static CameraShot? Side(LandVehicle v)
    {
        // Wide for a paint job, which is judged by where the colour meets the metal.
        // Aimed a little below the belt, so the painted body has the room instead of the rocker panel.
        Box(v, out var c, out var e);
        // Backs away sideways by the half-width plus 2.3 half-lengths, so longer vehicles are shot
        // from further off.
        return CameraShot.Around(v, c + new Vector3(-e.x - e.z * 2.3f, e.y * 0.1f, 0f), c - new Vector3(0, e.y * 0.3f, 0), fov: 55f);
    }
}
