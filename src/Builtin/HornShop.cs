using System;
using System.Collections.Generic;
using System.IO;
using Chassis.Api;
using WelteNia.Localization;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using MarcosBodyshop.Shop;

namespace MarcosBodyshop.Builtin
{
    /// <summary>The horn sounds, owned by the bodyshop. Each one is raw 22050 Hz mono 16-bit
    /// PCM embedded in this assembly, decoded into an AudioClip once at load and registered
    /// with Chassis; the menu previews it. Chassis owns the horn tuning - this category only
    /// names the audio and the bytes behind it.</summary>
    internal static class HornShop
    {
        /// <summary>
        /// The Chassis tuning key that holds the fitted horn's registered name.
        /// </summary>
        private const string TuningKey = "horn";

        /// <summary>The sample rate of every embedded horn.</summary>
        private const int Rate = 22050;

        /// <summary>Every horn the menu offers, in display order - label is a LOCALIZATION KEY
        /// resolved through Translations; file names the embedded resource under Assets/sounds/.
        /// A horn tuning not in this list shows as "Custom".</summary>
        private static readonly (string Registered, string Label, string File)[] All =
        {
            ("bodyshop_twotone",    "Two-Tone Horn",   "twotone"),
            ("bodyshop_airhorn",    "Air Horn",        "airhorn"),
            ("bodyshop_beep",       "Short Beep",      "beep"),
            ("bodyshop_eurofanfare","Euro Fanfare",    "eurofanfare"),
            ("bodyshop_clown",      "Clown Horn",      "clown"),
            ("bodyshop_duck",       "Rubber Duck",     "duck"),
            ("bodyshop_train",      "Freight Train",   "train"),
            ("bodyshop_fanfare",    "Fanfare",         "fanfare"),
            ("bodyshop_cucaracha",  "La Cucaracha",    "cucaracha"),
            ("bodyshop_bicycle",    "Bicycle Horn",    "bicycle"),
        };

        /// <summary>The clip behind each registered name, decoded once at load.</summary>
        private static readonly Dictionary<string, AudioClip> _clips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        internal static void Register()
        {
            // Each horn is made on its own, so one failure drops only that horn.
            foreach (var s in All)
            {
                try
                {
                    var clip = Pcm(s.Registered, s.File);
                    // A missing resource was already logged in Pcm.
                    if (clip == null) continue;
                    // The clip is held only by this dictionary and Chassis, so it is kept safe
                    // from unused-asset unloading.
                    clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    _clips[s.Registered] = clip;
                    ChassisApi.RegisterSound(s.Registered, clip);
                }
                catch (Exception e)
                { Core.Log.Error($"[Horn] making '{s.Registered}' failed - that horn is missing from the menu: {e}"); }
            }
            Core.Log.Msg($"[Horn] {_clips.Count} of {All.Length} horns registered with Chassis.");

            BodyshopApi.RegisterCategory(new BodyshopCategory
            {
                Id = "horn", Label = L10n.T("Horn"), Icon = "horn", Order = 250, Camera = Shots.Front,
                // The installed horn's name, or "Stock" when there is no tuning at all - the
                // panel shows it under the category so the player sees what the car is sounding
                // like before opening the list.
                Note = v =>
                {
                    // Null means no horn tuning. An id not found in All is a horn this shop did
                    // not register.
                    string id = ChassisApi.GetTuning(v, TuningKey);
                    if (id == null) return L10n.T("Stock");
                    foreach (var s in All)
                        if (s.Registered == id) return L10n.T(s.Label);
                    return L10n.T("Custom");
                },
                Entries = Entries,
            });
        }

