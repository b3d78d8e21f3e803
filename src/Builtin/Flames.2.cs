using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Net;
using MarcosBodyshop.Shop;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// Blue nitrous flames in the exhaust while a car uses nitro, switched per vehicle by the nitro state
/// that arrives over the network.
///
/// The flame is a procedural mesh with a URP material. Where the car has exhaust emitters, one flame is
/// mounted at each of them; otherwise a single flame sits at the rear underside.
/// </summary>
internal static class Flames
{
	private const string FlameName = "bodyshop_flame";

	/// <summary>
	/// The cones of one flame: the outer plume and the hot core. Length and radii in metres (car scale).
	/// </summary>
	private const float Length = 0.75f,
		Radius = 0.07f,
		CoreLength = 0.32f,
		CoreRadius = 0.035f;

	/// <summary>
	/// One mesh for every flame on every car: a unit cone with its base disc at 0 and its point at +Z,
	/// white at the base and black at the point - additive blending counts black as nothing, so the flame
	/// fades out towards its tip without an alpha gradient.
	/// </summary>
	private static Mesh _cone;
	private static Material _outer;
	private static Material _core;
	private static bool _materialsTried;
	private static readonly HashSet<int> _on = new HashSet<int>();

	private static readonly Dictionary<int, List<Transform>> _built = new Dictionary<int, List<Transform>>();

	/// <summary>
	/// New connection: forget every flame state and every built flame (cars respawn between connections).
	/// </summary>
	internal static void Reset()
	{
		_on.Clear();
		_built.Clear();
		NitroSound.Reset();
	}

	/// <summary>
	/// A vehicle's nitro state changed - see <see cref="NitroSound"/> for the sound side.
	/// </summary>
	internal static void OnNitro(int vehicle, bool on)
	{
		// Add and Remove report whether the set changed, so the log fires only on a real switch,
		// never on a repeated state; the sound is told every time regardless.
		if (on ? _on.Add(vehicle) : _on.Remove(vehicle))
		{
			Core.Log.Msg($"[Flames] net {vehicle} nitro flames {(on ? "on" : "off")}.");
		}

		NitroSound.Set(vehicle, on);
	}

	/// <summary>
	/// Late tick: build the flames we are told should exist, drop them when the car does, and flicker - a
	/// different length and glow every frame, so the flame breathes instead of pointing.
	/// </summary>
	internal static void LateTick()
	{
		// Nothing wanted and nothing built: skip the walk entirely, the common case for most
		// frames.
		if (_on.Count == 0 && _built.Count == 0) return;

		// on but nothing built yet: build.
		foreach (int id in new List<int>(_on))
		{
			// Iterating over a copy of the set, so removing a gone or driverless car here does not
			// break the enumeration.
			LandVehicle lv = ShopNet.VehicleById(id);
			if (lv == null || !lv.IsOccupied)
			{
				// gone, or the driver got out - either way the flames point at nothing now.
				_on.Remove(id);
				Core.Log.Msg($"[Flames] net {id} {(lv == null ? "is gone" : "has no driver")} - flames off.");
				NitroSound.Set(id, false);
			}
			else if (!_built.ContainsKey(id))
			{
				// Built only once per car per connection; later nitro pushes reuse these flames by
				// toggling them active.
				_built[id] = Build(lv, id);
			}
		}

		// built but not wanted: off, kept for the next push (they flicker again then).
		foreach (KeyValuePair<int, List<Transform>> entry in new List<KeyValuePair<int, List<Transform>>>(_built))
		{
			// A flame set is kept while nitro is off, only hidden, so the next push costs no
			// rebuild.
			bool wanted = _on.Contains(entry.Key);
			bool any = false;
			foreach (Transform flame in entry.Value)
			{
				// A destroyed flame compares equal to null in Unity; once every flame of a car
				// reads null, the car itself is taken as gone.
				if (flame == null) continue;
				any = true;
				if (flame.gameObject.activeSelf != wanted) flame.gameObject.SetActive(wanted);
				if (!wanted) continue;

				// a random flame: longer or shorter along the car, a touch wider or narrower, the glow along
				// for the ride.
				float stretch = UnityEngine.Random.Range(Length, 1.25f);
				// The stretch range starts at the cone's own length constant, so the flame runs
				// from 0.75 to 1.25 times its unit length along Z.
				float width = UnityEngine.Random.Range(0.9f, 1.1f);
				// the flame lives under the LandVehicle, whose lossy scale may be normalised - dividing by
				// the parent's scale keeps the flame at the same size in the world.
				float up = flame.parent != null && flame.parent.lossyScale.x > 0.0001f
					? 1f / flame.parent.lossyScale.x
					: 1f;
				// Example: parent lossy scale 0.5 gives up = 2, so a width of 1.0 becomes a local
				// scale of 2 and still shows as 1 in the world.
				flame.localScale = new Vector3(width, width, stretch) * up;
				Light light = flame.GetComponentInChildren<Light>();
				if (light != null) light.intensity = UnityEngine.Random.Range(2.5f, 5f);
			}

			// Removing while looping is allowed because the loop walks a copy of the dictionary.
			if (!any) _built.Remove(entry.Key); // the car went: forget it
		}
	}

