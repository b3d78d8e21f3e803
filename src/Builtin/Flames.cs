using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Net;
using MarcosBodyshop.Shop;

namespace MarcosBodyshop.Builtin
{
    /// <summary>Blue fire out of the exhaust while nitro is firing. Each car gets its flames
    /// the first time nitro fires on it: an additive outer cone, a brighter core and a short-range
    /// light, toggled on and off with the server's nitro state. The cone mesh is built at runtime.</summary>
    internal static class Flames
    {
        private const string FlameName = "bodyshop_flame";

        /// <summary>How long the flame is, in metres.</summary>
        private const float Length = 0.75f;

        private const float Radius = 0.07f;

        /// <summary>The brighter blue-white core, shorter than the outer flame.</summary>
        private const float CoreLength = 0.32f;

        private const float CoreRadius = 0.035f;

        /// <summary>How far ahead of the body's rear an emitter may sit before its flame is moved
        /// back to the rear.</summary>
        private const float TuckedUnder = 0.6f;

        /// <summary>How far behind the body's rear the moved flame sits.</summary>
        private const float RearGap = 0.05f;

        /// <summary>
        /// Vehicle ids whose nitro is on, as last broadcast. Repeating the same on or off is
        /// harmless because a set holds each id once.
        /// </summary>
        private static readonly HashSet<int> _on = new HashSet<int>();

        /// <summary>The flame transforms built per car the first time nitro fires there.</summary>
        private static readonly Dictionary<int, List<Transform>> _built = new Dictionary<int, List<Transform>>();

        /// <summary>
        /// One cone mesh shared by every outer and core renderer on every car, so it is built only
        /// once.
        /// </summary>
        private static Mesh _cone;

        /// <summary>
        /// Made together and read together. Once made, the outer and core materials are reused by
        /// every car.
        /// </summary>
        private static Material _outer, _core;

        /// <summary>Whether materials were already tried, so a missing shader is one error.</summary>
        private static bool _materialsTried;

        /// <summary>Forgets flames and sound at world entry, where the scene change destroys
        /// them.</summary>
        internal static void Reset()
        {
            _on.Clear();
            _built.Clear();
            NitroSound.Reset();
        }

        /// <summary>The server's nitro state for a car, as broadcast.</summary>
        internal static void OnNitro(int vehicle, bool on)
        {
            // Add returns false when the id is already there, and Remove returns false when it is
            // absent, so the log line fires only on a real change. The sound is still set on every
            // broadcast.
            if (on ? _on.Add(vehicle) : _on.Remove(vehicle))
                Core.Log.Msg($"[Flames] net {vehicle} nitro flames {(on ? "on" : "off")}.");
            // The firing sound follows the same flag, one source per car never stacking.
            NitroSound.Set(vehicle, on);
        }

        /// <summary>Late each frame: normal physics and animation have run, so the scale and
        /// parenting set here survive to that frame's render.</summary>
        internal static void LateTick()
        {
            // Nothing is firing and nothing is built, so there is no per-frame work.
            if (_on.Count == 0 && _built.Count == 0) return;

            // Build flames for cars that nitro fires on, and drop the flag of any car that is
            // gone or has no driver; a car whose flame transforms have all been destroyed is
            // dropped from the registry.
            foreach (int id in new List<int>(_on))
            {
                LandVehicle lv = ShopNet.VehicleById(id);
                // The flag is dropped here, so a driverless car stays dark until a new "on"
                // broadcast adds it back.
                if (lv == null || !lv.IsOccupied)
                {
                    _on.Remove(id);
                    Core.Log.Msg($"[Flames] net {id} {(lv == null ? "is gone" : "has no driver")} - flames off.");
                    NitroSound.Set(id, false);
                    continue;
                }
                // Built once per car. An empty list, from missing materials, holds no live flame,
                // so the second loop drops it. The next frame retries, and Materials then fails at
                // once without logging again.
                if (!_built.ContainsKey(id))
                    _built[id] = Build(lv, id);
            }
            // Iterates a copy because cars whose flames are all destroyed are removed from _built
            // inside the loop.
            foreach (var kv in new List<KeyValuePair<int, List<Transform>>>(_built))
            {
                bool firing = _on.Contains(kv.Key);
                bool any = false;
                foreach (Transform ft in kv.Value)
                {
                    // A destroyed Unity object compares equal to null here. So does a flame lost
                    // with its car.
                    if (ft == null) continue;
                    any = true;
                    // SetActive is only called on a change, not every frame.
                    if (ft.gameObject.activeSelf != firing)
                        ft.gameObject.SetActive(firing);
                    if (firing)
                    {
                        // Flicker: the flame reaches to a varying length each frame. The length
                        // is a z scale, cancelled by the parent's inherited scale.
                        float grow = Random.Range(Length, 1.25f);
                        float width = Random.Range(0.9f, 1.1f);
                        // Divides out the car's scale. For example, a parent lossyScale of 2 gives
                        // inv 0.5, so a grow of 1 stays 1 in world units. A zero, tiny or negative
                        // scale falls back to 1 instead of dividing by it.
                        float inv = ft.parent != null && ft.parent.lossyScale.x > 0.0001f
                            ? 1f / ft.parent.lossyScale.x : 1f;
                        ft.localScale = new Vector3(width, width, grow) * inv;
                        var light = ft.GetComponentInChildren<Light>();
                        if (light != null) light.intensity = Random.Range(2.5f, 5f);
                    }
                }
                // No live transform is left, so the car is forgotten. A later nitro builds it
                // again.
                if (!any) _built.Remove(kv.Key);
            }
        }

