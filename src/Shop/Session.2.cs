using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using WelteNia.Localization;
using Chassis.Api;
using Il2CppInterop.Runtime;
using MarcosBodyshop.Api;
using MarcosBodyshop.Net;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Sideload.Api;
using Il2CppScheduleOne.State;

namespace MarcosBodyshop.Shop
{
    // ============================================================
    // THE MENU. Not a page: a mode of the game. Entering it freezes
    // the player through the game's own UI state, drives the camera
    // from the entry, the category or the bay, and unlocks the cursor.
    //
    // One menu at a time.
    // ============================================================

    internal static class Session
    {
        const string SurfaceId = "marcosbodyshop";
        const string Bundle = "MarcosBodyshop.Assets.bodyshop";
        const int SortingOrder = 30500;
        const float CameraLerp = 0.6f;

        // ---- pending open ---------------------------------------
        // The request went to the host; the menu opens when the host says yes.

        static string _pendingGarage;
        /// <summary>
        /// -1 means no request. It never matches a real network id, which IdOf only returns from
        /// zero up.
        /// </summary>
        static int _pendingVehicle = -1;

        // ---- the open menu --------------------------------------

        static bool _open, _opening, _closeRequested;
        static string _garage;
        static BodyshopBay _bay;
        static LandVehicle _vehicle;
        static int _vehicleId = -1;
        static GameObject _canvas, _stateObject;
        static MonoState _state;
        static SurfaceHandle _surface;
        static bool _exitRegistered;
        static BodyshopCategory _category;
        static BodyshopEntry _previewed;
        static string _previewedCategory;
        static bool _busy;
        static float _nextCash;
        /// <summary>
        /// int.MinValue never equals a real balance, so the first cash poll after opening always
        /// sends the cash to the page.
        /// </summary>
        static int _shownCash = int.MinValue;
        static bool _refreshWanted, _hooked;

        // ---- the menu ---------------------------------------------

        /// <summary>Is the menu open.</summary>
        internal static bool IsOpen => _open;

        /// <summary>The vehicle on the menu, or nothing when the menu is shut.</summary>
        internal static LandVehicle Vehicle => _open ? _vehicle : null;

        /// <summary>The garage the menu is open at, or nothing when the menu is shut.</summary>
        internal static string Garage => _open ? _garage : null;

        /// <summary>A key as pressed on the keyboard (up, down, enter, back), handed to the page.</summary>
        internal static void Key(string key)
        {
            _surface?.Emit("key", key);
        }

        /// <summary>
        /// Ask the host to let this player in at a garage's bay. The
        /// answer comes back to <see cref="OnOpenAnswer"/>; the menu opens
        /// there, and only there. False with the reason when the bay is
        /// not usable from here (no network id yet, the garage not ready).
        /// </summary>
        internal static bool Request(string garageId, out string reason)
        {
            // _opening is checked too, because during the fade _open is still false.
            if (_open || _opening) { reason = L10n.T("The menu is already open."); return false; }
            BodyshopBay bay;
            var v = Registry.VehicleIn(garageId, out reason, out bay);
            if (v == null)
            {
                Core.Log.Msg("[Menu] garage '" + garageId + "' not opened: " + reason + ".");
                return false;
            }
            var netId = ShopNet.IdOf(v);
            if (netId < 0) { reason = L10n.T("The vehicle is not ready yet."); Core.Log.Warning("[Menu] " + v.VehicleName + " has no network id - not opened."); return false; }
            var my = ShopNet.MyCode();
            if (my.Length == 0) { reason = L10n.T("The player is not ready yet."); Core.Log.Warning("[Menu] the local player does not exist yet - not opened."); return false; }

            // Only one request is remembered. A newer request overwrites it, and an answer to the
            // older one is then ignored.
            _pendingGarage = garageId;
            _pendingVehicle = netId;
            ShopNet.ToHost("req.open", garageId, my, netId.ToString(CultureInfo.InvariantCulture));
            reason = null;
            return true;
        }

