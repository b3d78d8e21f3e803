// Stand-in for the game's vehicles (not the real game): cars with a Rigidbody driven by torque on their drive wheels,
// colours, lights, exhausts, a storage, parking, and the vehicle list.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;
using Colors = Il2CppScheduleOne.Vehicles.Modification.VehicleColors.VehicleColors;

namespace Il2CppScheduleOne.Vehicles
{
    // RearToKerb: the car faces the spot's forward with its rear on the spot; FrontToKerb: turned round, front on it.
    public enum EParkingAlignment { FrontToKerb, RearToKerb }

    public class LandVehicle : MonoBehaviour
    {
        public string vehicleCode = "car";
        public string vehicleName = "Car";
        public string VehicleCode => vehicleCode;
        public string VehicleName { [MethodImpl(MethodImplOptions.NoInlining)] get => vehicleName; }

        public NetworkObject NetworkObject = new();
        public Player DriverPlayer;
        public readonly List<Player> Occupants = new();
        public bool IsOccupied { get { Occupants.RemoveAll(p => p == null); return Occupants.Count > 0; } }
        public bool LocalPlayerIsDriver => DriverPlayer != null && DriverPlayer == Player.Local;

        public EVehicleColor OwnedColor = EVehicleColor.White;
        public VehicleLights lights;
        public VehicleStorage Storage = new();

        // Drive: per drive wheel, throttle x motorTorque(|km/h|) x diffGearing / drive wheels.
        public Rigidbody Rb;
        public readonly List<Wheel> driveWheels = new();
        public AnimationCurve motorTorque = new(new Keyframe(0f, 500f), new Keyframe(90f, 400f), new Keyframe(170f, 0f));
        public float diffGearing = 4f;
        public float currentThrottle;   // the local driver's comes from GameInput.VehicleDriveAxis; others' the host sets
        public bool HandbrakeApplied;

        public float Speed_Kmh => Rb != null ? Vector3.Dot(Rb.velocity, transform.forward) * 3.6f : 0f;

        public void SendOwnedColor(EVehicleColor color)
        {
            OwnedColor = color;
            ApplyColor(color);
        }

        public void ApplyOwnedColor() => ApplyColor(OwnedColor);

        public void ApplyColor(EVehicleColor color)
        {
            var lib = Colors.Instance;
            EngineHost.Report("paint: " + VehicleName + " " + (lib != null ? lib.GetColorName(color) : color.ToString()));
        }

        // The game's drive step: sets the drive torque on each drive wheel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyThrottle()
        {
            float torque = HandbrakeApplied || driveWheels.Count == 0 ? 0f
                : currentThrottle * motorTorque.Evaluate(Mathf.Abs(Speed_Kmh)) * diffGearing / driveWheels.Count;
            foreach (var w in driveWheels)
                if (w != null) w.motorTorque = torque;
        }

        // One frame of driving a driven car (EngineHost.Stepped): read the throttle, ApplyThrottle, then each grounded
        // drive wheel pushes the body by its torque over its radius.
        void Drive(float dt)
        {
            if (DriverPlayer == null)
            {
                currentThrottle = 0f;
                foreach (var w in driveWheels) if (w != null) w.motorTorque = 0f;
                return;
            }
            if (LocalPlayerIsDriver) currentThrottle = GameInput.IsTyping ? 0f : Mathf.Clamp(GameInput.VehicleDriveAxis, -1f, 1f);
            ApplyThrottle();
            float force = 0f;
            foreach (var w in driveWheels)
                if (w != null && w.isGrounded) force += w.motorTorque / w.radius;
            if (Rb != null && force != 0f) Rb.AddForce(transform.forward * force, ForceMode.Force);
        }

        static LandVehicle()
        {
            EngineHost.Stepped += dt =>
            {
                foreach (var v in UnityEngine.Object.FindObjectsOfType<LandVehicle>()) v.Drive(dt);
            };
        }