	/// <summary>
	/// Overlay line.
	/// </summary>
	internal static string Describe() =>
		$"flames on {_on.Count} car(s), built on {_built.Count}; {NitroSound.Describe()}";

	/// <summary>
	/// A car's exhaust: the mean local position of its built flames, for the sound source to follow the
	/// car with. False when no flame is built for it.
	/// </summary>
	internal static bool TryExhaust(int vehicle, out Vector3 local)
	{
		local = Vector3.zero;
		if (!_built.TryGetValue(vehicle, out List<Transform> flames)) return false;

		int n = 0;
		foreach (Transform flame in flames)
		{
			if (flame == null) continue;
			local += flame.localPosition;
			n++;
		}

		// Every flame destroyed counts as no exhaust, which also avoids dividing by zero.
		if (n == 0) return false;
		local /= n;
		return true;
	}

	/// <summary>
	/// A flame for every exhaust particle emitter the car has, else one at the rear underside.
	/// </summary>
	private static List<Transform> Build(LandVehicle lv, int id)
	{
		List<Transform> flames = new List<Transform>();
		// Without materials the list stays empty; it is still stored, so this car is never retried
		// until the next reset.
		if (!Materials()) return flames;

		// every exhaust the car has - skip emitters that aren't there, fall back if none is.
		VehicleFX fx = lv.GetComponentInChildren<VehicleFX>(true);
		if (fx != null && fx.exhaustFX != null)
		{
			foreach (ParticleSystem ps in fx.exhaustFX)
				if (ps != null) flames.Add(Flame(lv, lv.transform, lv.transform.InverseTransformPoint(ps.transform.position)));
		}

		if (flames.Count == 0)
		{
			// nothing to mount on: one at the rear underside, at the bottom corner, a touch in.
			Bounds box = Session.LocalBox(lv);
			// Half an extent out to the side, a quarter metre above the box's bottom, at its
			// rearmost Z: the rear bottom corner, a touch in.
			Vector3 world = lv.transform.TransformPoint(new Vector3(
				box.center.x + box.extents.x * 0.5f, box.min.y + 0.25f, box.min.z));
			flames.Add(Flame(lv, lv.transform, lv.transform.InverseTransformPoint(world)));
			Core.Log.Warning($"[Flames] net {id} ({lv.VehicleName}) has no exhaust emitters - one flame at the rear underside.");
		}
		else
		{
			Core.Log.Msg($"[Flames] net {id} ({lv.VehicleName}): {flames.Count} flame(s) at the exhaust (car scale {lv.transform.lossyScale.x:0.###}).");
		}
		return flames;
	}

	/// <summary>
	/// One flame: a child of the car at the given local position, pointing backwards along the car, with an
	/// outer cone, a core cone and a blue point light. Inactive until nitro turns it on.
	/// </summary>
	private static Transform Flame(LandVehicle lv, Transform parent, Vector3 local)
	{
		Transform flame = new GameObject(FlameName).transform;
		// Parented with local space kept, so the given car-local position is used as it stands.
		flame.SetParent(parent, false);
		flame.localPosition = local;
		// World rotation set after parenting: the cone's +Z point faces the car's rear whatever
		// the car's own rotation.
		flame.rotation = Quaternion.LookRotation(-lv.transform.forward, lv.transform.up);

		// outer plume first, the hot core inside it
		Cone(flame, "outer", _outer, Length, Radius);
		Cone(flame, "core", _core, CoreLength, CoreRadius);

		Light glow = new GameObject("light").AddComponent<Light>();
		glow.transform.SetParent(flame, false);
		glow.transform.localPosition = new Vector3(0f, 0f, 0.25f);
		glow.type = LightType.Point;
		glow.color = new Color(0.35f, 0.55f, 1f); // blue glow
		glow.range = 4f;
		glow.intensity = 0f; // the late tick sets it while the flame is on
		glow.shadows = LightShadows.None;

		// off until nitro turns it on
		flame.gameObject.SetActive(false);
		return flame;
	}

