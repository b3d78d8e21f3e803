using System.Collections.Generic;
using Il2CppScheduleOne.Core.Audio;
using MarcosBodyshop.Shop;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// The nitro bottle pops once when it is opened and hisses the rest of the
/// burn: a one-shot pop, a looping hiss faded in, and a one-shot pop when it
/// is shut. The sources live on an object parented to the car, at the
/// exhaust when Flames knows one (Flames.TryExhaust), else at the car root.
/// </summary>
internal static class NitroSound
{
    private const string HostName = "bodyshop_nitro_sound";
    /// <summary>The hiss loop's level.</summary>
    private const float LoopVolume = 0.55f;
    /// <summary>The pop level at each end of the burn.</summary>
    private const float EngageVolume = 0.9f;
    private const float ReleaseVolume = 0.8f;
    private const float FadeIn = 0.15f;
    private const float FadeOut = 0.2f;
    private const float Near = 4f;
    private const float Far = 60f;

    private static AudioClip _engage, _loop, _release;
    private static bool _clipsTried, _clipsOk;

    private sealed class Car
    {
        internal GameObject Host;              // the sources' object, parented to the car
        internal AudioSource Loop, Shot;
        internal bool Built;                   // sources made - a missing host then means they are gone
        internal bool On;                      // burning wished
        internal bool Engage, Release;         // one-shot edges, set on the wish change
        internal float Level;                  // the hiss' fade
    }

    // net id -> the car's nitro sound state
    private static readonly Dictionary<int, Car> _cars = new();

    /// <summary>A burn on/off wish for a vehicle.</summary>
    /// <param name="vehicle">The vehicle's net id.</param>
    /// <param name="on">Burning now.</param>
    internal static void Set(int vehicle, bool on)
    {
        if (!Clips()) return;
        if (!_cars.TryGetValue(vehicle, out var c))
        {
            // An off for an untracked car makes no record.
            if (!on) return;
            c = _cars[vehicle] = new Car();    // only while the car burns
        }
        // A repeated wish changes nothing, so each pop fires once per real change.
        if (c.On == on) return;
        c.On = on;
        c.Engage = on;
        c.Release = !on && c.Built;            // no closing pop without sources
        Core.Log.Msg($"[NitroSound] sound {(on ? "on" : "off")} for net {vehicle}.");
    }

    /// <summary>Builds, plays and fades the tracked cars' sources; cars whose
    /// sources are gone are dropped.</summary>
    internal static void Tick()
    {
        if (_cars.Count == 0) return;
        float volume = Sounds.Setting(EAudioType.FX);
        float dt = Time.deltaTime;
        // Iterates a copy of the keys, since records are removed inside the loop.
        foreach (var id in new List<int>(_cars.Keys))
        {
            var c = _cars[id];
            // A destroyed Unity object compares equal to null, so this also catches a host that
            // went with its car.
            if (c.Host == null)
            {
                if (c.Built)
                {
                    // the scene went with it - nothing to fade out of: untrack
                    _cars.Remove(id);
                    Core.Log.Msg($"[NitroSound] net {id} is gone - its nitro sound went with it.");
                    continue;
                }
                if (!c.On) { _cars.Remove(id); continue; }   // an idle wish never built - forget it
                var lv = MarcosBodyshop.Net.ShopNet.VehicleById(id);
                if (lv == null)
                {
                    _cars.Remove(id);
                    Core.Log.Warning($"[NitroSound] net {id} is not here - no nitro sound.");
                    continue;
                }
                try { Build(c, lv.transform, id); }
                catch (System.Exception ex)
                {
                    _cars.Remove(id);
                    // A host made before the failure is destroyed along with its record.
                    if (c.Host != null) Object.Destroy(c.Host);
                    Core.Log.Error($"[NitroSound] making the sources for net {id} failed - its nitro stays silent: {ex}");
                    continue;
                }
            }
            try
            {
                // Follows the FX setting each frame; PlayOneShot's level multiplies it.
                c.Shot.volume = volume;
                // The engage pop restarts the loop if an earlier fade-out stopped it.
                if (c.Engage) { c.Engage = false; c.Shot.PlayOneShot(_engage, EngageVolume); if (!c.Loop.isPlaying) c.Loop.Play(); }
                if (c.Release) { c.Release = false; c.Shot.PlayOneShot(_release, ReleaseVolume); }
                // The hiss goes from silent to full in 0.15 s and back to silent in 0.2 s.
                c.Level = Mathf.MoveTowards(c.Level, c.On ? 1f : 0f, dt / (c.On ? FadeIn : FadeOut));
                c.Loop.volume = c.Level * LoopVolume * volume;
                // The loop stops only when fully faded. The idle record stays tracked until its
                // host is gone or Reset runs.
                if (!c.On && c.Level <= 0f && c.Loop.isPlaying) c.Loop.Stop();
            }
            catch (System.Exception e)
            {
                _cars.Remove(id);
                if (c.Host != null) Object.Destroy(c.Host);
                Core.Log.Error($"[NitroSound] playing the nitro sound of net {id} failed - its sources are removed: {e}");
            }
        }
    }