        // Where the car stands when parked on a spot, by its own box (the extent of its box colliders).
        public (Vector3, Quaternion) GetAlignmentTransform(Transform spot, EParkingAlignment alignment)
        {
            bool rear = alignment == EParkingAlignment.RearToKerb;
            Quaternion rot = rear ? spot.rotation : spot.rotation * Quaternion.Euler(0f, 180f, 0f);
            Extent(out float back, out float front);
            return (spot.position + rot * Vector3.forward * (rear ? -back : -front), rot);
        }

        public void AlignTo(Transform spot, EParkingAlignment alignment, bool network)
        {
            var (pos, rot) = GetAlignmentTransform(spot, alignment);
            transform.SetPositionAndRotation(pos, rot);
            if (Rb != null) { Rb.velocity = Vector3.zero; Rb.angularVelocity = Vector3.zero; }
        }

        // The car's rear and front along its forward axis, in its own space.
        void Extent(out float back, out float front)
        {
            back = 0f; front = 0f;
            foreach (var bc in GetComponentsInChildren<BoxCollider>())
            {
                if (bc.isTrigger) continue;
                for (int i = 0; i < 8; i++)
                {
                    var c = bc.center + Vector3.Scale(bc.size * 0.5f, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    float z = transform.InverseTransformPoint(bc.transform.TransformPoint(c)).z;
                    back = Mathf.Min(back, z); front = Mathf.Max(front, z);
                }
            }
        }

        // Host: a plain car, pivot on the ground under its middle, facing +z after yaw: a body cube (size), four wheels
        // (the rear two driven; they need ground under them to push), two headlights, one exhaust, a Rigidbody, storage slots.
        public static LandVehicle Create(string code, string name, Vector3 at, float yaw, Vector3 size, int slots = 10)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            var v = go.AddComponent<LandVehicle>();
            v.vehicleCode = code; v.vehicleName = name;
            v.Rb = go.AddComponent<Rigidbody>();
            v.Rb.mass = 1200f;
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.3f + size.y / 2f, 0f);
            body.transform.localScale = size;
            for (int i = 0; i < 4; i++)
            {
                var w = new GameObject(i < 2 ? "RearWheel" : "FrontWheel").AddComponent<Wheel>();
                w.transform.SetParent(go.transform, false);
                w.transform.localPosition = new Vector3((i % 2 == 0 ? -1f : 1f) * (size.x / 2f - 0.2f), w.radius, (i < 2 ? -1f : 1f) * (size.z / 2f - 0.8f));
                if (i < 2) v.driveWheels.Add(w);
            }
            v.lights = go.AddComponent<VehicleLights>();
            for (int i = 0; i < 2; i++)
            {
                var l = new GameObject("Headlight").AddComponent<Light>();
                l.transform.SetParent(go.transform, false);
                l.transform.localPosition = new Vector3((i == 0 ? -0.35f : 0.35f) * size.x, 0.9f, size.z / 2f);
                l.enabled = false;
                v.lights.headLights.Add(l);
            }
            var fx = new GameObject("FX").AddComponent<VehicleFX>();
            fx.transform.SetParent(go.transform, false);
            var pipe = new GameObject("Exhaust").transform;
            pipe.SetParent(fx.transform, false);
            pipe.localPosition = new Vector3(size.x * 0.3f, 0.35f, -size.z / 2f);
            fx.exhaustFX.Add(pipe);
            v.Storage.SlotCount = slots;
            return v;
        }
    }

    public class Wheel : MonoBehaviour
    {
        public float radius = 0.35f;
        public float motorTorque;

        // Ground (any collider but the car's own) within a hand's breadth under the tyre.
        public bool isGrounded
        {
            get
            {
                Transform car = transform;
                while (car.parent != null && car.GetComponent<LandVehicle>() == null) car = car.parent;
                foreach (var h in Physics.RaycastAll(transform.position, Vector3.down, radius + 0.05f, -1, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && !h.collider.transform.IsChildOf(car)) return true;
                return false;
            }
        }
    }

    public class VehicleLights : MonoBehaviour
    {
        public readonly List<Light> headLights = new();
        bool _on;

        public bool HeadlightsOn
        {
            get => _on;
            set
            {
                _on = value;
                foreach (var l in headLights) if (l != null) l.enabled = value;
                EngineHost.Report("lights: " + gameObject.name + " headlights " + (value ? "on" : "off"));
            }
        }
    }

    public class VehicleFX : MonoBehaviour
    {
        public readonly List<Transform> exhaustFX = new();   // the exhaust emitters
    }

    // The car's trunk: SlotCount grows or shrinks ItemSlots (kept from the front); a slot holds Quantity of Item.
    public class VehicleStorage
    {
        public readonly List<ItemSlot> ItemSlots = new();

        public int SlotCount
        {
            get => ItemSlots.Count;
            set
            {
                while (ItemSlots.Count < value) ItemSlots.Add(new ItemSlot());
                if (ItemSlots.Count > value) ItemSlots.RemoveRange(Math.Max(0, value), ItemSlots.Count - Math.Max(0, value));
            }
        }
    }

    public class ItemSlot
    {
        public string Item;   // null when empty
        public int Quantity;
    }

    // A trigger box (its BoxCollider) that sees the nearest car standing in it.
    public class VehicleDetector : MonoBehaviour
    {
        public LandVehicle closestVehicle
        {
            get
            {
                var box = GetComponent<BoxCollider>();
                var vm = VehicleManager.Instance;
                if (box == null || vm == null) return null;
                LandVehicle best = null;
                float bestD = float.MaxValue;
                foreach (var v in vm.AllVehicles)
                {
                    Vector3 p = transform.InverseTransformPoint(v.transform.position) - box.center;
                    Vector3 half = box.size * 0.5f;
                    if (Mathf.Abs(p.x) > half.x || Mathf.Abs(p.y) > half.y || Mathf.Abs(p.z) > half.z) continue;
                    float d = (v.transform.position - transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = v; }
                }
                return best;
            }
        }
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> AllVehicles => new(UnityEngine.Object.FindObjectsOfType<LandVehicle>());
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification
{
    public enum EVehicleColor { Black, DarkGrey, White, Red, DarkRed, Orange, Yellow, Green, Cyan, Blue, Purple, Custom }
}

namespace Il2CppScheduleOne.Vehicles.Modification.VehicleColors
{
    public class VehicleColors : Singleton<VehicleColors>
    {
        public class VehicleColorData
        {
            public EVehicleColor color;
            public string colorName;
            public Color32 UIColor;
        }

        public List<VehicleColorData> colorLibrary = new()
        {
            C(EVehicleColor.Black, "Black", 0x1E1E1E), C(EVehicleColor.DarkGrey, "Dark Grey", 0x4A4A4A),
            C(EVehicleColor.White, "White", 0xF0F0F0), C(EVehicleColor.Red, "Red", 0xC0392B),
            C(EVehicleColor.DarkRed, "Dark Red", 0x6E1A1A), C(EVehicleColor.Orange, "Orange", 0xE67E22),
            C(EVehicleColor.Yellow, "Yellow", 0xF1C40F), C(EVehicleColor.Green, "Green", 0x27AE60),
            C(EVehicleColor.Cyan, "Cyan", 0x1ABC9C), C(EVehicleColor.Blue, "Blue", 0x2E64C8),
            C(EVehicleColor.Purple, "Purple", 0x7D3C98), C(EVehicleColor.Custom, "Custom", 0xFFFFFF),
        };

        static VehicleColorData C(EVehicleColor c, string name, int rgb) => new()
        {
            color = c, colorName = name,
            UIColor = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255),
        };

        public string GetColorName(EVehicleColor c)
        {
            foreach (var d in colorLibrary) if (d.color == c) return d.colorName;
            return c.ToString();
        }
    }
}