        /// <summary>The host answered. The menu goes up only if the answer is for the request this menu object still waits on.</summary>
        internal static void OnOpenAnswer(string garage, int vehicleId, bool ok, string reason)
        {
            // Both the garage and the vehicle id must match what Request stored; the garage
            // compares case-insensitively. Anything else is dropped without touching the pending
            // request.
            if (_pendingGarage == null || !string.Equals(garage, _pendingGarage, StringComparison.OrdinalIgnoreCase) || vehicleId != _pendingVehicle)
            {
                // A refusal that came late (the request went stale after a scene change) would otherwise look like a verdict on a request this player made afterwards.
                Core.Log.Warning("[Menu] an answer for garage '" + garage + "' arrived that this player did not ask for - ignored.");
                return;
            }
            // The pending request is used up before the verdict is read, so one answer, yes or no,
            // settles it and a duplicate answer is ignored.
            _pendingGarage = null;
            if (!ok)
            {
                Core.Log.Msg("[Menu] the host refused garage '" + garage + "': " + reason);
                Hud.Notify(Sync.Heard(reason));
                return;
            }

            var v = ShopNet.VehicleById(vehicleId);
            BodyshopBay bay; string why;
            var now = Registry.VehicleIn(garage, out why, out bay);
            // The grant is checked against the bay as it is now. The vehicle must still resolve by
            // id and still be the one in that garage's bay, or the menu would open on a car that
            // has driven off.
            if (v == null || now == null || ShopNet.IdOf(now) != vehicleId)
            {
                // The answer came, the vehicle did not stay: do not open.
                Core.Log.Warning("[Menu] garage '" + garage + "' granted, but the vehicle left the bay (" + (why ?? "another vehicle is there") + ") - not opened.");
                // The host granted the bay, so it is told to free it again; otherwise the bay
                // would stay held for a menu that never opened.
                ShopNet.ToHost("req.close", garage, ShopNet.MyCode());
                Hud.Notify(why ?? L10n.T("The vehicle moved."));
                return;
            }
            MelonCoroutines.Start(OpenRoutine(garage, bay, v, vehicleId));
        }

        static IEnumerator OpenRoutine(string garage, BodyshopBay bay, LandVehicle v, int vehicleId)
        {
            // _opening covers the fade, so Request refuses a second open while this routine waits.
            _opening = true;
            Effects.FadeOut(0.3f);
            // Realtime wait: the fade and the open happen even when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(0.4f);
            try { OpenNow(garage, bay, v, vehicleId); }
            // Close tells the host nothing for a menu that never opened, so the grant is handed back here.
            catch (Exception ex) { Core.Log.Error("[Menu] opening garage '" + garage + "' failed: " + ex); Close("the menu failed to open"); ShopNet.ToHost("req.close", garage, ShopNet.MyCode()); }
            _opening = false;
            Effects.FadeIn(0.3f);
        }

        static void OpenNow(string garage, BodyshopBay bay, LandVehicle v, int vehicleId)
        {
            if (PlayerSingleton<PlayerCamera>.Instance == null) throw new InvalidOperationException("no player camera");
            if (!Sideload.Api.Surfaces.Available) throw new InvalidOperationException("Sideload with surfaces is not installed");
            if (SceneState.Current == null) throw new InvalidOperationException("no scene state");

            Hook();
            _garage = garage; _bay = bay; _vehicle = v; _vehicleId = vehicleId;
            // Category, preview and purchase state start empty for every open. A previous menu's
            // leftovers would otherwise fire Left or EndPreview on the wrong vehicle.
            _category = null; _previewed = null; _busy = false;

            // A bay can park its vehicle at a spot of its own.
            if (bay.ParkAt != null)
            {
                Transform park = null;
                try { park = bay.ParkAt(v); }
                catch (Exception ex) { Core.Log.Error("[Menu] ParkAt of bay '" + bay.Id + "' failed - the vehicle stays where it is: " + ex.Message); }
                if (park != null)
                    v.AlignTo(park, EParkingAlignment.RearToKerb, true);
            }

            // The game's own UI state: the cursor unlocks through the state's properties, crosshair, HUD and inventory go, movement and look are frozen.
            _stateObject = new GameObject("MarcosBodyshop_State");
            _state = _stateObject.AddComponent<MonoState>();
            _state.Properties = new StateProperties(
                StateProperties.EMouseState.NeverLocked,
                StateProperties.ECrosshairState.Disabled,
                StateProperties.EEquippingState.DisabledAndHidden,
                StateProperties.EInventoryState.Disabled,
                StateProperties.EHUDState.Disabled,
                StateProperties.ECompassState.Hidden,
                StateProperties.EMovementState.DisabledAndFrozen,
                StateProperties.ELookState.DisabledAndFrozen,
                StateProperties.EBlurState.Disabled,
                PlayerCamera.ECameraMode.Default);
            _state.InitializeDefaultParent(SceneState.Current.InGame);
            // Pushing the state freezes the player and frees the cursor. Close must pop it, or the
            // player stays frozen.
            _state.PushToDefaultParent();

            RegisterExit();

            // Our own canvas above the game's. The page fills it.
            _canvas = new GameObject("MarcosBodyshop_Menu");
            // The canvas survives scene loads on its own; SceneChanged closes the menu, and Close
            // destroys the canvas.
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            _canvas.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            _canvas.AddComponent<GraphicRaycaster>(); // the page's controls are clickable

            var page = new GameObject("page").AddComponent<RectTransform>();
            page.SetParent(_canvas.transform, false);
            page.anchorMin = Vector2.zero; page.anchorMax = Vector2.one; page.offsetMin = page.offsetMax = Vector2.zero;
            _surface = Sideload.Api.Surfaces.Mount(page, SurfaceId, Bundle, 1080f);
            if (_surface == null) throw new InvalidOperationException("the surface did not mount");

            _surface
                .OnCall("shop.start", _ => Safe("start", () => Model.Root(_garage, _vehicle)))
                .OnCall("shop.list", id => Safe("list", () => List(id)))
                .OnCall("shop.pick", arg => Safe("pick", () => Pick(arg)))
                .OnCall("shop.leave", _ => Safe("leave", () => Leave()))
                .OnCall("shop.buy", arg => Safe("buy", () => Buy(arg)))
                .OnCall("shop.close", _ => { _closeRequested = true; return "ok"; });

            // _open is set only after the page mounted and its calls are wired. Everything Close
            // does for an open menu (music, camera release, req.close) depends on this flag.
            _open = true; _closeRequested = false;
            // Forces the cash to be sent again to the new page.
            _shownCash = int.MinValue;
            MoveCamera(null, instant: true);
            Sounds.MusicOn();

            Core.Log.Msg("[Menu] open: garage '" + garage + "', bay '" + bay.Id + "', " + v.VehicleName + " (net " + vehicleId + "), box " + LocalBox(v).size.ToString("F1") + ".");
            BodyshopApi.RaiseMenu(v, true);
        }