    /// <param name="c">The car's record.</param>
    /// <param name="car">The car transform the sources are parented to.</param>
    /// <param name="id">The net id.</param>
    private static void Build(Car c, Transform car, int id)
    {
        c.Host = new GameObject(HostName);
        c.Built = true;                // a lost host counts as gone from now on
        // false keeps the local values, so the position set below is relative to the car.
        c.Host.transform.SetParent(car, false);
        // at the exhaust tip (Flames), the root as the fallback
        bool tipped = Flames.TryExhaust(id, out var at);
        c.Host.transform.localPosition = tipped ? at : Vector3.zero;
        c.Loop = Source(c.Host);
        c.Loop.clip = _loop;
        c.Loop.loop = true;
        // Silent at first; Tick fades it in.
        c.Loop.volume = 0f;
        c.Shot = Source(c.Host);
        Core.Log.Msg($"[NitroSound] net {id}: sources made at the {(tipped ? "exhaust" : "car root")}.");
    }

    private static AudioSource Source(GameObject host)
    {
        var s = host.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = 1f;                               // positional
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        // Full level within 4 m, then a logarithmic fall-off that stops attenuating past 60 m.
        s.minDistance = Near;
        s.maxDistance = Far;
        // No pitch shift with the car's speed.
        s.dopplerLevel = 0f;
        Sounds.Mixer(s, false);
        return s;
    }

    /// <summary>The three clips, loaded once - once for good after a
    /// failure, so no retry loop rebuilds clips every frame.</summary>
    private static bool Clips()
    {
        // One attempt per run; Reset does not clear it.
        if (_clipsTried) return _clipsOk;
        _clipsTried = true;
        try
        {
            _engage = Clip("bodyshop_nitro_engage", "nitro-engage");
            _loop = Clip("bodyshop_nitro_loop", "nitro-loop");
            _release = Clip("bodyshop_nitro_release", "nitro-release");
            _clipsOk = _engage != null && _loop != null && _release != null;
            if (_clipsOk) Core.Log.Msg("[NitroSound] nitro sounds loaded.");
            else Core.Log.Error("[NitroSound] a nitro sound is missing - nitro stays silent.");
        }
        catch (System.Exception e)
        {
            Core.Log.Error($"[NitroSound] making the nitro sounds failed - nitro stays silent: {e}");
        }
        return _clipsOk;
    }

    /// <summary>One WAV as a clip that is never unloaded as unused.</summary>
    /// <param name="name">The clip name.</param>
    /// <param name="file">The WAV's name without the extension.</param>
    /// <returns>The clip, or null.</returns>
    private static AudioClip Clip(string name, string file)
    {
        var c = HornShop.Pcm(name, file);
        // Keeps the clip through Resources.UnloadUnusedAssets while no source holds it.
        if (c != null) c.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    /// <summary>The state line.</summary>
    /// <returns>The nitro sound's state line.</returns>
    internal static string Describe()
    {
        int on = 0;
        foreach (var c in _cars.Values) if (c.On) on++;
        return $"nitro sound on {on} of {_cars.Count} tracked car(s)";
    }

    internal static void Reset()
    {
        // Every host is destroyed, so no source outlives its record.
        foreach (var c in _cars.Values)
            if (c.Host != null) Object.Destroy(c.Host);
        _cars.Clear();
    }
}