	private static void Cone(Transform parent, string name, Material mat, float length, float radius)
	{
		GameObject cone = new GameObject(name);
		cone.transform.SetParent(parent, false);
		cone.transform.localScale = new Vector3(radius, radius, length); // unit mesh: base disc at 0, point at +Z
		cone.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
		MeshRenderer r = cone.AddComponent<MeshRenderer>();
		r.sharedMaterial = mat;
		r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		r.receiveShadows = false;
	}

	/// <summary>
	/// The flame mesh: unit disc at Z = 0, sides running to a single 0,0,1 point - black there, white at the
	/// base. Built once and kept from being unloaded as an unused asset.
	/// </summary>
	private static Mesh ConeMesh()
	{
		if (_cone != null) return _cone;

		const int sides = 16;
		Vector3[] verts = new Vector3[sides + 2];
		Color[] cols = new Color[sides + 2];
		// Two triangles per side: one from the rim to the point, one from the rim to the base
		// centre, six indices in all.
		int[] tris = new int[sides * 6];

		for (int i = 0; i < sides; i++)
		{
			float a = i * Mathf.PI * 2f / sides;
			verts[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
			cols[i] = Color.white; // base: full intensity
		}

		verts[sides] = new Vector3(0f, 0f, 1f); // the point
		cols[sides] = Color.black; // tip: faded to nothing
		verts[sides + 1] = Vector3.zero; // base centre (fan)
		cols[sides + 1] = Color.white;

		int t = 0;
		for (int i = 0; i < sides; i++)
		{
			// Wraps the last rim vertex back to the first to close the cone.
			int next = (i + 1) % sides;
			tris[t++] = i;
			tris[t++] = sides; // point
			tris[t++] = next;
			tris[t++] = next;
			tris[t++] = sides + 1; // base fan
			tris[t++] = i;
		}

		_cone = new Mesh { name = "bodyshop_flame_cone" };
		_cone.vertices = verts;
		_cone.colors = cols;
		_cone.triangles = tris;
		_cone.RecalculateBounds();
		// The mesh is shared and never referenced by a scene asset, so without this flag unloading
		// unused assets could reclaim it from under live flames.
		_cone.hideFlags |= HideFlags.DontUnloadUnusedAsset;
		return _cone;
	}

	/// <summary>
	/// The flame's two materials: the URP particle unlit shader, else the plain URP unlit one, set up for
	/// additive blending. Tried once; a failure means no flames.
	/// </summary>
	private static bool Materials()
	{
		if (_outer != null && _core != null) return true;
		// A failed lookup is not repeated each time a car is built; the flag stays set until the
		// process ends, since Reset does not clear it.
		if (_materialsTried) return false; // tried once - no find storm
		_materialsTried = true;

		string shader = "Universal Render Pipeline/Particles/Unlit";
		Shader s = Shader.Find(shader);
		if (s == null)
		{
			// no particle one: the plain Unlit
			shader = "Universal Render Pipeline/Unlit";
			s = Shader.Find(shader);
			if (s == null)
			{
				Core.Log.Error("[Flames] no URP unlit shader found - nitro shows no flames.");
				return false;
			}
		}

		// HDR-bright both: the plume blue, the core the whiter hotter part inside.
		_outer = Additive(s, new Color(0.25f, 0.45f, 1.6f));
		// Colour channels above 1 are HDR values, so the additive glow can read brighter than
		// plain white.
		_core = Additive(s, new Color(1.1f, 1.2f, 1.6f));

		Core.Log.Msg($"[Flames] flame materials use '{shader}'.");
		return true;
	}

	private static Material Additive(Shader shader, Color colour)
	{
		Material m = new Material(shader);
		m.name = FlameName;
		// additive blending: Surface Type Transparent, Blend Mode Additive, SrcBlend One / DstBlend One,
		// depth write off, no culling.
		m.SetFloat("_Surface", 1f);
		m.SetFloat("_Blend", 2f);
		m.SetFloat("_SrcBlend", 1f);
		m.SetFloat("_DstBlend", 1f);
		m.SetFloat("_ZWrite", 0f);
		m.SetFloat("_Cull", 0f);
		m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
		// 3000 is the start of Unity's transparent queue, so the flames draw after opaque
		// geometry.
		m.renderQueue = 3000; // transparent
		m.SetColor("_BaseColor", colour);
		m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
		return m;
	}
}