        static string Safe(string what, Func<string> f)
        {
            // A null result reaches the page as an empty string. A thrown exception is logged and
            // also gives an empty string, so a failing handler never breaks the page.
            try { return f() ?? ""; }
            catch (Exception ex) { Core.Log.Error("[Menu] page call '" + what + "' failed: " + ex); return ""; }
        }

        // ---- handlers the game calls on us -----------------------

        /// <summary>Chassis tuning changes: a tuning change on the same car refreshes our page.</summary>
        static void Hook()
        {
            // The subscription is made once and never removed. The handler itself filters by _open
            // and the vehicle id, so it is harmless between menus.
            if (_hooked) return;
            _hooked = true;
            ChassisApi.TuningChanged += (v, key) =>
            {
                // This only sets a flag. Tick turns it into one refresh, however many tuning
                // changes arrive in the same frame.
                if (_open && v != null && ShopNet.IdOf(v) == _vehicleId) _refreshWanted = true;
            };
        }

        static void RegisterExit()
        {
            if (_exitRegistered) return;
            try
            {
                // Priority 500: Escape belongs to the page.
                GameInput.RegisterExitListener((Action)OnExit, new Func<bool>(() => _open), 500, false);
                _exitRegistered = true;
            }
            catch (Exception ex) { Core.Log.Error("[Menu] could not register the Escape listener - Escape will not go back: " + ex.Message); }
        }

        /// <summary>Escape on the keyboard: the page's back command.</summary>
        static void OnExit() { _surface?.Emit("key", "back"); }

        // ---- the page's calls ------------------------------------

        internal static string List(string categoryId)
        {
            var c = Registry.Category(categoryId);
            // An unknown category returns an empty list and leaves the current category as it was.
            if (c == null) { Core.Log.Warning("[Menu] the page asked for category '" + categoryId + "', which is not registered."); return ""; }
            // The page enters a category when it is opened and leaves the previous one with it.
            if (!ReferenceEquals(_category, c))
            {
                LeaveCategory();
                _category = c;
                try { c.Entered?.Invoke(_vehicle); } catch (Exception ex) { Core.Log.Error("[Menu] " + nameof(BodyshopCategory.Entered) + " of category '" + c.Id + "' failed: " + ex.Message); }
                MoveCamera(null, instant: false);
            }
            return Model.Entries(c, _vehicle);
        }