        /// <summary>One-line state for the debug overlay.</summary>
        internal static string Describe()
        {
            return $"flames on {_on.Count} car(s), built on {_built.Count}; {NitroSound.Describe()}";
        }

        /// <summary>The local midpoint of a car's flames, for the nitro sound to sit in - kept
        /// where the flames themselves live, so sound and fire never diverge.</summary>
        internal static bool TryExhaust(int vehicle, out Vector3 local)
        {
            local = Vector3.zero;
            // Only built cars have flames, so there is nothing to average before the first build.
            if (!_built.TryGetValue(vehicle, out var flames)) return false;
            int n = 0;
            foreach (Transform ft in flames)
            {
                if (ft == null) continue;
                local += ft.localPosition;
                n++;
            }
            // Every flame is gone, so return before dividing by zero.
            if (n == 0) return false;
            local /= n;
            return true;
        }

        /// <summary>A flame, parented to the car, at every exhaust emitter of the car - or one
        /// flame at the rear underside when the car has none.</summary>
        private static List<Transform> Build(LandVehicle lv, int id)
        {
            var result = new List<Transform>();
            if (!Materials()) return result;
            Bounds box = Session.LocalBox(lv);

            int moved = 0;
            // The true argument includes inactive children, so exhaust FX that is switched off
            // still places a flame.
            VehicleFX fx = lv.GetComponentInChildren<VehicleFX>(true);
            if (fx != null && fx.exhaustFX != null)
                foreach (var ps in fx.exhaustFX)
                {
                    if (ps == null) continue;
                    Vector3 local = lv.transform.InverseTransformPoint(ps.transform.position);

                    // A pipe whose end sits too far forward of the rear would hide its flame
                    // under the body; its flame moves back to the car's rear instead.
                    if (local.z - box.min.z > TuckedUnder) { local.z = box.min.z - RearGap; moved++; }
                    result.Add(Flame(lv, lv.transform, local));
                }

            if (moved > 0)
                Core.Log.Msg($"[Flames] net {id} ({lv.VehicleName}): {moved} exhaust(s) end under the body - their flames moved back to its rear at z {box.min.z:0.00}.");

            // No emitters, or none with a live particle system.
            if (result.Count == 0)
            {
                // One flame at the rear underside, off to one side of the centre.
                Vector3 pos = lv.transform.TransformPoint(new Vector3(
                    box.center.x + box.extents.x * 0.5f, box.min.y + 0.25f, box.min.z));
                result.Add(Flame(lv, lv.transform, lv.transform.InverseTransformPoint(pos)));
                Core.Log.Warning($"[Flames] net {id} ({lv.VehicleName}) has no exhaust emitters - "
                    + "one flame at the rear underside.");
            }
            else
                Core.Log.Msg($"[Flames] net {id} ({lv.VehicleName}): {result.Count} flame(s) at the exhaust (car scale {lv.transform.lossyScale.x:0.###}).");
            return result;
        }

