using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using MarcosBodyshop.Builtin;
using MelonLoader;
using UnityEngine;

namespace MarcosBodyshop.Shop;

/// <summary>
/// Everything the shop makes audible: the install sound of every purchase, the horn preview
/// and the music of the workshop radio.
///
/// Every sound plays through the game's own mixer: music on the game's music channel,
/// everything else on the game's main channel, each scaled by the player's volume setting.
/// Without a usable channel the source plays at full volume and says so in the log.
///
/// THE INSTALL SOUND. A paint or tint purchase plays the game's spray clip; every other part
/// plays the shop's own install sound, which is also the fallback when the spray clip is not
/// loaded.
///
/// THE RADIO. The mesh and materials of the game's own radio model are copied onto an object
/// of the shop's own, and the music loops from there.
/// </summary>
internal static class Sounds
{
    /// <summary>
    /// Both names are matched exactly and case-sensitively against the names of clips the game has
    /// already loaded. A renamed or unloaded clip makes that sound skip, or for the spray, fall
    /// back.
    /// </summary>
    private const string SprayClip = "spray three times", MusicClip = "goat-uk-drill-music-20930";

    /// <summary>The name of the game's radio model.</summary>
    private const string RadioModel = "SM_Item_Radio_01";

    /// <summary>Where the workshop radio stands and its turn; Place() moves it.</summary>
    internal static Vector3 RadioAt = new(8.72f, 1.07f, -8.72f);
    internal static float RadioYaw = 195f;

    /// <summary>
    /// Where the game keeps its own radio model - RV, pawn shop, intro - tried in this order.
    /// </summary>
    private static readonly string[] RadioPaths = new[]
    {
        "@Properties/RV/RV/SM_Item_Radio_01",
        "Map/Hyland Point/Region_Northtown/Pawn shop/SM_Item_Radio_01",
        "@Managers/@Intro/Container/RV/SM_Item_Radio_01",
    };

    /// <summary>
    /// MusicVolume also sets the fade speed: the level moves MusicVolume / FadeSeconds per second,
    /// so a full fade in or out takes FadeSeconds whatever the target is, for example 0.35 over 0.8
    /// s, or about 0.44 per second.
    /// </summary>
    private const float MusicVolume = 0.35f, FadeSeconds = 0.8f, FitVolume = 0.9f, HornVolume = 0.8f;
    private const float RadioNear = 3f, RadioFar = 28f;

    /// <summary>
    /// _fitTried stops a failed build from being retried on every purchase. Reset() leaves both
    /// fields alone, so the built clip outlives scene changes.
    /// </summary>
    private static AudioClip _fit;
    private static bool _fitTried;
    private static GameObject _radio;
    private static AudioSource _music, _horn;

    /// <summary>Current and target music level, before the player's music volume is applied.</summary>
    private static float _level, _target;
    /// <summary>
    /// This holds the running fade coroutine, and null means no fade loop is running. MusicOn()
    /// starts a loop only when this is null.
    /// </summary>
    private static object _musicLoop;

    /// <summary>
    /// The player's volume for a mixer category in 0..1, or full volume when the game's audio
    /// manager is not there or can't be read.
    /// </summary>
    internal static float Setting(EAudioType type)
    {
        try
        {
            // GetVolume is called with true; the value is taken to be in 0..1 because it
            // multiplies straight into AudioSource volumes.
            if (Singleton<AudioManager>.InstanceExists) return Singleton<AudioManager>.Instance.GetVolume(type, true);
        }
        catch (Exception e) { Core.Log.Warning($"[Sound] reading the {type} volume failed - full volume: {e.Message}"); }

        return 1f;
    }

    internal static void Fitted(string category, string entry, Vector3 at)
    {
        // A null category or entry counts as empty, so it never throws and selects the shop's own
        // sound. For example, category "Paint" or entry "TintDark" picks the spray clip.
        var spray = (category ?? "").IndexOf("paint", StringComparison.OrdinalIgnoreCase) >= 0 || (entry ?? "").StartsWith("tint", StringComparison.OrdinalIgnoreCase);
        var clip = spray ? Game(SprayClip) : Fit();
        if (clip == null && spray) clip = Fit(); // the game's spray clip missing - nothing silent over a purchase
        if (clip == null) { Core.Log.Warning($"[Sound] no install sound for {category}/{entry} - the purchase stays silent."); return; }
        try
        {
            var cam = Camera.main;
            // The clip plays at the camera when there is one, so a 3D one-shot is heard at full
            // strength wherever the car stands. The given spot is used only without a main camera.
            AudioSource.PlayClipAtPoint(clip, cam != null ? cam.transform.position : at, FitVolume * Setting(EAudioType.World));
            Core.Log.Msg($"[Sound] {category}/{entry}: played '{clip.name}'.");
        }
        catch (Exception e) { Core.Log.Warning($"[Sound] the install sound '{clip.name}' failed: {e.Message}"); }
    }

