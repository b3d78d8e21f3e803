using System;
using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using WelteNia;
using WelteNia.Localization;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.State;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Net;
using MelonLoader;
using Sideload.Api;

namespace MarcosBodyshop.Shop;

/// <summary>
/// The garage menu: a page mounted from the mod's bundle over the game, with the camera on the vehicle
/// standing in the bay.
/// </summary>
internal static class Session
{
    private const string SurfaceId = "marcosbodyshop";
    private const string Bundle = "MarcosBodyshop.Assets.bodyshop";
    private const int SortingOrder = 30500;

    /// <summary>Seconds the camera takes to move to a new shot.</summary>
    private const float CameraLerp = 0.6f;


    private static string _pendingGarage;
    /// <summary>The menu is up: page, canvas, camera, state and subscriptions are alive.</summary>
    private static bool _open;

    /// <summary>The menu has been granted and is fading in; a second request is refused.</summary>
    private static bool _opening;

    /// <summary>The page asked to close; Tick acts on it outside the page's callback.</summary>
    private static bool _closeRequested;

    private static string _garage;
    private static BodyshopBay _bay;

    /// <summary>The vehicle the menu is standing at; null again when <see cref="Close"/> runs.</summary>
    private static LandVehicle _vehicle;

    private static GameObject _canvas;
    private static GameObject _stateObject;
    private static MonoState _state;
    private static SurfaceHandle _surface;

    /// <summary>The Escape listener is registered once per scene.</summary>
    private static bool _exitRegistered;

    private static BodyshopCategory _category;
    private static BodyshopEntry _previewed;
    private static string _previewedCategory;

    /// <summary>A purchase is being carried out: the page is told to wait, so a second click cannot charge twice.</summary>
    private static bool _busy;

    private static float _nextCash;
    private static bool _refreshWanted;

    /// <summary>Chassis' announcement, subscribed once; it stays for the process.</summary>
    private static bool _hooked;

    /// <summary>Room kept between the camera and a wall in front of it.</summary>
    private const float WallGap = 0.35f;

    /// <summary>Closest distance to the vehicle's box the camera may stand, for shots built around it.</summary>
    private const float MinClearance = 0.6f;

    /// <summary>Widest an eye may look: beyond this the image bends and the vehicle reads as smaller.</summary>
    private const float MaxFov = 95f;

    /// <summary>True between a granted use and the fade-back to the game.</summary>
    internal static bool IsOpen => _open;

    /// <summary>
    /// Null whenever the menu is closed, whatever _vehicle still holds.
    /// </summary>
    internal static LandVehicle Vehicle => _open ? _vehicle : null;

    internal static string Garage => _garage;

    internal static void Key(string key) => _surface?.Emit("key", key);

    /// <summary>
    /// The player asked for this garage: the host is asked whether this player may use the vehicle
    /// standing in that bay.
    ///   The menu opens when <see cref="OnOpenAnswer"/> comes back with a grant.
    /// </summary>
    internal static bool Request(string garageId, out string reason)
    {
        if (_open || _opening)
        {
            reason = L10n.T("The menu is already open.");

            return false;
        }

        var missing = Requirements.Problem();

        if (missing != null)
        {
            reason = missing;

            Core.Log.Error($"[Menu] garage '{garageId}' not opened: {missing}");

            return false;
        }

        var v = Registry.VehicleIn(garageId, out reason, out _);

        if (v == null)
        {
            Core.Log.Msg($"[Menu] garage '{garageId}' not opened: {reason}.");

            return false;
        }

        var nid = ShopNet.IdOf(v);

        if (nid < 0)
        {
            reason = L10n.T("The vehicle is not ready yet.");

            Core.Log.Warning($"[Menu] {v.VehicleName} has no network id - not opened.");

            return false;
        }

        var code = ShopNet.MyCode();

        if (code.Length == 0)
        {
            reason = L10n.T("The player is not ready yet.");

            Core.Log.Warning("[Menu] the local player does not exist yet - not opened.");

            return false;
        }

        _pendingGarage = garageId;
        _pendingVehicle = nid;

        ShopNet.ToHost("req.open", garageId, code, nid.ToString(CultureInfo.InvariantCulture));


        reason = null;

        return true;
    }

    /// <summary>
    /// Network id sent with the pending request; OnOpenAnswer only accepts an answer carrying the
    /// same id.
    /// </summary>
    private static int _pendingVehicle = -1;

    // -------- the menu's lifetime --------

    /// <summary>The answer to <see cref="Request"/>, handed in by the network layer.</summary>

