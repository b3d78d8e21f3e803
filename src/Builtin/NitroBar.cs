using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// The stamina bar shows the nitro tank (Nitro) while the player drives a
/// car with the Nitrous Kit: its fills are tinted blue, the value is the
/// tank, the bar holds briefly after each change and then fades out. Hide
/// hands the bar back with the current stamina and the game's own tints.
/// </summary>
internal static class NitroBar
{
    private const float ShowTime = 1.5f;         // holds after the last change
    private const float FadeTime = 0.5f;         // then fades out over this
    private static readonly Color Blue = new(0.3f, 0.62f, 1f, 0.85f);

    private static UnityEngine.UI.Image[] _fills;     // the bar's own fill images (first show only)
    private static Color[] _fillColours;              // the game's tints, handed back on Hide
    private static StaminaBar _bar;
    private static bool _driving;
    private static bool _gaveUp;
    private static float _changedAt;
    private static float _shown = -1f;           // the fill value written

    internal static void Reset()
    {
        _bar = null; _fills = null; _fillColours = null; _driving = false;
        _gaveUp = false; _shown = -1f;
    }

    internal static void Show(float tank)
    {
        var bar = Bar();
        if (bar == null) return;
        try
        {
            if (!_driving)
            {
                _driving = true;
                _changedAt = -2f;             // show the opening value now
                int tinted = Tint(bar);
                Core.Log.Msg($"[Nitro] the stamina bar shows the nitro tank ({tinted} fill(s) blue).");
            }
            // Writes only on a real change, so a tank that holds still lets the bar fade. A tank
            // refilled to full vanishes 2 s later.
            if (Mathf.Abs(tank - _shown) > 0.0005f)
            {
                _shown = tank;
                _changedAt = Time.time;
                foreach (var slider in bar.Sliders)
                    if (slider != null) slider.value = tank;
            }
            float age = Time.time - _changedAt;
            // Full for 1.5 s after a change, then falls linearly to 0 over 0.5 s: at 1.75 s the
            // alpha is 0.5.
            bar.Group.alpha = age < ShowTime
                ? 1f
                : Mathf.Clamp01(1f - (age - ShowTime) / FadeTime);
        }
        catch (System.Exception e)
        {
            Core.Log.Error($"[Nitro] showing the tank in the stamina bar failed - the bar is left alone: {e.Message}");
            _bar = null;                       // Bar() gives up from now on
            // Cleared only by Reset, which lets the next Show search again.
            _gaveUp = true;
        }
    }

    /// <summary>Hands the bar back to the game: the current stamina, a
    /// hidden bar and the game's own tints.</summary>
    internal static void Hide()
    {
        // Tick calls Hide every frame while no fitted car is driven, so this guard makes the
        // hand-back run once per drive.
        if (!_driving) return;
        _driving = false;
        // The next Show then writes its value however close it is to the last one.
        _shown = -1f;
        var bar = _bar;
        if (bar == null) return;               // nothing was shown
        try
        {
            // the current stamina, or a full bar without a player movement
            float value = PlayerSingleton<PlayerMovement>.InstanceExists
                ? PlayerSingleton<PlayerMovement>.Instance.CurrentStaminaReserve / PlayerMovement.StaminaReserveMax
                : 1f;
            foreach (var slider in bar.Sliders)
                if (slider != null) slider.value = value;
            bar.Group.alpha = 0f;
            if (_fills != null)
                for (int i = 0; i < _fills.Length; i++)
                    if (_fills[i] != null) _fills[i].color = _fillColours[i];
            Core.Log.Msg("[Nitro] the stamina bar shows stamina again.");
        }
        catch (System.Exception e)
        {
            Core.Log.Warning($"[Nitro] handing the stamina bar back failed: {e.Message}");
        }
    }

    /// <summary>Finds each slider's own fill image once, remembers the
    /// game's tints, and paints the fills blue.</summary>
    /// <returns>The fills tinted blue.</returns>
    private static int Tint(StaminaBar bar)
    {
        // Captured only once, while the fills still wear the game's tints. A second capture would
        // save the blue, and Hide could no longer restore the originals.
        if (_fills == null)
        {
            var sliders = bar.Sliders;
            _fills = new UnityEngine.UI.Image[sliders.Length];
            _fillColours = new Color[sliders.Length];
            for (int i = 0; i < sliders.Length; i++)
            {
                var fill = sliders[i] != null && sliders[i].fillRect != null
                    ? sliders[i].fillRect.GetComponent<UnityEngine.UI.Image>() : null;
                _fills[i] = fill;
                if (fill != null)
                    _fillColours[i] = fill.color;
                else
                    Core.Log.Warning($"[Nitro] stamina slider {i} has no fill image - that half stays white.");
            }
        }
        int tinted = 0;
        foreach (var fill in _fills)
            if (fill != null) { fill.color = Blue; tinted++; }
        return tinted;
    }

    private static StaminaBar Bar()
    {
        if (_bar != null) return _bar;
        if (_gaveUp) return null;
        // true includes inactive objects, so a bar that is hidden at search time is still found.
        _bar = Object.FindObjectOfType<StaminaBar>(true);
        if (_bar == null || _bar.Sliders == null || _bar.Group == null)
        {
            // A miss is not searched again every frame; only Reset allows a new search.
            _gaveUp = true;                    // logged once
            _bar = null;
            Core.Log.Warning("[Nitro] no stamina bar in the HUD - the nitro tank is not shown.");
        }
        return _bar;
    }
}