        /// <summary>Two cones down one axis - a thin outer cone plus a shorter, brighter core -
        /// with a short-range blue light, all hidden until the flag turns on.</summary>
        private static Transform Flame(LandVehicle lv, Transform parent, Vector3 local)
        {
            var root = new GameObject(FlameName).transform;
            // Passing false keeps the local values as given, so the flame is placed in the car's
            // space.
            root.SetParent(parent, false);
            root.localPosition = local;

            // Orient the flame from the car's own point of view: fire pointing backwards.
            root.rotation = Quaternion.LookRotation(-lv.transform.forward, lv.transform.up);
            Cone(root, "outer", _outer, Length, Radius);
            Cone(root, "core", _core, CoreLength, CoreRadius);

            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(root, false);
            // Pushed back off the nozzle, into the flame.
            lightGo.transform.localPosition = new Vector3(0f, 0f, 0.25f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.35f, 0.55f, 1f);
            light.range = 4f;
            // Dark until LateTick sets 2.5 to 5 each frame while firing.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            // LateTick turns it on only while the car's flag is set.
            root.gameObject.SetActive(false);
            return root;
        }

        /// <summary>One cone under its parent, scaled to the given length and radius. The mesh
        /// points along the local Z by construction, so the cone carries no rotation of its own.</summary>
        private static void Cone(Transform parent, string name, Material mat, float length, float radius)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Scales the unit cone. The outer cone becomes 0.07 m in radius and 0.75 m long.
            go.transform.localScale = new Vector3(radius, radius, length);
            // The mesh is shared, not copied per cone.
            go.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>A unit cone - radius 1 at z=0, apex at z=1 - with a closed base disc, built
        /// once, cached and kept from being unloaded.</summary>
        private static Mesh ConeMesh()
        {
            if (_cone != null) return _cone;
            // 16 rim points plus the apex and the base centre make 18. Each segment has one side
            // triangle and one disc triangle, giving 6 indices per segment.
            var verts = new Vector3[18];
            var colours = new Color[18];
            var tris = new int[16 * 6];
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                verts[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                colours[i] = Color.white;
            }
            verts[16] = new Vector3(0, 0, 1);      // apex, black: transparent at the tip
            colours[16] = Color.black;
            verts[17] = Vector3.zero;              // centre of the base disc
            colours[17] = Color.white;
            for (int i = 0; i < 16; i++)
            {
                // Wraps the last segment back to rim point 0 to close the ring.
                int n = (i + 1) % 16;
                tris[i * 6 + 0] = i; tris[i * 6 + 1] = 16; tris[i * 6 + 2] = n;   // side
                tris[i * 6 + 3] = n; tris[i * 6 + 4] = 17; tris[i * 6 + 5] = i;   // disc
            }
            _cone = new Mesh { name = "bodyshop_flame_cone" };
            _cone.vertices = verts;
            _cone.colors = colours;
            _cone.triangles = tris;
            _cone.RecalculateBounds();
            // Kept so an unused-asset sweep cannot free it between builds, while no flame holds
            // it.
            _cone.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return _cone;
        }

        /// <summary>The transparent additive materials, made once on first nitro, with the
        /// shader-specific properties and keywords a game material sets.</summary>
        private static bool Materials()
        {
            if (_outer != null && _core != null) return true;
            // One attempt only: after a failure every later call returns false without logging
            // again.
            if (_materialsTried) return false;
            _materialsTried = true;
            string sh = "Universal Render Pipeline/Particles/Unlit";
            Shader s = Shader.Find(sh);
            // Falls back to the plain URP unlit shader when the particle one is absent.
            if (s == null) { sh = "Universal Render Pipeline/Unlit"; s = Shader.Find(sh); }
            if (s == null) { Core.Log.Error("[Flames] no URP unlit shader found - nitro shows no flames."); return false; }
            // Components above 1 are kept. Under additive blending they brighten the flame beyond
            // plain white.
            _outer = Additive(s, new Color(0.25f, 0.45f, 1.6f));
            _core = Additive(s, new Color(1.1f, 1.2f, 1.6f));
            Core.Log.Msg($"[Flames] flame materials use '{sh}'.");
            return true;
        }

        private static Material Additive(Shader shader, Color colour)
        {
            var mat = new Material(shader) { name = FlameName };
            // Setting these floats from script changes no keywords or queue, so the transparent
            // keyword and the queue are set by hand below.
            mat.SetFloat("_Surface", 1f);         // transparent
            mat.SetFloat("_Blend", 2f);           // additive
            mat.SetFloat("_SrcBlend", 1f);        // One
            mat.SetFloat("_DstBlend", 1f);        // One
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            mat.renderQueue = 3000;
            mat.SetColor("_BaseColor", colour);
            mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return mat;
        }
    }
}