    internal static void OnOpenAnswer(string garage, int vehicleId, bool ok, string reason)
    {
        // Only the answer to the last Request counts: garage (case-insensitive) and vehicle id
        // must both match, so a late or stray answer cannot open the menu.
        if (_pendingGarage == null ||
            !string.Equals(garage, _pendingGarage, StringComparison.OrdinalIgnoreCase) ||
            vehicleId != _pendingVehicle)
        {
            Core.Log.Warning($"[Menu] an answer for garage '{garage}' arrived that this player did not ask for - ignored.");

            return;
        }

        // Cleared before anything else, so a repeated answer for the same grant is ignored.
        _pendingGarage = null;

        if (!ok)
        {
            Core.Log.Msg($"[Menu] the host refused garage '{garage}': {reason}");

            Hud.Notify(Sync.Heard(reason));

            return;
        }

        var v = ShopNet.VehicleById(vehicleId);
        var now = Registry.VehicleIn(garage, out var why, out var bay);

        // Time has passed since the request. The bay must still hold the very vehicle that was
        // granted, or the grant is handed back with req.close so the host does not keep the bay
        // reserved.
        if (v == null || now == null || ShopNet.IdOf(now) != vehicleId)
        {
            Core.Log.Warning($"[Menu] garage '{garage}' granted, but the vehicle left the bay ({why ?? "another vehicle is there"}) - not opened.");

            ShopNet.ToHost("req.close", garage, ShopNet.MyCode());

            Hud.Notify(why ?? L10n.T("The vehicle moved."));

            return;
        }

        MelonCoroutines.Start(OpenRoutine(garage, bay, v, vehicleId));
    }

    private static System.Collections.IEnumerator OpenRoutine(
        string garage,
        BodyshopBay bay,
        LandVehicle v,
        int vehicleId
    )
    {
        // Set only once the host has granted, so Request refuses a second open while the screen
        // fades.
        _opening = true;

        Effects.FadeOut(0.3f);

        // Waits real time slightly longer than the 0.3 s fade, so the switch happens behind a
        // black screen even while the game's time scale is paused.
        yield return new WaitForSecondsRealtime(0.4f);

        try
        {
            OpenNow(garage, bay, v, vehicleId);
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] opening garage '{garage}' failed: {ex}");

            // Close also undoes whatever OpenNow got through before throwing. As _open is still
            // false, it neither tells the host nor raises the menu event, so the grant is handed
            // back here.
            Close("the menu failed to open");

            ShopNet.ToHost("req.close", garage, ShopNet.MyCode());

            Hud.Notify(L10n.T("The menu could not open. Details are in MelonLoader/Latest.log."));
        }

        // Reached on success and on failure alike, so the screen always fades back in and Request
        // is unblocked.
        _opening = false;

