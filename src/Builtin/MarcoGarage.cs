using System;
using WelteNia.Localization;
using HarmonyLib;
using MarcosBodyshop.Api;
using MarcosBodyshop.Shop;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Builtin
{
    /// <summary>
    /// Marco's garage: two bays, the hall at his vanilla repaint spot and the yard beside it. His repaint
    /// dialogue choice opens the bodyshop instead.
    /// </summary>
    internal static class MarcoGarage
    {
        /// <summary>
        /// Matched exactly against the game's own choice text, so a changed vanilla string leaves
        /// the choice unreplaced.
        /// </summary>
        const string VanillaChoice = "I'd like to repaint my vehicle";

        static string ChoiceText { get { return L10n.T("Pimp my ride"); } }

        // the yard: its middle and size in world space.
        internal static readonly Vector3 YardCenter = new Vector3(10.05f, 1.6f, -18.7f);
        internal static readonly Vector3 YardSize = new Vector3(9.5f, 5f, 16f);
        // where the yard parks its car, on the flat (x, z), and the way it faces.
        internal static Vector2 YardParkSpot = new Vector2(11.72f, -18f);
        /// <summary>
        /// Not readonly, unlike the yard box, so the park spot and yaw can be changed at runtime;
        /// the log below reports them.
        /// </summary>
        internal static float YardParkYaw = 240f;

        // the yard bay's yaw.
        internal const float YardYaw = 75f;

        static Transform _yardPark;
        static Marco _marco;
        static bool _choiceReplaced;
        static float _nextTry;

        internal static void Register()
        {
            BodyshopApi.RegisterGarage(new BodyshopGarage
            {
                Id = "marco",
                Name = "Marco's Bodyshop",
                Bays =
                {
                    new BodyshopBay
                    {
                        // The hall bay has no box of its own: it takes whatever car Marco's
                        // detector sees and parks at the vanilla menu's spot.
                        Id = "hall",
                        FindVehicle = () => Marco()?.VehicleDetector?.closestVehicle,
                        ParkAt = _ => ModMenu()?.VehiclePosition,
                        Camera = HallShot,
                    },
                    new BodyshopBay
                    {
                        Id = "yard",
                        Center = YardCenter,
                        Size = YardSize,
                        Yaw = YardYaw,
                        ParkAt = YardParkAt,
                    },
                },
            });

            // Marco thanks the buyer for every part bought at his garage.
            BodyshopApi.Purchased += (v, cat, entry) =>
            {
                // Only purchases in a session at this garage get his line, not those at any other
                // registered garage.
                if (Session.Garage != "marco") return;
                try { Marco()?.DialogueHandler?.ShowWorldspaceDialogue_5s(L10n.T("Thanks buddy")); }
                catch (Exception e) { Core.Log.Warning("[Marco] his thank-you line failed: " + e.Message); }
            };
        }

        static CameraShot HallShot(LandVehicle v)
        {
            Transform at = ModMenu()?.CameraPosition;
            // the hall uses the vanilla mod menu's camera spot if there is one, the default shot if not.
            return at == null ? Session.DefaultShot(v) : new CameraShot(at.position, Session.Bounds(v).center, 60f);
        }

        /// <summary>
        /// Where the yard parks its car: the vehicle's middle on the yard spot, turned to the yard yaw,
        /// on the ground below it, then moved by the vehicle's own alignment offset.
        /// </summary>
        static Transform YardParkAt(LandVehicle v)
        {
            // One shared transform is reused for every park; the caller gets the same object each
            // time.
            if (_yardPark == null) _yardPark = new GameObject("MarcosBodyshop_YardPark").transform;

            Quaternion rot = Quaternion.Euler(0f, YardParkYaw, 0f);
            Vector3 c = Session.LocalBox(v).center;
            c.y = 0f; // only the flat way round
            // Subtracting the rotated box centre puts the vehicle's middle, not its pivot, on the
            // yard spot.
            Vector3 at = new Vector3(YardParkSpot.x, 0f, YardParkSpot.y) - rot * c;
            at.y = GroundY(at, v);
            _yardPark.SetPositionAndRotation(at, rot);

            // the vehicle's own alignment offset, on the flat only
            Vector3 frame = v.GetAlignmentTransform(_yardPark, EParkingAlignment.RearToKerb).Item1;
            // The alignment frame lands off the spot by this much on the flat; moving the
            // transform back by it cancels that, and the height keeps the ground value.
            Vector3 off = frame - at;
            off.y = 0f;
            _yardPark.position = at - off;
            Core.Log.Msg("[Marco] " + v.VehicleName + " parked in the yard: middle at (" + YardParkSpot.x.ToString("F2") + ", " + YardParkSpot.y.ToString("F2") + "), yaw " + YardParkYaw.ToString("F0") + ", ground " + at.y.ToString("F2") + ".");
            return _yardPark;
        }

        static float GroundY(Vector3 at, LandVehicle v)
        {
            // Cast from 3 above down 6, so ground within 3 either side of the spot counts; the
            // highest hit wins.
            var hits = Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore);
            float ground = float.NegativeInfinity;
            foreach (RaycastHit h in hits)
            {
                // The car's own colliders are skipped, or its body would be taken as the ground.
                if (h.collider == null || h.collider.transform.IsChildOf(v.transform)) continue;
                if (h.point.y > ground) ground = h.point.y;
            }
            if (float.IsNegativeInfinity(ground))
            {
                Core.Log.Warning("[Marco] no ground under the yard spot - the vehicle keeps its height.");
                return v.transform.position.y;
            }
            return ground;
        }

        static VehicleModMenu ModMenu()
        {
            return Singleton<VehicleModMenu>.InstanceExists ? Singleton<VehicleModMenu>.Instance : null;
        }

        internal static Marco Marco()
        {
            // Cached until WorldLeft clears it; a destroyed Unity object compares equal to null,
            // so a lost Marco is searched for again.
            if (_marco != null) return _marco;
            var found = UnityEngine.Object.FindObjectsOfType<Marco>();
            _marco = found != null && found.Length > 0 ? found[0] : null;
            return _marco;
        }

        internal static void WorldLeft()
        {
            _marco = null;
            _choiceReplaced = false;
            // Reset so the next world replaces the choice again, since its dialogue is a fresh
            // copy.
            _nextTry = 0f;
        }

        /// <summary>
        /// Replaces Marco's repaint choice with the bodyshop one, trying every two seconds until his
        /// dialogue has been looked at.
        /// </summary>
        internal static void Tick()
        {
            if (_choiceReplaced || Time.unscaledTime < _nextTry) return;
            // The scan runs at most every two seconds of unscaled time, so a paused game still
            // retries.
            _nextTry = Time.unscaledTime + 2f;

            Marco marco = Marco();
            if (marco == null) return;
            try
            {
                DialogueController dc = marco.DialogueHandler?.GetComponent<DialogueController>();
                if (dc == null) { Core.Log.Warning("[Marco] Marco has no dialogue controller yet."); return; }

                var choices = dc.Choices;
                for (int i = 0; i < choices.Count; i++)
                {
                    DialogueController.DialogueChoice ch = choices[i];
                    if (ch == null) continue;
                    // The replaced text is matched too, so a choice already converted is re-wired
                    // instead of reported missing.
                    if (ch.ChoiceText != VanillaChoice && ch.ChoiceText != ChoiceText) continue;

                    ch.ChoiceText = ChoiceText;
                    // A new event drops the vanilla listeners, so choosing it no longer starts the
                    // repaint.
                    ch.onChoosen = new UnityEngine.Events.UnityEvent();
                    ch.onChoosen.AddListener((System.Action)OnChosen);
                    _choiceReplaced = true;
                    Core.Log.Msg("[Marco] repaint choice replaced by '" + ChoiceText + "'.");
                    return;
                }
                Core.Log.Error("[Marco] Marco has no '" + VanillaChoice + "' choice - the bodyshop cannot be opened from his dialogue.");
                // Set even on a miss so the error is logged once, not every two seconds.
                _choiceReplaced = true; // looked at the graph and there is nothing to replace - stop looking
            }
            catch (Exception e) { Core.Log.Error("[Marco] replacing the repaint choice failed: " + e); }
        }

        static void OnChosen()
        {
            // On failure the reason is spoken by Marco so the player learns why nothing opened.
            if (BodyshopApi.Open("marco", out string reason)) return;

            Core.Log.Msg("[Marco] the bodyshop did not open: " + reason);
            try { Marco()?.DialogueHandler?.ShowWorldspaceDialogue_5s(reason); }
            catch (Exception e) { Core.Log.Warning("[Marco] his answer line failed: " + e.Message); }
        }

        /// <summary>
        /// Marco's repaint check asks the bodyshop whether a vehicle stands in one of his bays.
        /// </summary>
        [HarmonyPatch(typeof(Marco), "RepaintVehicleValid")]
        internal static class ValidPatch
        {
            static bool Prefix(ref string __0, ref bool __result)
            {
                try
                {
                    string reason;
                    LandVehicle v = Registry.VehicleIn("marco", out reason, out _);
                    __result = v != null;
                    // The out text is what Marco says when the check fails; null is replaced
                    // because he would speak it.
                    __0 = reason ?? string.Empty; // the text Marco shows when there is no vehicle
                    // Returning false skips the vanilla check entirely; an exception falls back to
                    // it instead.
                    return false;
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Marco] the repaint check failed - vanilla decides: " + e.Message);
                    return true;
                }
            }
        }
    }
}