    /// <summary>
    /// The horn preview - a 3D voice at the given spot, left to ring out. One preview at a
    /// time (a new one cuts the last off).
    /// </summary>
    internal static void Horn(AudioClip clip, Vector3 at)
    {
        if (clip == null) return;
        // The source is built lazily once and kept across calls until Reset() destroys it.
        // DontDestroyOnLoad keeps it alive through scene loads in between.
        if (_horn == null)
        {
            var go = new GameObject("bodyshop_horn_preview");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _horn = go.AddComponent<AudioSource>();
            _horn.playOnAwake = false;
            _horn.spatialBlend = 1f;
            _horn.rolloffMode = AudioRolloffMode.Logarithmic;
            _horn.minDistance = 3f;
            _horn.maxDistance = 40f;
            Mixer(_horn, music: false);
        }

        if (_horn.isPlaying)
            Core.Log.Msg($"[Sound] horn preview '{(_horn.clip != null ? _horn.clip.name : "?")}' cut for '{clip.name}'.");

        // Stop comes before the clip is swapped, so the previous preview is cut rather than
        // overlapped. Only one horn voice exists.
        _horn.Stop();
        _horn.transform.position = at;
        _horn.clip = clip;
        _horn.volume = HornVolume * Setting(EAudioType.World);
        _horn.Play();
    }

    /// <summary>
    /// The world just loaded - place the radio there. Radio() reuses the radio already placed
    /// if this runs twice.
    /// </summary>
    internal static void WorldLoaded()
    {
        // Radio() can only throw in its unguarded part (component copies), and a failure here is
        // not rethrown. MusicOn() would later call Radio() again and reuse whatever _radio was
        // already created.
        try { Radio(); }
        catch (Exception e) { Core.Log.Error($"[Sound] placing the workshop radio failed - the music plays from the menu's spot: {e}"); }
    }

    /// <summary>
    /// Play the track from the radio (repeat calls while it already plays have no effect).
    /// The AudioSource sits on the radio and follows its placement.
    /// </summary>
    internal static void MusicOn()
    {
        var clip = Game(MusicClip);
        if (clip == null) return;
        try
        {
            // The source is created once and attached to the radio. Later calls only retarget the
            // clip and volume, so a second MusicOn() while playing keeps the current position and
            // fade level.
            if (_music == null)
            {
                _music = Radio().AddComponent<AudioSource>();
                _music.loop = true;
                _music.playOnAwake = false;
                _music.spatialBlend = 1f;
                _music.rolloffMode = AudioRolloffMode.Logarithmic;
                _music.minDistance = RadioNear;
                _music.maxDistance = RadioFar;
                _music.dopplerLevel = 0f;
                Mixer(_music, music: true);
            }

            _music.clip = clip;
            _target = MusicVolume;
            // A fresh start begins silent and fades in through MusicLoop. When it is already
            // playing, only the target changes, so a fade-out in progress reverses.
            if (!_music.isPlaying)
            {
                _level = 0f;
                _music.volume = 0f;
                _music.Play();
            }

            // This must run after Play(). MusicLoop exits at once when the source isn't playing,
            // and it clears _musicLoop itself when it ends.
            _musicLoop ??= MelonCoroutines.Start(MusicLoop());
            Core.Log.Msg($"[Sound] workshop radio on ('{clip.name}', music volume {Setting(EAudioType.Music):F2}).");
        }
        catch (Exception e) { Core.Log.Warning($"[Sound] the workshop radio failed to start: {e.Message}"); }
    }

    internal static void MusicOff()
    {
        // Turning off only lowers the target. The actual Stop happens in MusicLoop once the level
        // reaches 0, which gives the fade-out.
        if (_music == null || !_music.isPlaying) return;
        _target = 0f;
        Core.Log.Msg("[Sound] workshop radio off.");
    }

    private static System.Collections.IEnumerator MusicLoop()
    {
        while (_music != null && _music.isPlaying)
        {
            // unscaledDeltaTime keeps the fade running while game time is paused or slowed.
            _level = Mathf.MoveTowards(_level, _target, Time.unscaledDeltaTime * MusicVolume / FadeSeconds);
            _music.volume = _level * Setting(EAudioType.Music);
            // Stopping makes the while condition fail next time, and the break also skips the
            // final yield. Either way the loop clears _musicLoop.
            if (_target <= 0f && _level <= 0f) { _music.Stop(); break; }
            yield return null;
        }

        _musicLoop = null;
    }