        internal static string Pick(string arg)
        {
            Split(arg, out var cat, out var entry);
            var c = Registry.Category(cat);
            if (c == null || _vehicle == null) return "";
            if (entry.Length == 0)
            {
                // Arrowing off an entry: look back at the whole vehicle.
                if (_previewed == null) return "ok";
                EndPreview();
                MoveCamera(null, instant: false);
                return "ok";
            }
            var e = Registry.Entry(c, _vehicle, entry);
            if (e == null) { Core.Log.Warning("[Menu] pick: no entry '" + entry + "' in '" + cat + "'."); return ""; }
            // Picking the entry already previewed does not run Preview again. Running it again
            // would take the previewed state as the new baseline.
            if (ReferenceEquals(e, _previewed)) return "ok";

            EndPreview();
            _previewed = e; _previewedCategory = c.Id;
            try { e.Preview?.Invoke(_vehicle); } catch (Exception ex) { Core.Log.Error("[Menu] " + nameof(BodyshopEntry.Preview) + " of '" + c.Id + "/" + e.Id + "' failed: " + ex.Message); }
            MoveCamera(e, instant: false);
            return "ok";
        }

        /// <summary>Back up to the root.</summary>
        static string Leave()
        {
            LeaveCategory();
            MoveCamera(null, instant: false);
            return "ok";
        }

        static void LeaveCategory()
        {
            EndPreview();
            if (_category == null) return;
            // The category is cleared before Left runs, so a Left that throws is still not called
            // again.
            var c = _category; _category = null;
            try { c.Left?.Invoke(_vehicle); } catch (Exception ex) { Core.Log.Error("[Menu] " + nameof(BodyshopCategory.Left) + " of category '" + c.Id + "' failed: " + ex.Message); }
        }

        static void EndPreview()
        {
            if (_previewed == null) return;
            // Cleared before EndPreview runs, for the same reason; _previewedCategory is kept only
            // for the log line.
            var e = _previewed; _previewed = null;
            try { e.EndPreview?.Invoke(_vehicle); } catch (Exception ex) { Core.Log.Error("[Menu] " + nameof(BodyshopEntry.EndPreview) + " of '" + _previewedCategory + "/" + e.Id + "' failed: " + ex.Message); }
        }

        internal static string Buy(string arg)
        {
            // Only one purchase is in flight at a time. OnSettled or Close clears the flag.
            if (_busy) return L10n.T("One moment.");
            Split(arg, out var cat, out var entry);
            var c = Registry.Category(cat);
            if (c == null || _vehicle == null) return L10n.T("Not available.");

            var gate = Registry.StateOf(c, _vehicle);
            // A non-null state blocks the purchase. An empty one gets the generic message; any
            // other text is shown as given.
            if (gate != null) return gate.Length > 0 ? gate : L10n.T("Not available.");

            var e = Registry.Entry(c, _vehicle, entry);
            if (e == null) return L10n.T("Not available.");
            // Toggle entries skip this check and can be bought again while installed; OnSettled
            // then reports them as fitted or removed.
            if (!e.Toggle && Prices.Installed(e, _vehicle)) return L10n.T("Already installed.");
            var blocked = Prices.BlockedOf(e, _vehicle);
            if (blocked != null) return blocked;

            var amount = Prices.Of(e, _vehicle);
            // The balance is checked first, and the charge itself can still take nothing. A zero
            // result is treated the same as too little cash, and nothing goes to the host.
            if (Net.Payment.Cash() < amount) return L10n.T("Not enough cash.");
            var paid = Net.Payment.Charge(amount, c.Id + "/" + e.Id + " on " + _vehicle.VehicleName);
            if (paid == 0) return L10n.T("Not enough cash.");

            _busy = true;
            // The host receives a ticket for what was actually charged, together with the price
            // asked.
            ShopNet.ToHost("req.buy", _garage, _vehicleId.ToString(CultureInfo.InvariantCulture), c.Id, e.Id, Net.Payment.Ticket(paid), amount.ToString(CultureInfo.InvariantCulture), ShopNet.MyCode());
            // An empty answer tells the page to wait. The outcome arrives through OnSettled as a
            // flash and a refresh.
            return ""; // the page waits for the host's word
        }