        /// <summary>
        /// Evaluated lazily each time the menu asks. The Stock entry always comes first and is
        /// free; applying it stores an empty tuning.
        /// </summary>
        private static IEnumerable<BodyshopEntry> Entries(LandVehicle v)
        {
            // Clearing the tuning hands the horn back to the stock one.
            yield return new BodyshopEntry
            {
                Id = "stock", Label = L10n.T("Stock"), Text = L10n.T("Back to stock. Free, no refund."), Price = 0,
                Installed = x => ChassisApi.GetTuning(x, TuningKey) == null,
                Preview = x => { ChassisApi.PreviewTuning(x, TuningKey, ""); PlayStock(x); },
                EndPreview = x => ChassisApi.EndPreview(x, TuningKey),
                Apply = x => ChassisApi.SetTuning(x, TuningKey, "")
                    ? null : "The garage could not do it.",
            };

            foreach (var s in All)
            {
                // Horns whose clip failed to decode or register are not offered.
                if (!_clips.ContainsKey(s.Registered)) continue;
                // Each entry's lambdas capture this per-entry name.
                string name = s.Registered;
                yield return new BodyshopEntry
                {
                    Id = name, Label = L10n.T(s.Label), Text = L10n.T("Hold G to honk."), Price = Prefs.Price("horn", 150),
                    Installed = x => ChassisApi.GetTuning(x, TuningKey) is string h &&
                                     string.Equals(h, name, StringComparison.OrdinalIgnoreCase),
                    Preview = x => { ChassisApi.PreviewTuning(x, TuningKey, name); Play(x, name); },
                    EndPreview = x => ChassisApi.EndPreview(x, TuningKey),
                    Apply = x => ChassisApi.SetTuning(x, TuningKey, name)
                        ? null : "The garage could not fit it.",
                };
            }
        }

        private static void Play(LandVehicle v, string name)
        {
            // The TryGetValue fails for a horn that never loaded. The null check also catches a
            // clip that was destroyed.
            if (!_clips.TryGetValue(name, out var clip) || clip == null)
            { Core.Log.Warning($"[Horn] no clip '{name}' to play in the preview."); return; }
            try
            {
                // Roughly at the horn's own height, a little forward of the bonnet - the
                // same place a real horn sits, so the positional falloff sounds right.
                Sounds.Horn(clip, v.transform.TransformPoint(new Vector3(0f, 0.6f, 1.8f)));
                Core.Log.Msg($"[Horn] preview of '{name}' played.");
            }
            catch (Exception e) { Core.Log.Warning($"[Horn] the preview of '{name}' could not play: {e.Message}"); }
        }

        /// <summary>Plays Chassis's stock horn clip for the Stock entry. There is no embedded
        /// asset behind it (it is the game's own horn), so Chassis hands the clip over.</summary>
        private static void PlayStock(LandVehicle v)
        {
            try
            {
                var clip = ChassisApi.HornClip(v, true);
                if (clip == null)
                { Core.Log.Warning("[Horn] Chassis has no stock horn clip to play in the preview."); return; }
                Sounds.Horn(clip, v.transform.TransformPoint(new Vector3(0f, 0.6f, 1.8f)));
                Core.Log.Msg("[Horn] preview of the stock horn played.");
            }
            catch (Exception e) { Core.Log.Warning($"[Horn] the preview of the stock horn could not play: {e.Message}"); }
        }

        /// <summary>One embedded 22050 Hz mono 16-bit signed little-endian PCM asset, decoded
        /// into a 1-channel AudioClip. The resource is named by the file and must be present
        /// under Assets/sounds/&lt;file&gt;.pcm in this assembly.</summary>
        internal static AudioClip Pcm(string name, string file)
        {
            // The manifest name is the default namespace plus the folder path joined by dots, then
            // the file name.
            const string Resource = "MarcosBodyshop.Assets.sounds.{0}.pcm";
            string id = string.Format(Resource, file);
            byte[] pcm;
            using (var stream = typeof(HornShop).Assembly.GetManifestResourceStream(id))
            {
                if (stream == null)
                { Core.Log.Error($"[Sound] embedded sound '{id}' is missing - '{name}' stays silent."); return null; }
                using (var ms = new MemoryStream()) { stream.CopyTo(ms); pcm = ms.ToArray(); }
            }
            // Two bytes per sample, and an odd trailing byte is ignored. For example, 44100 bytes
            // make 22050 samples, which is one second.
            int samples = pcm.Length / 2;
            var floats = new float[samples];
            // BitConverter reads in host byte order, which on little-endian hosts matches the
            // data. Dividing by 32768 maps -32768..32767 onto -1..just under 1.
            for (int i = 0; i < samples; i++) floats[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            // Not streamed: the whole decoded clip stays in memory as one channel at 22050 Hz.
            var clip = AudioClip.Create(name, samples, 1, Rate, false);
            clip.SetData(floats, 0);
            return clip;
        }
    }
}