    /// <summary>
    /// Point a source at the game's mixer: a music source at the music channel, every other
    /// sound at the game's main channel. Without one the source keeps its default output and
    /// the log says so.
    /// </summary>
    internal static void Mixer(AudioSource src, bool music)
    {
        var game = Singleton<AudioManager>.InstanceExists ? Singleton<AudioManager>.Instance : null;
        var group = game == null ? null : (music ? game.MusicMixer : game.MainGameMixer);
        // An AudioManager without the group reaches the same warning path as no AudioManager at
        // all.
        if (group != null) src.outputAudioMixerGroup = group;
        else Core.Log.Warning($"[Sound] no {(music ? "music" : "game")} channel of the game for '{src.gameObject.name}'.");
    }

    /// <summary>
    /// The radio - built from the game's own model the first time it's needed and reused
    /// until the next Reset(). Without the model the radio is an empty object at its spot.
    /// </summary>
    private static GameObject Radio()
    {
        if (_radio != null) return _radio;

        _radio = new GameObject("bodyshop_radio");
        // The radio is placed from RadioAt and RadioYaw at creation, so a Place() made before the
        // first build still takes effect.
        _radio.transform.SetPositionAndRotation(RadioAt, Quaternion.Euler(0f, RadioYaw, 0f));

        var model = RadioSource();
        if (model == null)
        {
            Core.Log.Warning($"[Sound] the game's radio model '{RadioModel}' is not loaded - the music plays from the spot without a radio.");
            return _radio;
        }

        // The model's world scale, mesh and materials - copied onto our own object, not cloned.
        _radio.transform.localScale = model.transform.lossyScale;

        var filter = _radio.AddComponent<MeshFilter>();
        // This assumes Usable() already checked both components, so GetComponent here does not
        // return null.
        filter.sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
        var renderer = _radio.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = model.GetComponent<MeshRenderer>().sharedMaterials;

        Core.Log.Msg($"[Sound] workshop radio placed at {RadioAt} (model from '{model.name}').");
        return _radio;
    }

    /// <summary>
    /// Move the radio to a new spot and turn; the music moves with it.
    /// </summary>
    internal static string Place(Vector3 at, float yaw)
    {
        RadioAt = at;
        RadioYaw = yaw;
        // Place() builds the radio if it does not exist yet, so it can run before WorldLoaded().
        Radio().transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
        return $"radio at {at:F2}, yaw {yaw:F0}";
    }

    /// <summary>
    /// The game's own radio object - its known paths first, then a search over every
    /// MeshFilter in memory as a fallback for scenes shaped differently.
    /// </summary>
    private static GameObject RadioSource()
    {
        foreach (var path in RadioPaths)
        {
            var go = GameObject.Find(path);
            if (Usable(go)) return go;
        }

        try
        {
            foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>())
                if (mf != null && mf.gameObject.name == RadioModel && Usable(mf.gameObject)) return mf.gameObject;
        }
        catch (Exception e) { Core.Log.Warning($"[Sound] searching the game's radio model failed: {e.Message}"); }

        return null;
    }

    private static bool Usable(GameObject go) => go != null
        && go.GetComponent<MeshFilter>()?.sharedMesh != null
        && go.GetComponent<MeshRenderer>() != null;

    /// <summary>The shop's own install sound, made once (null if that failed).</summary>
    private static AudioClip Fit()
    {
        if (_fit != null || _fitTried) return _fit;
        _fitTried = true;
        try
        {
            _fit = HornShop.Pcm("bodyshop_fit", "fit");
            if (_fit != null) _fit.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        }
        catch (Exception e) { Core.Log.Error($"[Sound] making the install sound failed - parts go in silently: {e}"); }

        return _fit;
    }

    private static readonly Dictionary<string, AudioClip> _game = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    private static AudioClip Game(string name)
    {
        // A destroyed clip compares equal to null under Unity's rules, so a stale cache entry is
        // searched again rather than returned.
        if (_game.TryGetValue(name, out var cached) && cached != null) return cached;
        try
        {
            foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && c.name == name) { _game[name] = c; return c; }
        }
        catch (Exception e) { Core.Log.Warning($"[Sound] searching the game's clips for '{name}' failed: {e.Message}"); return null; }
        // Each missing name is warned about once until Reset() clears _missing. A failed search
        // returns early and is not recorded.
        if (_missing.Add(name)) Core.Log.Warning($"[Sound] the game has no clip '{name}' loaded - that sound is skipped.");
        return null;
    }

    /// <summary>Scene change: drop the radio, the horn preview and the cached clips.</summary>
    internal static void Reset()
    {
        _game.Clear();
        _missing.Clear();
        // The coroutine is stopped before the radio, and with it the music source, is destroyed,
        // so MusicLoop never touches a destroyed source.
        if (_musicLoop != null) MelonCoroutines.Stop(_musicLoop);
        _musicLoop = null;
        if (_radio != null) UnityEngine.Object.Destroy(_radio);
        if (_horn != null) UnityEngine.Object.Destroy(_horn.gameObject);
        _radio = null;
        _music = null;
        _horn = null;
        _level = _target = 0f;
    }
}