        /// <summary>The host's word on this menu's purchase: kept or refused, shown on the page if the menu is still open.</summary>
        internal static void OnSettled(bool kept, string garage, int vehicleId, string category, string entry, int amount, string reason)
        {
            // Cleared on every answer, even when the menu has since closed.
            _busy = false;

            if (!kept)
            {
                // A refusal with an empty reason shows the generic text.
                if (_open) _surface?.Emit("flash", reason.Length > 0 ? Sync.Heard(reason) : L10n.T("The garage refused."));
                _refreshWanted = true; // the page asks again
                return;
            }

            var vehicle = ShopNet.VehicleById(vehicleId);
            var c = Registry.Category(category);
            var e = c != null && vehicle != null ? Registry.Entry(c, vehicle, entry) : null;
            var what = e?.Label ?? entry;
            // Entries that are not toggles, and entries that no longer resolve, always count as
            // fitted.
            var fitted = e == null || !e.Toggle || Prices.Installed(e, vehicle);

            // Without this, the don't-re-Preview guard on Pick bakes the new
            // value in as the baseline, and backing out goes "back" to the
            // same value: install does nothing at all.
            if (_open && _previewed != null && ReferenceEquals(_previewed, e)) _previewed = null;
            Effects.Workshop(vehicle != null ? vehicle.transform.position : Vector3.zero, category, entry);
            // Example: a toggle entry named Spoiler that is no longer installed, with an amount of
            // 1500, flashes "Spoiler removed. -$1,500". An amount of zero adds no price.
            if (_open) _surface?.Emit("flash", L10n.T(e != null && e.Toggle ? (fitted ? "{0} fitted." : "{0} removed.") : "{0} installed.", what) + (amount > 0 ? " -$" + amount.ToString("N0", CultureInfo.InvariantCulture) : ""));
            _refreshWanted = true;
            if (vehicle != null) BodyshopApi.RaisePurchased(vehicle, category, entry);
        }

        /// <summary>
        /// Splits at the first slash. "paint/red" gives paint and red, "a/b/c" gives a and b/c.
        /// With no slash the whole argument is the category and the entry is empty, which Pick
        /// reads as leaving the entry.
        /// </summary>
        static void Split(string arg, out string category, out string entry)
        {
            arg = arg ?? "";
            var i = arg.IndexOf('/');
            category = i < 0 ? arg : arg.Substring(0, i);
            entry = i < 0 ? "" : arg.Substring(i + 1);
        }

        // ---- camera ---------------------------------------------

        /// <summary>Points the camera at the shot of the entry, else the category, else the bay, else the default shot. A bay's own shot is taken as given; the others are checked for a free view.</summary>
        static void MoveCamera(BodyshopEntry entry, bool instant)
        {
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera == null || _vehicle == null) return;

            CameraShot? shot = null;
            var fromBay = false;
            try
            {
                if (entry != null && entry.Camera != null) shot = entry.Camera(_vehicle);
                if (!shot.HasValue && _category?.Camera != null) shot = _category.Camera(_vehicle);
                // fromBay is set only when the bay's function actually returned a shot. A bay
                // returning nothing falls back to the default shot, which is checked for a free
                // view.
                if (!shot.HasValue && _bay?.Camera != null) { shot = _bay.Camera(_vehicle); fromBay = shot.HasValue; }
            }
            catch (Exception ex) { Core.Log.Error("[Menu] a camera function failed - the camera stays: " + ex.Message); return; }

            var s = shot ?? DefaultShot(_vehicle);
            // Shots from an entry, a category or the default may be mirrored when blocked. A bay's
            // shot is used as given.
            if (!fromBay) s = FreeView(_vehicle, s);
            // The cutaway is aimed at the final eye, after any mirroring.
            Cutaway.Aim(_vehicle, s.Eye);

            var look = s.Target - s.Eye;
            // An eye sitting on its target would give LookRotation a zero vector, so straight
            // ahead is used instead.
            if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
            // A FOV of 1 degree or less is taken as unset and becomes 60.
            var fov = s.Fov > 1f ? s.Fov : 60f;
            var rotation = Quaternion.LookRotation(look);
            // The view turns left by BesideMenu's angle, so the vehicle sits in the screen area
            // the page leaves free rather than behind the page.
            rotation = Quaternion.AngleAxis(-BesideMenu(fov), Vector3.up) * rotation;
            camera.OverrideTransform(s.Eye, rotation, instant ? 0f : CameraLerp, false);
            camera.OverrideFOV(fov, instant ? 0f : CameraLerp);
        }

