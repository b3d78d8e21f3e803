using UnityEngine;
using Il2CppScheduleOne.Vehicles;

namespace MarcosBodyshop.Api;

/// A planned camera position for the workshop, used as-is.
/// <param name="eye">Position camera should start from</param>
/// <param name="target">Where the camera should look</param>
/// <param name="fov">Field of view for the camera</param>
public struct CameraShot(Vector3 eye, Vector3 target, float fov = 0f)
{
    public Vector3 Eye = eye;
    public Vector3 Target = target;
    /// <summary>
    /// The default of zero is passed through as is.
    /// </summary>
    public float Fov = fov;

    /// A shot given in the vehicle's own local space.
    public static CameraShot Around(LandVehicle vehicle, Vector3 localEye, Vector3 localTarget, float fov = 0)
    {
        var t = vehicle.transform;
        // Turns both points to world space at call time, so the shot goes stale if the vehicle
        // then moves.
        return new CameraShot(t.TransformPoint(localEye), t.TransformPoint(localTarget), fov);
    }
}