        Effects.FadeIn(0.3f);
    }

    private static void OpenNow(string garage, BodyshopBay bay, LandVehicle v, int vehicleId)
    {
        // These throw instead of returning so that OpenRoutine's catch runs Close and tells the
        // player.
        if (PlayerSingleton<PlayerCamera>.Instance == null)
            throw new InvalidOperationException("no player camera");

        if (!Surfaces.Available)
            throw new InvalidOperationException("Sideload with surfaces is not installed");

        if (SceneState.Current == null)
            throw new InvalidOperationException("no scene state");

        Hook();

        _garage = garage;
        _bay = bay;
        _vehicle = v;
        _vehicleId = vehicleId;
        _category = null;
        _previewed = null;

        _busy = false;

        // The bay may park the vehicle in its place before the menu looks at it.
        if (bay.ParkAt != null)
        {
            Transform park = null;

            try
            {
                park = bay.ParkAt(v);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[Menu] ParkAt of bay '{bay.Id}' failed - the vehicle stays where it is: {ex.Message}");
            }

            // Aligning happens before the first camera shot, so the shot is built around the
            // parked position.
            if (park != null)
                v.AlignTo(park, EParkingAlignment.RearToKerb, true);
        }

        _stateObject = new GameObject("MarcosBodyshop_State");

        _state = _stateObject.AddComponent<MonoState>();

        _state.Properties = new StateProperties(
            StateProperties.EMouseState.Visible,
            StateProperties.ECrosshairState.Hidden,
            StateProperties.EEquippingState.Hidden,
            StateProperties.EInventoryState.Disabled,
            StateProperties.EHUDState.Hidden,
            StateProperties.ECompassState.Hidden,
            StateProperties.EMovementState.Locked,
            StateProperties.ELookState.Locked,
            StateProperties.EBlurState.Locked,
            PlayerCamera.ECameraMode.Normal
        );

        // Pushed here and popped in Close; this state hides the HUD and locks movement and look
        // while the menu is up.
        _state.InitializeDefaultParent(SceneState.Current.InGame);
        _state.PushToDefaultParent();

        RegisterExit();

        _canvas = new GameObject("MarcosBodyshop_Menu");

        // The canvas outlives a scene load, which is why SceneChanged must close the menu before
        // the old scene goes.
        UnityEngine.Object.DontDestroyOnLoad(_canvas);

        var cv = _canvas.AddComponent<Canvas>();

        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = SortingOrder;

        var scaler = _canvas.AddComponent<CanvasScaler>();

        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        _canvas.AddComponent<GraphicRaycaster>();

        var page = new GameObject("page").AddComponent<RectTransform>();

        page.SetParent(_canvas.transform, false);
        page.anchorMin = Vector2.zero;
        page.anchorMax = Vector2.one;

        page.offsetMin = page.offsetMax = Vector2.zero;

        _surface = Surfaces.Mount(page, SurfaceId, Bundle, 1080f, null);

        if (_surface == null)
            throw new InvalidOperationException("the surface did not mount");

        _surface
            .OnCall("shop.start", _ => Start())
            .OnCall("shop.list", id => Safe("list", () => List(id)))
            .OnCall("shop.pick", arg => Safe("pick", () => Pick(arg)))
            .OnCall("shop.leave", _ => Safe("leave", () => Leave()))
            .OnCall("shop.buy", arg => Safe("buy", () => Buy(arg)))
            .OnCall("shop.close", _ =>
            {
                // Only a flag: Tick closes on the next frame, outside the page's own callback,
                // because Close unmounts the page that is calling.
                _closeRequested = true;

                return "ok";
            });

        _open = true;
        _closeRequested = false;

        // Forces the first Tick to send the balance, as no real balance equals int.MinValue.
        _shownCash = int.MinValue;

        // Instant, so the first frame after the fade already shows the vehicle.
        MoveCamera(null, instant: true);

        Sounds.MusicOn();

        Core.Log.Msg(
            $"[Menu] open: garage '{garage}', bay '{bay.Id}', {v.VehicleName} (net {vehicleId}), box {LocalBox(v).size.ToString("F1")}.");

        BodyshopApi.RaiseMenu(v, true);
    }

    // -------- what the page calls --------

    /// <summary>The page is up: hand over the first page's list and the starting screen.</summary>
    private static string Start()
    {
        var r = Safe("start", () => Model.Root(_garage, _vehicle));

        if (r.Length == 0)
            Hud.Notify(L10n.T("The menu could not load. Details are in MelonLoader/Latest.log."));

        return r;
    }

    /// <summary>Runs one page call; a registration that throws must not take the whole call down with it.</summary>
    private static string Safe(string what, Func<string> f)
    {
        try
        {
            // A null result becomes an empty string, so the page always receives text. Empty is
            // also what a failure returns, which is how Start recognises one.
            return f() ?? "";
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] page call '{what}' failed: {ex}");

            return "";
        }
    }

    private static void Hook()
    {
        if (_hooked)
            return;

        _hooked = true;

        // Tuning changes for any vehicle arrive here; only the one in the open menu, matched by
        // network id, asks for a refresh. The refresh happens in Tick, not inside the event.
        ChassisApi.TuningChanged += (v, _) =>
        {
            if (_open && v != null && ShopNet.IdOf(v) == _vehicleId)
                _refreshWanted = true;
        };
    }

    // -------- leaving --------

    private static void RegisterExit()
    {
        if (_exitRegistered)
            return;

        try
        {
            // Priority 500; the listener only takes Escape while the menu is open. Registered once
            // per scene, as SceneChanged clears the flag.
            GameInput.RegisterExitListener((Action)OnExit, (Func<bool>)(() => _open), 500, false);
            _exitRegistered = true;
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] could not register the Escape listener - Escape will not go back: {ex.Message}");
        }
    }

    /// <summary>Escape went through the game's own handling: the page steps back exactly as for the back key.</summary>
    private static void OnExit() => _surface?.Emit("key", "back");

    // -------- what the page calls --------

    /// <summary>The rows of one category, with where they name the vehicle standing there <i>now</i>.</summary>
    internal static string List(string categoryId)
    {
        var c = Registry.Category(categoryId);

        if (c == null)
        {
            Core.Log.Warning($"[Menu] the page asked for category '{categoryId}', which is not registered.");

            return "";
        }

        // The same category asked for again keeps its state. A change runs Left of the old
        // category (and ends its preview) before Entered of the new one.
        if (!ReferenceEquals(_category, c))
        {
            LeaveCategory();

            _category = c;

            try
            {
                c.Entered?.Invoke(_vehicle);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[Menu] Entered of category '{c.Id}' failed: {ex.Message}");
            }

            MoveCamera(null, instant: false);
        }

        return Model.Entries(c, _vehicle);
    }

    // -------- looking at --------

    /// <summary>The cursor rests on a row (or off the list, with nothing after '/'), or clicked on it again.</summary>
    internal static string Pick(string arg)
    {
        Split(arg, out var category, out var entry);

        var c = Registry.Category(category);

        if (c == null || _vehicle == null)
            return "";

        // An empty entry means the cursor left the rows; the preview ends and the camera returns
        // to the category's shot.
        if (entry.Length == 0)
        {
            if (_previewed == null)
                return "ok"; // was already on the list: nothing to do

            EndPreview();

            MoveCamera(null, instant: false);

            return "ok";
        }

        var e = Registry.Entry(c, _vehicle, entry);

        if (e == null)
        {
            Core.Log.Warning($"[Menu] pick: no entry '{entry}' in '{category}'.");

            return "";
        }

        // Resting on the row already shown does not run its Preview a second time.
        if (ReferenceEquals(e, _previewed))
            return "ok";

        EndPreview();


        _previewed = e;
        _previewedCategory = c.Id;

        try
        {
            e.Preview?.Invoke(_vehicle);
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] Preview of '{c.Id}/{e.Id}' failed: {ex.Message}");
        }

        MoveCamera(e, instant: false);

        return "ok";
    }

    /// <summary>The list is left again: the categories (and the camera) take the screen back.</summary>
    private static string Leave()
    {
        LeaveCategory();

        MoveCamera(null, instant: false);

        return "ok";
    }

    private static void LeaveCategory()
    {
        // A preview always ends before its category's Left runs.
        EndPreview();

        if (_category == null)
            return;

        var c = _category;

        // Cleared before Left is invoked, so a Left that throws cannot leave the category current
        // and be left twice.
        _category = null;

        try
        {
            c.Left?.Invoke(_vehicle);
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] Left of category '{c.Id}' failed: {ex.Message}");
        }
    }

    private static void EndPreview()
    {
        if (_previewed == null)
            return;

        var e = _previewed;

        // Cleared before the call for the same reason: a throwing EndPreview is never repeated.
        _previewed = null;

        try
        {
            e.EndPreview?.Invoke(_vehicle);
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] EndPreview of '{_previewedCategory}/{e.Id}' failed: {ex.Message}");
        }
    }

    /// <summary>A purchase: the money goes out now, the work is carried out by the host.</summary>
    internal static string Buy(string arg)
    {
        if (_busy)
            return L10n.T("One moment.");

        Split(arg, out var cat, out var entry);

        var c = Registry.Category(cat);

        if (c == null || _vehicle == null)
            return L10n.T("Not available.");

        var state = Registry.StateOf(c, _vehicle);

        // A null state means the category may sell now. An empty reason falls back to the generic
        // message.
        if (state != null)
            return state.Length == 0 ? L10n.T("Not available.") : state;

        var e = Registry.Entry(c, _vehicle, entry);

        if (e == null)
            return L10n.T("Not available.");

        // A Toggle entry may be bought while installed, since buying it again takes it off.
        if (!e.Toggle && Prices.Installed(e, _vehicle))
            return L10n.T("Already installed.");

        var blocked = Prices.BlockedOf(e, _vehicle);

        if (blocked != null)
            return blocked;

        var price = Prices.Of(e, _vehicle);

        // Balance is checked first so the usual shortfall gets a message without a charge attempt.
        // A ticket of 0 still counts as not charged.
        if (Payment.Cash() < price)
            return L10n.T("Not enough money.");

        var ticket = Payment.Charge(price, $"{c.Id}/{e.Id} on {_vehicle.VehicleName}");

        if (ticket == 0)
            return L10n.T("Not enough money.");

        // Set only after the money is out; OnSettled clears it whatever the host decides.
        _busy = true;

        ShopNet.ToHost(
            "req.buy",
            _garage,
            _vehicleId.ToString(CultureInfo.InvariantCulture),
            c.Id,
            e.Id,
            Payment.Ticket(ticket),
            price.ToString(CultureInfo.InvariantCulture),
            ShopNet.MyCode()
        );

        // An empty answer carries no message for the page; the result follows through OnSettled.
        return "";
    }

    /// <summary>The host's answer to a <see cref="Buy"/>.</summary>
    internal static void OnSettled(bool kept, string garage, int vehicleId, string category, string entry, int amount, string reason)
    {
        _busy = false;

        if (!kept)
        {
            if (_open)
                _surface?.Emit("flash", reason.Length > 0 ? Sync.Heard(reason) : L10n.T("The garage refused."));

            // Refused: the list is refreshed so it shows the vehicle as the host left it.
            _refreshWanted = true;

            return;
        }

        var v = ShopNet.VehicleById(vehicleId);
        var c = Registry.Category(category);
        var e = c != null && v != null ? Registry.Entry(c, v, entry) : null;
        var title = e?.Label ?? entry;
        // Read after the host carried out the work: a Toggle entry that is no longer installed was
        // just removed.
        var removed = e != null && e.Toggle && !Prices.Installed(e, v);

        if (_open && _previewed != null && ReferenceEquals(_previewed, e))
            _previewed = null;

        Effects.Workshop(v != null ? v.transform.position : Vector3.zero, category, entry);

        if (_open)
            _surface?.Emit("flash",
                L10n.T(e is { Toggle: true } ? removed ? "{0} removed." : "{0} fitted." : "{0} installed.",
                    title) + (amount > 0 ? " -$" + amount.ToString("N0", CultureInfo.InvariantCulture) : ""));

        _refreshWanted = true;

        if (v != null)
            BodyshopApi.RaisePurchased(v, category, entry);
    }

    /// <summary>"category/entry" into its two halves; category only for a bare id.</summary>
    private static void Split(string arg, out string category, out string entry)
    {
        arg ??= "";

        var i = arg.IndexOf('/');

        // "paint/red" gives "paint" and "red"; "paint" gives "paint" and an empty entry. Only the
        // first '/' splits, so "a/b/c" gives entry "b/c".
        category = i < 0 ? arg : arg.Substring(0, i);
        entry = i < 0 ? "" : arg.Substring(i + 1);
    }

    /// <summary>
    /// Where the eye should stand. A row's own view first, then the category's, then the bay's, then
    /// the default shot; every shot but the bay's is checked with <see cref="FreeView"/>. When a camera
    /// function fails, the camera stays where it is.
    /// </summary>
    private static void MoveCamera(BodyshopEntry entry, bool instant)
    {
        var cam = PlayerSingleton<PlayerCamera>.Instance;

        if (cam == null || _vehicle == null)
            return;

        CameraShot? got = null;
        CameraShot? bayShot = null;
        var fromBay = false;

        try
        {
            if (entry?.Camera != null)
                got = entry.Camera(_vehicle);

            if (got == null && _category?.Camera != null)
                got = _category.Camera(_vehicle);

            // The bay's shot is asked for even when a row or category has a shot, so FreeView can
            // fall back to it.
            if (_bay?.Camera != null)
                bayShot = _bay.Camera(_vehicle);

            if (got == null && bayShot != null)
            {
                got = bayShot;
                fromBay = true;
            }
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Menu] a camera function failed - the camera stays: {ex.Message}");

            return;
        }

        var shot = got ?? DefaultShot(_vehicle);

        // The bay's own shot is taken as placed and never checked for walls.
        if (!fromBay)
            shot = FreeView(_vehicle, shot, bayShot);

        Cutaway.Aim(_vehicle, shot.Eye);

        // The vehicle is set to one side of the space that remains beside the menu: the camera is turned
        // that far the way back, so the same frame is seen with the vehicle further over. The view is not
        // changed, and no aim is altered - only where the subject stands inside it.
        var dir = shot.Target - shot.Eye;

        // LookRotation needs a direction, so an eye on top of its target looks along world
        // forward.
        if (dir.sqrMagnitude < 0.0001f)
            dir = Vector3.forward;

        // A field of view of 1 degree or less is treated as unset; 60 is used instead.
        var fov = shot.Fov > 1f ? shot.Fov : 60f;
        var rotation = Quaternion.LookRotation(dir);

        rotation = Quaternion.AngleAxis(-BesideMenu(fov), Vector3.up) * rotation;

        cam.OverrideTransform(shot.Eye, rotation, instant ? 0f : CameraLerp, false);
        cam.OverrideFOV(fov, instant ? 0f : CameraLerp);
    }

    /// <summary>
    /// Degrees the view's middle must turn so the subject lands centred in the space left of the menu's
    /// columns at this field of view. Zero while the window's proportions are not known yet, so the first
    /// frame is unchanged.
    /// </summary>
    private static float BesideMenu(float fov)
    {
        if (Screen.width <= 0 || Screen.height <= 0)
            return 0f;

        // 596 is the menu's width in page pixels at the 1080 height the page is mounted at, so
        // this is the share of the screen width the menu covers. At 1920x1080 that is 596/1920 =
        // 0.31; at 60 degrees halfV = 0.577 and halfH = 1.026, giving atan(0.31 * 1.026), about
        // 17.7 degrees. Clamped so a very narrow window never asks for more than the full width.
        var fraction = Mathf.Clamp01(596f * Screen.height / 1080f / Screen.width);

        var halfV = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        var halfH = halfV * Screen.width / Screen.height;

        // Turning by atan(fraction * halfH) shifts the subject by fraction/2 of the screen width,
        // which is the distance from the screen's middle to the middle of the space the menu
        // leaves free.
        return Mathf.Atan(fraction * halfH) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Checks that nothing stands between the vehicle and the eye. A blocked shot is first mirrored to
    /// the vehicle's other side. If both sides are blocked, the eye is moved in on the side with more
    /// room, short of the wall, with the view widened so the subject stays the size it was - as long as
    /// the eye then stays clear of the vehicle's box. Otherwise the bay's shot takes over when there is
    /// one, and the shot stays as given when there is not.
    /// Given back as it came whenever that check cannot be done.
    /// </summary>
    internal static CameraShot FreeView(
        LandVehicle v,
        CameraShot s,
        CameraShot? fallback = null
    )
    {
        try
        {
            // Nothing between the vehicle and the eye: the shot stands as given.
            if (!Blocked(v, s.Target, s.Eye, out var direct, out var first))
                return s;

            var t = v.transform;
            // Eye and target are mirrored across the vehicle's length: the same view from its other side.
            var eLocal = t.InverseTransformPoint(s.Eye);
            var tLocal = t.InverseTransformPoint(s.Target);

            var mirrored = new CameraShot(
                t.TransformPoint(new Vector3(-eLocal.x, eLocal.y, eLocal.z)),
                t.TransformPoint(new Vector3(-tLocal.x, tLocal.y, tLocal.z)),
                s.Fov);

            if (!Blocked(v, mirrored.Target, mirrored.Eye, out var free, out var other))
            {
                Core.Log.Msg($"[Menu] camera view blocked {F1(direct)} m out by '{first}' - shown from the other side.");

                return mirrored;
            }

            // Both sides are blocked. The side with more room is taken and the eye moved in along its
            // line to stop short of the wall; the view is widened to match, so the subject stays the
            // size it was drawn at.
            var mirroredFreer = free > direct;
            // The side whose ray ran free further is taken;
            // before is that free run less WallGap.
            var aim = mirroredFreer ? mirrored : s;
            var before = (mirroredFreer ? free : direct) - WallGap;

            var offset = aim.Eye - aim.Target;
            var length = offset.magnitude;
            // The eye must stay outside the vehicle's box, plus MinClearance, along the same line.
            // Otherwise moving in would put the camera inside the body.
            var needed = BoxExit(v, aim.Target, aim.Eye) + MinClearance;

            if (before >= needed && length > 0.01f)
            {
                var fov = s.Fov > 1f ? s.Fov : 60f;
                // The subject keeps its size when tan(fov/2) scales with the eye's distance.
                // Coming in from 4 m to 3 m at 60 degrees gives tan(30) * 4/3 = 0.770, so the view
                // widens to about 75 degrees. The result is capped at MaxFov.
                var widened = Mathf.Min(
                    MaxFov,
                    2f * Mathf.Atan(Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * length / before) * Mathf.Rad2Deg
                );

                var close = new CameraShot(aim.Target + offset * (before / length), aim.Target, widened);

                Core.Log.Msg($"[Menu] camera view blocked on both sides ('{first}' {F1(direct)} m, '{other}' {F1(free)} m) - moved in to {F1(before)} m of {F1(length)} m, view {widened.ToString("F0", CultureInfo.InvariantCulture)} deg.");

                return close;
            }

            if (fallback.HasValue)
            {
                Core.Log.Msg($"[Menu] camera view blocked on both sides and no room before the walls ({F1(before)} m, need {F1(needed)} m) - the bay's camera takes over.");

                return fallback.Value;
            }

            Core.Log.Msg("[Menu] camera view blocked on both sides and no room before the walls - the shot stays, the blockers fade.");

            return s;
        }
        catch (Exception ex)
        {
            Core.Log.Warning($"[Menu] checking the camera's view failed - the shot stays as given: {ex.Message}");

            return s;
        }
    }

    private static string F1(float f) => f.ToString("F1", CultureInfo.InvariantCulture);

    /// <summary>
    /// Metres from a point, in the direction of another, until the ray leaves the vehicle's box.
    /// Zero when the two points coincide.
    /// </summary>
    private static float BoxExit(LandVehicle v, Vector3 from, Vector3 to)
    {
        var t = v.transform;
        var box = LocalBox(v);
        var lFrom = t.InverseTransformPoint(from);
        var dir = t.InverseTransformPoint(to) - lFrom;
        var len = dir.magnitude;

        if (len < 0.0001f)
            return 0f;

        dir /= len;

        var exit = float.PositiveInfinity;

        for (var a = 0; a < 3; a++)
        {
            if (Mathf.Abs(dir[a]) < 0.00001f)
                continue;

            var wall = dir[a] > 0f ? box.max[a] : box.min[a];

            // Slab test in the vehicle's local space: the nearest wall the ray reaches along any
            // axis is where it leaves the box. An axis the ray runs parallel to is skipped.
            exit = Mathf.Min(exit, (wall - lFrom[a]) / dir[a]);
        }

        // A start outside the box can give a negative distance, which is clamped to zero. Local
        // units become metres through the x scale alone, which holds only for a uniformly scaled
        // vehicle.
        return float.IsInfinity(exit) ? 0f : Mathf.Max(0f, exit) * t.lossyScale.x;
    }

    /// <summary>
    /// Colliders along the ray between two points, excluding the vehicle being judged and the player.
    /// <paramref name="free"/> is how far the ray was free; <paramref name="by"/> names the nearest blocker.
    /// </summary>
    private static bool Blocked(LandVehicle v, Vector3 from, Vector3 to, out float free, out string by)
    {
        var d = to - from;
        var len = d.magnitude;

        free = len;
        by = "";

        // A ray shorter than a centimetre is never reported as blocked, and free stays its length.
        if (len < 0.01f)
            return false;

        var player = Player.Local != null ? Player.Local.transform : null;
        var box = LocalBox(v);

        // Every layer is asked, triggers left out; the nearest hit wins.
        foreach (var h in Physics.RaycastAll(from, d / len, len, ~0, QueryTriggerInteraction.Ignore))
        {
            var col = h.collider;

            if (col == null || col.transform.IsChildOf(v.transform))
                continue;

            if (player != null && col.transform.IsChildOf(player))
                continue;

            // A hit inside the vehicle's own box is not a wall in the way.
            if (box.Contains(v.transform.InverseTransformPoint(h.point)))
                continue;

            if (h.distance < free)
            {
                free = h.distance;
                by = Path(col.transform);
            }
        }

        // With no counted hit, free equals len and the result is false.
        return free < len;
    }

    /// <summary>A transform's name and the two names above it: "NightShop/interior/StorageRacks_1".</summary>
    private static string Path(Transform t)
    {
        var path = t.name;

        for (var i = 0; i < 2 && t.parent != null; i++)
        {
            t = t.parent;
            path = t.name + "/" + path;
        }

        return path;
    }

    /// <summary>
    /// A three-quarter view across the bay from above, looking back at the vehicle: what a spot with no
    /// camera of its own shows.
    /// </summary>
    internal static CameraShot DefaultShot(LandVehicle v)
    {
        var b = LocalBox(v);

        // Example: extents (1, 0.8, 2.2) give r = 2.2 and an eye at center + (-2.64, 1.24, 3.52).
        var r = Mathf.Max(b.extents.x, b.extents.z);

        // Near the vehicle and above it, so little of the garage stands between eye and vehicle.
        var eyeLocal = b.center + new Vector3(-r * 1.2f, b.extents.y * 0.8f + 0.6f, r * 1.6f);

        return CameraShot.Around(v, eyeLocal, b.center, 60f);
    }

    /// <summary>
    /// The vehicle's box from <see cref="LocalBox"/>, put into world space.
    /// </summary>
    internal static Bounds Bounds(LandVehicle v)
    {
        var box = LocalBox(v);
        var t = v.transform;
        var world = new Bounds(t.TransformPoint(box.center), Vector3.zero);

        for (var i = 0; i < 8; i++)
            world.Encapsulate(t.TransformPoint(box.center + Vector3.Scale(box.extents, Corner(i))));

        return world;
    }

    /// <summary>
    /// The vehicle's box in its own local space, taken from its enabled, solid colliders: a box collider
    /// by its own box, a mesh collider by its mesh's box, any other by its world bounds. A vehicle with
    /// no collider at all falls back to its opaque renderers, and to a two-metre box when it has none.
    /// </summary>
    internal static Bounds LocalBox(LandVehicle v)
    {
        var t = v.transform;
        var box = new Box();

        foreach (var c in v.GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger)
                continue;

            var bx = c.TryCast<BoxCollider>();

            if (bx != null)
                box.Add(t, bx.transform, new Bounds(bx.center, bx.size));
            else if (c.TryCast<MeshCollider>() is { sharedMesh: not null } mc)
                box.Add(t, mc.transform, mc.sharedMesh.bounds);
            else
                box.Add(t, null, c.bounds);
        }

        if (box.Any)
            return box.B;

        // Without any collider the renders are all there is to go by. Glass (transparent queue) is left
        // out, and parts turned off or too small to be part of the body are not let into the box.
        foreach (var r in v.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled || r.isPartOfStaticBatch)
                continue;

            var m = r.sharedMaterial;

            // Queue 2500 and above is past opaque geometry, so glass and other see-through parts
            // never widen the box.
            if (m != null && m.renderQueue >= 2500)
                continue;

            var f = r.GetComponent<MeshFilter>();
            var mesh = f != null ? f.sharedMesh : null;

            if (mesh == null || mesh.bounds.size.sqrMagnitude < 0.0001f)
                continue;

            box.Add(t, r.transform, mesh.bounds);
        }

        // With neither a solid collider nor an opaque mesh, a 2 m cube around the origin stands in
        // so the camera code always has a box.
        return box.Any ? box.B : new Bounds(Vector3.zero, Vector3.one * 2f);
    }

    /// <summary>The vehicle's box and its eight largest renderers, largest first, for diagnostics.</summary>
    internal static List<string> BoxReport()
    {
        var lines = new List<string>();

        if (_vehicle == null)
        {
            lines.Add("box: no menu open");

            return lines;
        }

        var t = _vehicle.transform;

        lines.Add($"box: {LocalBox(_vehicle)}");

        var rows = new List<(float, string)>();

        // Unlike LocalBox, see-through and tiny meshes are listed too, ranked by their diagonal in
        // the vehicle's space.
        foreach (var r in _vehicle.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled || r.isPartOfStaticBatch)
                continue;

            var f = r.GetComponent<MeshFilter>();
            var mesh = f != null ? f.sharedMesh : null;

            if (mesh == null)
                continue;

            var b = mesh.bounds;
            var vb = new Bounds(t.InverseTransformPoint(r.transform.TransformPoint(b.center)), Vector3.zero);

            for (var i = 0; i < 8; i++)
                vb.Encapsulate(t.InverseTransformPoint(r.transform.TransformPoint(b.center + Vector3.Scale(b.extents, Corner(i)))));

            var name = r.name;

            for (var p = r.transform.parent; p != null && p != t; p = p.parent)
                name = p.name + "/" + name;

            rows.Add((vb.size.magnitude, $"{name} {vb}"));
        }

        rows.Sort((x, y) => y.Item1.CompareTo(x.Item1));

        for (var i = 0; i < rows.Count && i < 8; i++)
            lines.Add("  " + rows[i].Item2);

        return lines;
    }

    /// <summary>
    /// Bit 0 picks x, bit 1 y, bit 2 z: 0 is (-1,-1,-1) and 7 is (1,1,1).
    /// </summary>
    private static Vector3 Corner(int i) => new(
        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

    /// <summary>
    /// A box grown from points: the first point starts it, so an empty box never holds the origin.
    /// </summary>
    private sealed class Box
    {
        internal Bounds B;
        internal bool Any;

        internal void Add(Transform vehicle, Transform space, Bounds local)
        {
            // A zero-size box is dropped, so a point-like collider or mesh cannot stretch the box
            // towards its position.
            if (local.size.sqrMagnitude < 0.0001f)
                return;

            // The eight corners, each put as a point into the vehicle's own space.
            for (var i = 0; i < 8; i++)
            {
                var p = local.center + Vector3.Scale(local.extents, Corner(i));

                // A null space means the bounds are already in world space, as Collider.bounds is.
                var to = vehicle.InverseTransformPoint(space != null ? space.TransformPoint(p) : p);

                if (!Any)
                {
                    // The first corner seeds the box rather than Encapsulate on a default Bounds,
                    // which would always take in the vehicle's origin.
                    B = new Bounds(to, Vector3.zero);
                    Any = true;
                }
                else
                {
                    B.Encapsulate(to);
                }
            }
        }
    }

    // -------- the frame while it is up --------

    /// <summary>
    /// One frame: closes on request or when the vehicle is gone, hands the keys to the page, and keeps
    /// the list and the cash display current.
    /// </summary>
    internal static void Tick()
    {
        if (!_open)
            return;

        // Runs before the close checks, every frame the menu is up.
        Cutaway.Tick();

        if (_closeRequested)
        {
            Close("the player left the menu");

            return;
        }

        // The vehicle must still be there - the game removing it takes the menu with it.
        if (_vehicle == null || ShopNet.VehicleById(_vehicleId) == null)
        {
            Close("the vehicle is gone");

            return;
        }

        var kb = Keyboard.current;

        if (kb != null)
        {
            if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame)
                _surface?.Emit("key", "up");

            if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame)
                _surface?.Emit("key", "down");

            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)
                _surface?.Emit("key", "enter");

            if (kb.dKey.wasPressedThisFrame)
                _surface?.Emit("key", "enter");

            if (kb.aKey.wasPressedThisFrame)
                _surface?.Emit("key", "back");
        }

        if (_refreshWanted)
        {
            _refreshWanted = false;

            _surface?.Emit("refresh", "");
        }

        // The balance is polled four times a second on unscaled time and sent only when it
        // changed.
        if (Time.unscaledTime >= _nextCash)
        {
            _nextCash = Time.unscaledTime + 0.25f;

            var b = Payment.Cash();

            if (b != _shownCash)
            {
                _shownCash = b;

                _surface?.Emit("cash", b.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    private static int _vehicleId = -1;

    /// <summary>
    /// int.MinValue means nothing has been shown yet.
    /// </summary>
    private static int _shownCash = int.MinValue;

    /// <summary>Leaves the menu and gives the camera and the UI back to the game.</summary>
    internal static void Close(string why)
    {
        // Safe to call when the menu never opened: cleanup runs, but the host and listeners are
        // told only if it was open. Vehicle and garage are kept first because they are cleared
        // below.
        var wasOpen = _open;
        var v = _vehicle;
        var g = _garage;

        if (wasOpen)
        {
            LeaveCategory();

            Sounds.MusicOff();
        }

        Cutaway.Clear();

        _open = false;
        _closeRequested = false;

        _busy = false;


        try
        {
            if (Surfaces.IsMounted(SurfaceId))
                Surfaces.Unmount(SurfaceId);
        }
        catch (Exception ex)
        {
            Core.Log.Warning($"[Menu] unmounting the page failed: {ex.Message}");
        }

        if (_canvas != null)
            UnityEngine.Object.Destroy(_canvas);

        _canvas = null;
        _surface = null;

        var cam = PlayerSingleton<PlayerCamera>.Instance;

        // The camera override was only set once the menu opened, so it is only released then.
        if (cam != null && wasOpen)
        {
            try
            {
                cam.StopTransformOverride(0f, true, true);
                cam.StopFOVOverride(0f);
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[Menu] releasing the camera failed: {ex.Message}");
            }
        }

        if (_state != null)
        {
            try
            {
                _state.PopFromDefaultParent();
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[Menu] popping the UI state failed: {ex.Message}");
            }
        }

        if (_stateObject != null)
            UnityEngine.Object.Destroy(_stateObject);

        _state = null;
        _stateObject = null;
        _vehicle = null;
        _bay = null;

        if (!wasOpen)
            return;

        if (g != null)
            ShopNet.ToHost("req.close", g, ShopNet.MyCode());

        Core.Log.Msg($"[Menu] closed ({why}).");

        if (v != null)
            BodyshopApi.RaiseMenu(v, false);
    }

    /// <summary>Leaves the menu before the scene and the UI it manages go away - and clears what was
    /// remembered across scene loads, which a new scene has no use for.</summary>
    internal static void SceneChanged(string scene)
    {
        // The Escape listener belonged to the old scene; the next open registers again. A pending
        // request is dropped too, so its answer is ignored.
        _exitRegistered = false;
        _pendingGarage = null;

        if (_open)
            Close($"scene '{scene}' loaded");
    }
}
