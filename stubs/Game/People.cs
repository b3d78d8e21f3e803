// Stand-in for the game's people (not the real game): players with their camera and stamina, NPCs, and Marco with
// his dialogue, his repaint check and his vehicle detector.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public string PlayerCode = "";
        public string PlayerName = "";
        public bool IsLocalPlayer;
        public LandVehicle CurrentVehicle;

        public static List<Player> PlayerList => new(UnityEngine.Object.FindObjectsOfType<Player>());

        public static Player Local
        {
            get
            {
                foreach (var p in UnityEngine.Object.FindObjectsOfType<Player>()) if (p.IsLocalPlayer) return p;
                return null;
            }
        }

        // Host: a player at a spot. The local one gets PlayerMovement and a camera child (Camera + PlayerCamera,
        // set as Camera.main). Remove a player with Object.Destroy(p.gameObject).
        public static Player Spawn(string code, string name, bool local, Vector3 at)
        {
            var go = new GameObject("Player_" + name);
            go.transform.position = at;
            var p = go.AddComponent<Player>();
            p.PlayerCode = code; p.PlayerName = name; p.IsLocalPlayer = local;
            if (!local) return p;
            go.AddComponent<PlayerMovement>();
            var cam = new GameObject("PlayerCamera");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            Camera.main = cam.AddComponent<Camera>();
            cam.AddComponent<PlayerCamera>();
            return p;
        }

        // Host: get into a car (as its driver or a passenger); the player rides in it.
        public void EnterVehicle(LandVehicle v, bool driver = true)
        {
            ExitVehicle();
            CurrentVehicle = v;
            v.Occupants.Add(this);
            if (driver) v.DriverPlayer = this;
            transform.SetParent(v.transform, false);
            transform.localPosition = new Vector3(-0.4f, 0.8f, 0f);
        }

        // Host: get out, beside the driver's door.
        public void ExitVehicle()
        {
            var v = CurrentVehicle;
            if (v == null) return;
            v.Occupants.Remove(this);
            if (v.DriverPlayer == this) v.DriverPlayer = null;
            CurrentVehicle = null;
            transform.SetParent(null, true);
            transform.position = v.transform.position - v.transform.right * 2f;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public enum ECameraMode { Normal, Vehicle }

        // Host: whether the transform and the field of view are overridden now.
        public bool TransformOverridden;
        public float FOVOverride;   // 0 when none
        Vector3 _homePos;
        Quaternion _homeRot;
        float _homeFov = 70f;

        Camera Cam => GetComponent<Camera>();

        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented)
        {
            if (!TransformOverridden) { _homePos = transform.localPosition; _homeRot = transform.localRotation; }
            TransformOverridden = true;
            transform.SetPositionAndRotation(worldPos, rot);
            EngineHost.Report(string.Format(CultureInfo.InvariantCulture, "camera: at ({0:F2}, {1:F2}, {2:F2})", worldPos.x, worldPos.y, worldPos.z));
        }

        public void StopTransformOverride(float lerpTime, bool reenableCameraLook, bool returnToOriginalRotation)
        {
            if (!TransformOverridden) return;
            TransformOverridden = false;
            transform.localPosition = _homePos;
            if (returnToOriginalRotation) transform.localRotation = _homeRot;
            EngineHost.Report("camera: back");
        }

        public void OverrideFOV(float fov, float lerpTime)
        {
            var cam = Cam;
            if (FOVOverride <= 0f && cam != null) _homeFov = cam.fieldOfView;
            FOVOverride = fov;
            if (cam != null) cam.fieldOfView = fov;
        }

        public void StopFOVOverride(float lerpTime)
        {
            if (FOVOverride <= 0f) return;
            FOVOverride = 0f;
            var cam = Cam;
            if (cam != null) cam.fieldOfView = _homeFov;
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public const float StaminaReserveMax = 100f;
        public float CurrentStaminaReserve = StaminaReserveMax;   // host may set it
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPCAvatar : MonoBehaviour { }

    public class NPC : MonoBehaviour
    {
        public NPCAvatar Avatar;
        public DialogueHandler DialogueHandler;
    }

    public static class NPCManager
    {
        public static List<NPC> NPCRegistry => new(UnityEngine.Object.FindObjectsOfType<NPC>());
    }
}

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Marco : NPC
    {
        public VehicleDetector VehicleDetector;

        // His own check: a car stands in his detector and nobody sits in it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RepaintVehicleValid(out string reason)
        {
            var v = VehicleDetector != null ? VehicleDetector.closestVehicle : null;
            reason = v == null ? "Vehicle must be parked inside the shop" : v.IsOccupied ? "Someone is in the vehicle" : string.Empty;
            return reason.Length == 0;
        }

        // The vanilla choice: his repaint menu, or he says why not.
        void Repaint()
        {
            if (!RepaintVehicleValid(out string reason)) { DialogueHandler.ShowWorldspaceDialogue_5s(reason); return; }
            var menu = VehicleModMenu.Instance;
            if (menu != null) menu.Open(VehicleDetector.closestVehicle);
        }

        // Host: Marco at a spot with his avatar, his dialogue (the vanilla repaint choice) and a detector box
        // (world centre and size, turned by yaw).
        public static Marco Spawn(Vector3 at, Vector3 detectorCenter, Vector3 detectorSize, float detectorYaw = 0f)
        {
            var go = new GameObject("Marco");
            go.transform.position = at;
            var m = go.AddComponent<Marco>();
            var avatar = new GameObject("Avatar");
            avatar.transform.SetParent(go.transform, false);
            m.Avatar = avatar.AddComponent<NPCAvatar>();
            var dlg = new GameObject("Dialogue");
            dlg.transform.SetParent(go.transform, false);
            m.DialogueHandler = dlg.AddComponent<DialogueHandler>();
            m.DialogueHandler.Speaker = "marco";
            var choice = new DialogueController.DialogueChoice { ChoiceText = "I'd like to repaint my vehicle" };
            choice.onChoosen.AddListener((Action)m.Repaint);
            dlg.AddComponent<DialogueController>().Choices.Add(choice);
            var det = new GameObject("VehicleDetector");
            det.transform.SetPositionAndRotation(detectorCenter, Quaternion.Euler(0f, detectorYaw, 0f));
            var box = det.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = detectorSize;
            m.VehicleDetector = det.AddComponent<VehicleDetector>();
            return m;
        }
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueHandler : MonoBehaviour
    {
        public string Speaker = "npc";

        public void ShowWorldspaceDialogue_5s(string text) => EngineHost.Report(Speaker + ": " + text);
    }

    public class DialogueController : MonoBehaviour
    {
        public class DialogueChoice
        {
            public string ChoiceText;
            public UnityEvent onChoosen = new();
        }

        public List<DialogueChoice> Choices = new();

        // Host: the player picks the choice with this text; false when there is none.
        public bool Choose(string text)
        {
            foreach (var c in Choices)
                if (c != null && c.ChoiceText == text) { c.onChoosen?.Invoke(); return true; }
            return false;
        }
    }
}
