using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Core.Audio;
using MarcosBodyshop.Net;
using MarcosBodyshop.Shop;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

internal static class NitroSound
{
    /// <summary>
    /// Name of the child object holding a car's two sources.
    /// </summary>
    private const string HostName = "bodyshop_nitro_sound";

    // The loop sits under the burn - the engagement cuts in on top of it and the release plays over its fade-out.
    private const float LoopVolume = 0.55f;
    private const float EngageVolume = 0.9f;
    private const float ReleaseVolume = 0.8f;
    private const float FadeIn = 0.15f;
    private const float FadeOut = 0.2f;

    // Audible at 60 m like an engine note, so the burn is heard coming.
    private const float Near = 4f, Far = 60f;

    private static AudioClip _engage, _loop, _release;
    private static bool _clipsTried, _clipsOk;

    private static readonly Dictionary<int, Car> _cars = new();

    /// <summary>
    /// A car's sound state; Host stays null until the car is found, and Built tells a car that left
    /// apart from one not found yet.
    /// </summary>
    private sealed class Car
    {
        internal GameObject Host;
        internal AudioSource Loop;
        internal AudioSource Shot;
        internal bool Built, On, Engage, Release;
        internal float Level;
    }

    /// <summary>Host and every client: drives a car's nitro sound from its flag. The loop fades, the engagement and the release
    /// play once.</summary>
    internal static void Set(int vehicle, bool on)
    {
        // Clips that fail to load leave every car silent; the load is tried once.
        if (!Clips()) return;
        if (!_cars.TryGetValue(vehicle, out var car))
        {
            // An off for a car with no state has nothing to stop.
            if (!on) return;
            _cars[vehicle] = car = new Car();
        }

        if (car.On == on) return;
        car.On = on;
        car.Engage = on;
        // The release only plays when sources exist; an off before building is silent.
        car.Release = !on && car.Built;
        Core.Log.Msg("[NitroSound] sound " + (on ? "on" : "off") + " for net " + vehicle + ".");
    }

    /// <summary>Per frame: fades the looping bed, fires the shots, and builds the sources on the first burn - once the car is here.</summary>
    internal static void Tick()
    {
        if (_cars.Count == 0) return;
        var volume = Sounds.Setting(EAudioType.Vehicles);
        var dt = Time.deltaTime;
        // Copied keys, since entries are removed while looping.
        foreach (var id in new List<int>(_cars.Keys))
        {
            var car = _cars[id];
            if (car.Host == null)
            {
                // A built host that is now null was destroyed with its car, so its entry goes too.
                if (car.Built)
                {
                    _cars.Remove(id);
                    Core.Log.Msg("[NitroSound] net " + id + " is gone - its nitro sound went with it.");
                    continue;
                }

                if (!car.On)
                {
                    _cars.Remove(id); // asked off before the car ever got here - nothing to build, nothing to drop in the log
                    continue;
                }

                var lv = ShopNet.VehicleById(id);
                if (lv == null)
                {
                    _cars.Remove(id);
                    Core.Log.Warning("[NitroSound] net " + id + " is not here - no nitro sound.");
                    continue;
                }

                try
                {
                    Build(car, lv.transform, id);
                }
                catch (Exception e)
                {
                    _cars.Remove(id);
                    if (car.Host != null) UnityEngine.Object.Destroy(car.Host);
                    Core.Log.Error("[NitroSound] making the sources for net " + id + " failed - its nitro stays silent: " + e);
                    continue;
                }
            }

            try
            {
                // Every frame, so a change of the volume setting is heard at once.
                car.Shot.volume = volume;

                if (car.Engage)
                {
                    car.Engage = false;
                    car.Shot.PlayOneShot(_engage, EngageVolume);
                    if (!car.Loop.isPlaying) car.Loop.Play(); // never restart it from the top over a light tap
                }

                if (car.Release)
                {
                    car.Release = false;
                    car.Shot.PlayOneShot(_release, ReleaseVolume);
                }

                // The bed swells in under the engagement and fades out under the release.
                car.Level = Mathf.MoveTowards(car.Level, car.On ? 1f : 0f, dt / (car.On ? FadeIn : FadeOut));
                car.Loop.volume = car.Level * LoopVolume * volume;
                // Stopped only once silent, so a new burn during the fade picks up the playing
                // loop.
                if (!car.On && car.Level <= 0f && car.Loop.isPlaying) car.Loop.Stop();
            }
            catch (Exception e)
            {
                _cars.Remove(id);
                if (car.Host != null) UnityEngine.Object.Destroy(car.Host);
                Core.Log.Error("[NitroSound] playing the nitro sound of net " + id + " failed - its sources are removed: " + e);
            }
        }
    }

    private static void Build(Car car, Transform vehicle, int id)
    {
        // Under the car, so it leaves with the car.
        car.Host = new GameObject(HostName);
        car.Built = true;
        // false keeps local coordinates, so the position below is relative to the car.
        car.Host.transform.SetParent(vehicle, false);

        // At the exhaust - the pipe exit Flames found - so the burn is heard where it is; at the car's own position when that pipe
        // was not found.
        var pipe = Flames.TryExhaust(id, out var at);
        car.Host.transform.localPosition = pipe ? at : Vector3.zero;

        car.Loop = Source(car.Host);
        car.Loop.clip = _loop;
        car.Loop.loop = true;
        car.Loop.volume = 0f;
        car.Shot = Source(car.Host);
        Core.Log.Msg("[NitroSound] net " + id + ": sources made at the " + (pipe ? "exhaust" : "car root") + ".");
    }

    private static AudioSource Source(GameObject host)
    {
        var source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = Near;
        source.maxDistance = Far;
        // No doppler, so passing cars do not bend the pitch.
        source.dopplerLevel = 0f;
        Shop.Sounds.Mixer(source, false);
        return source;
    }

    private static bool Clips()
    {
        if (_clipsTried) return _clipsOk;
        _clipsTried = true;
        try
        {
            _engage = Clip("bodyshop_nitro_engage", "nitro-engage");
            _loop = Clip("bodyshop_nitro_loop", "nitro-loop");
            _release = Clip("bodyshop_nitro_release", "nitro-release");
            // All three clips are needed; any missing one keeps every nitro sound silent.
            _clipsOk = _engage != null && _loop != null && _release != null;
            if (_clipsOk) Core.Log.Msg("[NitroSound] nitro sounds loaded.");
            else Core.Log.Error("[NitroSound] a nitro sound is missing - nitro stays silent.");
        }
        catch (Exception e)
        {
            Core.Log.Error("[NitroSound] making the nitro sounds failed - nitro stays silent: " + e);
        }

        return _clipsOk;
    }

    private static AudioClip Clip(string name, string file)
    {
        var c = HornShop.Pcm(name, file);
        // Kept loaded while no source plays it.
        if (c != null) c.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    /// <summary>One line: how the nitro sound stands.</summary>
    internal static string Describe()
    {
        var on = 0;
        foreach (var c in _cars.Values)
            if (c.On)
                on++;
        return "nitro sound on " + on + " of " + _cars.Count + " tracked car(s)";
    }

    /// <summary>
    /// Destroys the child objects still alive, then forgets every car.
    /// </summary>
    internal static void Reset()
    {
        foreach (var c in _cars.Values)
            if (c.Host != null)
                UnityEngine.Object.Destroy(c.Host);
        _cars.Clear();
    }
}