        /// <summary>The turn, in degrees, that puts the vehicle in the middle of the screen beside the page (596 of 1080 reference pixels).</summary>
        static float BesideMenu(float fov)
        {
            // A zero-sized screen would divide by zero, so no turn is applied.
            if (Screen.width <= 0 || Screen.height <= 0) return 0f;
            // The page's share of the screen width, at the page's 596 pixels per 1080 of height.
            // At 1920x1080 that is 0.3104. It is clamped to 1 on very narrow screens.
            var share = Mathf.Clamp01(596f * Screen.height / 1080f / Screen.width);
            var halfWidth = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * Screen.width / Screen.height;
            // Continuing at 1920x1080 with a FOV of 60: the half width is tan 30° × 1.778 = 1.026,
            // times 0.3104 gives 0.3186, and the turn is atan(0.3186), about 17.7 degrees.
            return Mathf.Atan(share * halfWidth) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The view the shot wants, mirrored to the vehicle's other side
        /// if something stands between the eye and the target. A camera
        /// that looks at nothing because a wall is in the way is the worst
        /// view the menu has; and a view from the other side is still the
        /// vehicle. When a blocker stands on both sides the given shot
        /// stays, and the blockers are <see cref="Cutaway"/>'s to fade.
        /// </summary>
        internal static CameraShot FreeView(LandVehicle v, CameraShot s)
        {
            try
            {
                float freeNear; string nearBy;
                // The check runs from target to eye, so the first blocker found is measured from
                // the vehicle outward, as the log line reports.
                if (!Blocked(v, s.Target, s.Eye, out freeNear, out nearBy)) return s;

                // Mirrored across the car's own side-to-side axis, both points: the eye keeps its height, distance and aim.
                var t = v.transform;
                // Negating the local x of both points mirrors the shot across the vehicle's
                // lengthwise plane.
                var eye = t.InverseTransformPoint(s.Eye);
                var tgt = t.InverseTransformPoint(s.Target);
                var mirrored = new CameraShot(
                    t.TransformPoint(new Vector3(-eye.x, eye.y, eye.z)),
                    t.TransformPoint(new Vector3(-tgt.x, tgt.y, tgt.z)),
                    s.Fov);

                float freeFar; string farBy;
                if (!Blocked(v, mirrored.Target, mirrored.Eye, out freeFar, out farBy))
                {
                    Core.Log.Msg("[Menu] camera view blocked " + freeNear.ToString("F1", CultureInfo.InvariantCulture) + " m out by '" + nearBy + "' - shown from the other side.");
                    return mirrored;
                }
                // When both sides are blocked, the given shot stays and the cutaway fades whatever
                // is in the way.
                Core.Log.Msg("[Menu] camera view blocked on both sides - the shot stays, the blockers fade.");
                return s;
            }
            catch (Exception ex) { Core.Log.Warning("[Menu] checking the camera's view failed - the shot stays as given: " + ex.Message); return s; }
        }

        /// <summary>Does anything but the vehicle, its box and the local player stand between <paramref name="from"/> and <paramref name="to"/>.</summary>
        static bool Blocked(LandVehicle v, Vector3 from, Vector3 to, out float free, out string by)
        {
            var delta = to - from;
            var distance = delta.magnitude;
            free = distance; by = "";
            // Under 1 cm there is nothing to test, and dividing by the distance would be unstable.
            if (distance < 0.01f) return false;

            var me = Il2CppScheduleOne.PlayerScripts.Player.Local != null ? Il2CppScheduleOne.PlayerScripts.Player.Local.transform : null;

            var box = LocalBox(v);
            // RaycastAll returns hits in no fixed order, so the nearest one is tracked by hand.
            // Triggers are ignored.
            foreach (var hit in Physics.RaycastAll(from, delta / distance, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                var hitCollider = hit.collider;
                if (hitCollider == null || hitCollider.transform.IsChildOf(v.transform)) continue; // the vehicle's own meshes
                if (me != null && hitCollider.transform.IsChildOf(me)) continue; // the player
                // Hits inside the vehicle's box are skipped, which covers parts that are not
                // children of the vehicle's transform.
                if (box.Contains(v.transform.InverseTransformPoint(hit.point))) continue; // a hit inside the vehicle's box
                if (hit.distance < free) { free = hit.distance; by = Path(hitCollider.transform); }
            }
            // Blocked only if some remaining hit is nearer than the full distance. "free" is the
            // distance to that nearest hit.
            return free < distance;
        }

        static string Path(Transform t)
        {
            var name = t.name;
            // At most the object and two parents, for example "Garage/Walls/Wall_03".
            for (var i = 0; i < 2 && t.parent != null; i++) { t = t.parent; name = t.name + "/" + name; }
            return name;
        }

        /// <summary>The shot an entry without its own camera gets: the back three quarters of the vehicle's box, the vehicle centred.</summary>
        internal static CameraShot DefaultShot(LandVehicle v)
        {
            var b = LocalBox(v);
            var fov = 60f;
            // Example: a box centred at zero with extents (1, 0.8, 2.5) gives r = 2.5. The eye is
            // at (-3, 1.24, 4) in the vehicle's space, aimed at the box centre.
            var r = Mathf.Max(b.extents.x, b.extents.z);
            var eyeLocal = b.center + new Vector3(-r * 1.2f, b.extents.y * 0.8f + 0.6f, r * 1.6f);
            return CameraShot.Around(v, eyeLocal, b.center, fov);
        }

        /// <summary>The vehicle's box in world coordinates: the corners of <see cref="LocalBox"/>, carried out of the vehicle's space.</summary>
        internal static Bounds Bounds(LandVehicle v)
        {
            var b = LocalBox(v);
            var t = v.transform;
            var world = new Bounds(t.TransformPoint(b.center), Vector3.zero);
            // Every one of the eight corners is carried over, because the vehicle may be rotated;
            // transforming only the centre and extents would give the wrong box.
            for (var i = 0; i < 8; i++) world.Encapsulate(t.TransformPoint(b.center + Vector3.Scale(b.extents, Corner(i))));
            return world;
        }

        private sealed class Box
        {
            internal Bounds B;
            internal bool Any;
            internal void Add(Transform vehicle, Transform space, Bounds local)
            {
                // Parts with a near-zero size are skipped, so they cannot stretch the box toward
                // their origin.
                if (local.size.sqrMagnitude < 0.0001f) return;
                for (var i = 0; i < 8; i++)
                {
                    var c = local.center + Vector3.Scale(local.extents, Corner(i));
                    var p = space != null ? space.TransformPoint(c) : c; // the part's own space, or world space when none is given
                    var local2 = vehicle.InverseTransformPoint(p);
                    // The first point seeds the box. Starting from an empty Bounds would always
                    // include the vehicle's origin.
                    if (!Any) { B = new Bounds(local2, Vector3.zero); Any = true; }
                    else B.Encapsulate(local2);
                }
            }
        }

        internal static Bounds LocalBox(LandVehicle v)
        {
            var me = v.transform;
            var box = new Box();

            // Colliders first. Each kind reads its own bounds: a box collider its centre and size, a mesh collider its shared mesh's own, and the world bounds are the fallback for what is neither (capsules, terrain): a rough overestimate, which is the right direction for a margin.
            foreach (var cc in v.GetComponentsInChildren<Collider>())
            {
                if (cc == null || !cc.enabled || cc.isTrigger) continue;
                var box2 = cc.TryCast<BoxCollider>();
                if (box2 != null) { box.Add(me, cc.transform, new Bounds(box2.center, box2.size)); continue; }
                var mesh = cc.TryCast<MeshCollider>();
                if (mesh != null && mesh.sharedMesh != null) box.Add(me, cc.transform, mesh.sharedMesh.bounds);
                else box.Add(me, null, cc.bounds);
            }
            // When any collider counted, the renderers are not looked at.
            if (box.Any) return box.B;

            // No colliders: parts the renderers describe, transparent ones
            // (render queue 2500 and up) left out.
            foreach (var r in v.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.isPartOfStaticBatch) continue;
                var m = r.sharedMaterial;
                // Transparent materials, at render queue 2500 and above, are left out, so glass or
                // effect meshes do not widen the box.
                if (m != null && m.renderQueue >= 2500) continue;
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null || mesh.bounds.size.sqrMagnitude < 0.0001f) continue;
                box.Add(me, r.transform, mesh.bounds);
            }
            if (!box.Any) // a vehicle with nothing to be
                return new Bounds(Vector3.zero, Vector3.one * 2f);
            return box.B;
        }

