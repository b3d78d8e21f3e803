using System;
using System.Collections.Generic;
using System.IO;
using Chassis.Api;
using WelteNia.Localization;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MarcosBodyshop.Shop;
using UnityEngine;
using static MarcosBodyshop.Core;

namespace MarcosBodyshop.Builtin;

internal static class HornShop
{
	/// <summary>
	/// The six non-stock horns: (clip name = preset key, row label, embedded file stem).
	/// </summary>
	private static readonly (string Key, string Label, string File)[] All =
	{
		("bodyshop_clown", "Clown Horn", "clown"),
		("bodyshop_duck", "Rubber Duck", "duck"),
		("bodyshop_train", "Freight Train", "train"),
		("bodyshop_fanfare", "Fanfare", "fanfare"),
		("bodyshop_cucaracha", "La Cucaracha", "cucaracha"),
		("bodyshop_bicycle", "Bicycle Horn", "bicycle"),
	};

	/// <summary>
	/// Case-insensitive, matching the comparison used for Installed, so a tuning value differing
	/// only in case still finds its clip.
	/// </summary>
	private static readonly Dictionary<string, AudioClip> _clips = new(StringComparer.OrdinalIgnoreCase);

	private const int Rate = 22050; // sample rate of the embedded PCM

	/// <summary>
	/// Make the clips - once, stamped so unloading unused assets does not reclaim them - and register them
	/// with Chassis, then register the horn category.
	/// </summary>
	internal static void Register()
	{
		foreach ((string key, string _, string file) in All)
		{
			try
			{
				AudioClip clip = Pcm(key, file);
				if (clip == null) continue;
				// Clips created at runtime belong to no scene; without this flag unloading unused
				// assets could free them while Chassis still holds them.
				clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
				_clips[key] = clip;
				ChassisApi.RegisterSound(key, clip);
			}
			catch (Exception e) { Log.Error($"[Horn] making '{key}' failed - that horn is missing from the menu: " + e); }
		}

		Log.Msg($"[Horn] {_clips.Count} of {All.Length} horns registered with Chassis.");

		// the category too: its note names whichever horn the car wears now
		BodyshopApi.RegisterCategory(new BodyshopCategory
		{
			Id = "horn",
			Label = L10n.T("Horn"),
			Icon = "horn",
			Order = 250,
			Camera = Shots.Front,
			Note = v =>
			{
				string current = ChassisApi.GetTuning(v, "horn");
				// A null tuning means stock; a value not among the six still shows, as Custom.
				if (current == null) return L10n.T("Stock");
				foreach ((string key, string label, string _) in All)
					if (key == current) return L10n.T(label);
				return L10n.T("Custom");
			},
			Entries = Entries,
		});
	}

	/// <summary>
	/// Stock horn, then the six - preview plays the clip once (Chassis' cosmetic override, undone with the
	/// sheet). Every choice except stock is paid for; stock costs nothing and the money already spent buys
	/// nothing back.
	/// </summary>
	private static IEnumerable<BodyshopEntry> Entries(LandVehicle v)
	{
		yield return new BodyshopEntry
		{
			Id = "stock",
			Label = L10n.T("Stock"),
			Text = L10n.T("Back to stock. Free, no refund."),
			Price = 0,
			Installed = x => ChassisApi.GetTuning(x, "horn") == null, // no horn tuning set
			Preview = x => ChassisApi.PreviewTuning(x, "horn", ""),
			EndPreview = x => ChassisApi.EndPreview(x, "horn"),
			Apply = x => ChassisApi.SetTuning(x, "horn", "") ? null : "The garage could not do it.",
		};

		foreach ((string key, string label, string _) in All)
		{
			// A horn whose clip failed is left out, so the menu never offers a horn that cannot
			// sound.
			if (!_clips.ContainsKey(key)) continue; // its clip did not make - not an entry that only failed when chosen

			// Copied into a local so each lambda holds its own key.
			string clip = key;
			yield return new BodyshopEntry
			{
				Id = clip,
				Label = L10n.T(label),
				Text = L10n.T("Hold G to honk."),
				Price = Config.Prefs.Price("horn", 150),
				Installed = x => string.Equals(ChassisApi.GetTuning(x, "horn"), clip, StringComparison.OrdinalIgnoreCase),
				Preview = x => { ChassisApi.PreviewTuning(x, "horn", clip); Play(x, clip); },
				EndPreview = x => ChassisApi.EndPreview(x, "horn"),
				Apply = x => ChassisApi.SetTuning(x, "horn", clip) ? null : "The garage could not fit it.",
			};
		}
	}

	/// <summary>
	/// One honk for the preview, at the front of the car; the log says so when it cannot play.
	/// </summary>
	private static void Play(LandVehicle v, string name)
	{
		if (!_clips.TryGetValue(name, out AudioClip clip) || clip == null)
		{
			Log.Warning($"[Horn] no clip '{name}' to play in the preview.");
			return;
		}
		try
		{
			Sounds.Horn(clip, v.transform.TransformPoint(new Vector3(0f, 0.6f, 1.8f))); // the horn's height, up front
			Log.Msg($"[Horn] preview of '{name}' played.");
		}
		catch (Exception e) { Log.Warning($"[Horn] the preview of '{name}' could not play: " + e.Message); }
	}

	/// <summary>
	/// Embedded 16-bit signed mono PCM -> clip, samples scaled to floats in [-1, 1].
	/// </summary>
	internal static AudioClip Pcm(string name, string file)
	{
		const string prefix = "MarcosBodyshop.Assets.sounds.";
		string res = prefix + file + ".pcm";

		byte[] bytes;
		using (Stream s = typeof(HornShop).Assembly.GetManifestResourceStream(res))
		{
			if (s == null) { Log.Error($"[Sound] embedded sound '{res}' is missing - '{name}' stays silent."); return null; }
			using MemoryStream ms = new();
			s.CopyTo(ms);
			bytes = ms.ToArray();
		}

		int samples = bytes.Length / 2;
		float[] data = new float[samples];
		// Little-endian 16-bit pairs divided by 32768: -32768 maps to exactly -1 and 32767 to just
		// under 1. A trailing odd byte is dropped.
		for (int i = 0; i < samples; i++) data[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;

		// One channel at 22050 Hz, not streamed: the length in samples is also the length in
		// frames.
		AudioClip clip = AudioClip.Create(name, samples, 1, Rate, false);
		clip.SetData(data, 0);
		return clip;
	}
}