        /// <summary>The box the camera works on, for anyone asking why the zoom reads what it reads: box and the eight widest parts, the widest first. A single line when no menu is open.</summary>
        internal static List<string> BoxReport()
        {
            var lines = new List<string>();
            if (_vehicle == null) { lines.Add("box: no menu open"); return lines; }
            var me = _vehicle.transform;
            lines.Add("box: " + LocalBox(_vehicle).ToString("F1"));
            var parts = new List<(float size, string line)>();
            foreach (var r in _vehicle.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.isPartOfStaticBatch) continue;
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                var e = mesh.bounds;
                var b = new Bounds(me.InverseTransformPoint(r.transform.TransformPoint(e.center)), Vector3.zero);
                for (var i = 0; i < 8; i++) b.Encapsulate(me.InverseTransformPoint(r.transform.TransformPoint(e.center + Vector3.Scale(e.extents, Corner(i)))));
                var path = r.name;
                for (var p = r.transform.parent; p != null && p != me; p = p.parent) path = p.name + "/" + path;
                parts.Add((b.size.magnitude, path + " " + b.ToString("F1")));
            }
            // Widest first, measured by the length of the part's box diagonal; only the first
            // eight are listed.
            parts.Sort((x, y) => y.size.CompareTo(x.size));
            for (var i = 0; i < parts.Count && i < 8; i++) lines.Add("  " + parts[i].line);
            return lines;
        }

        static Vector3 Corner(int i)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so 0 to 7 gives all eight corners
            // of a unit box.
            return new Vector3(
                (i & 1) == 0 ? -1f : 1f,
                (i & 2) == 0 ? -1f : 1f,
                (i & 4) == 0 ? -1f : 1f);
        }

        // ---- ticking --------------------------------------------

        internal static void Tick()
        {
            if (!_open) return;
            Cutaway.Tick();

            // The page asked to close.
            if (_closeRequested) { Close("the player left the menu"); return; }

            // The vehicle must still exist, here and on the network.
            if (_vehicle == null || (ShopNet.VehicleById(_vehicleId) == null))
            {
                Close("the vehicle is gone");
                return;
            }

            // Keys while the page owns the screen, keyboard only.
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null)
            {
                if (k.upArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame) _surface?.Emit("key", "up");
                if (k.downArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame) _surface?.Emit("key", "down");
                // Enter, numpad Enter and Space all send the same "enter" key.
                if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame) _surface?.Emit("key", "enter");
                if (k.dKey.wasPressedThisFrame) _surface?.Emit("key", "enter"); // D goes in, A goes back
                if (k.aKey.wasPressedThisFrame) _surface?.Emit("key", "back");
            }

            if (_refreshWanted)
            {
                _refreshWanted = false;
                _surface?.Emit("refresh", ""); // the page asks for its data again
            }

            // The balance is polled every 0.25 s of real time and sent only when it changes.
            if (Time.unscaledTime >= _nextCash)
            {
                _nextCash = Time.unscaledTime + 0.25f;
                var c = Net.Payment.Cash();
                if (c != _shownCash) { _shownCash = c; _surface?.Emit("cash", c.ToString(CultureInfo.InvariantCulture)); }
            }
        }

        internal static void Close(string why)
        {
            // The open flag, vehicle and garage are captured before they are cleared; everything
            // after this point uses the copies.
            var wasOpen = _open;
            var v = _vehicle;
            var garage = _garage;
            if (wasOpen) { LeaveCategory(); Sounds.MusicOff(); }
            Cutaway.Clear();
            // The flags reset even when no menu was open, so Close can safely be called more than
            // once.
            _open = false; _closeRequested = false; _busy = false;

            try { if (Sideload.Api.Surfaces.IsMounted(SurfaceId)) Sideload.Api.Surfaces.Unmount(SurfaceId); }
            catch (Exception ex) { Core.Log.Warning("[Menu] unmounting the page failed: " + ex.Message); }
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas);
            _canvas = null; _surface = null;

            var camera = PlayerSingleton<PlayerCamera>.Instance;
            // The camera override is released only for a menu that actually opened, because only
            // OpenNow sets one.
            if (camera != null && wasOpen)
            {
                try { camera.StopTransformOverride(0f, true, true); camera.StopFOVOverride(0f); }
                catch (Exception ex) { Core.Log.Warning("[Menu] releasing the camera failed: " + ex.Message); }
            }
            // The UI state is popped whenever it exists, including after a failed open, so the
            // player is never left frozen.
            if (_state != null)
            {
                try { _state.PopFromDefaultParent(); } catch (Exception ex) { Core.Log.Warning("[Menu] popping the UI state failed: " + ex.Message); }
            }
            if (_stateObject != null) UnityEngine.Object.Destroy(_stateObject);
            _state = null; _stateObject = null;

            _vehicle = null; _bay = null;

            // req.close and the menu event are sent only for an open menu; OpenRoutine hands back
            // the bay of one that failed to open.
            if (!wasOpen) return;
            if (garage != null) ShopNet.ToHost("req.close", garage, ShopNet.MyCode()); // the host frees the bay
            Core.Log.Msg("[Menu] closed (" + why + ").");
            if (v != null) BodyshopApi.RaiseMenu(v, false);
        }

        /// <summary>Scene changes. A menu and a pending open never outlive the scene they were made in.</summary>
        internal static void SceneChanged(string scene)
        {
            // Registration is reset so that the next OpenNow registers the Escape listener again.
            _exitRegistered = false; // the Escape listener is registered again in the next scene
            _pendingGarage = null;   // a late answer for the old request is then dropped in OnOpenAnswer
            if (_open) Close("scene '" + scene + "' loaded");
        }
    }
}
