using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace MarcosBodyshop.Shop;

// What is between the camera and the car does not belong in a picture of the car: people, the
// workshop door, anything that stands in the way. It goes back to being solid when the camera
// has moved on — faded, never taken away, so nothing of the shop changes for anyone else
internal static class Cutaway
{
    /// <summary>
    /// State for one faded renderer: its own materials and shadow mode to put back, the copies made
    /// here, and for each material slot the colour property being faded and its full-opacity value.
    /// </summary>
    private sealed class Faded
    {
        internal Renderer R;
        internal Material[] Original;
        internal Material[] Mine;
        internal string[] Prop;
        internal Color[] Base;
        internal ShadowCastingMode Shadows;
        internal bool Out;
        internal float Alpha = 1f;
    }

    /// <summary>
    /// Keyed by the renderer's native pointer, so a renderer found again on the next aim keeps its
    /// current alpha instead of starting over.
    /// </summary>
    private static readonly Dictionary<nint, Faded> _faded = [];
    private static readonly List<nint> _done = [];
    private const float Ghost = 0.08f;
    private const float FadeSeconds = 0.3f;
    // the cone the lines are drawn down - a view of the car is blocked with a bumper or a
    // hood, not with empty space, and a beam thinner than that misses it
    private const float RayRadius = 0.35f;
    private const float GridStep = 1.5f;
    private static Shader _lit;
    private static bool _litMissing;

    internal static void Aim(LandVehicle v, Vector3 eye)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var blockers = Blockers(v, eye);
            // Every entry is first set to fade back; only what still blocks is set out again
            // below, and the rest returns to solid through Tick.
            foreach (var f in _faded.Values) f.Out = false;
            var added = 0;
            foreach (var r in blockers)
            {
                if (!_faded.TryGetValue(r.Pointer, out var f))
                {
                    f = Make(r);
                    if (f == null) continue;
                    _faded[r.Pointer] = f;
                    added++;
                }
                f.Out = true;
            }
            if (blockers.Count > 0 || added > 0)
                Core.Log.Msg($"[Menu] camera view: {blockers.Count} blocker(s) faded{(added > 0 ? $", {added} new" : "")} ({sw.ElapsedMilliseconds} ms).");
        }
        catch (Exception ex) { Core.Log.Warning($"[Menu] fading what blocks the camera failed - it stays in view: {ex.Message}"); }
    }

    internal static void Tick()
    {
        if (_faded.Count == 0) return;
        // The fade spans 1 to Ghost, 0.92 of alpha, so this step covers it in FadeSeconds: at 60
        // fps, 0.0167 / 0.3 × 0.92 ≈ 0.051 per frame, about 18 frames. Unscaled time keeps it
        // moving when the game is paused or slowed.
        var step = Time.unscaledDeltaTime / FadeSeconds * 0.92f;
        _done.Clear();
        foreach (var kv in _faded)
        {
            var f = kv.Value;
            // A renderer destroyed in the meantime has nothing to put back; only its copies are
            // destroyed and its entry dropped.
            if (f.R == null) { Restore(f); _done.Add(kv.Key); continue; }
            var target = f.Out ? Ghost : 1f;
            // An entry already solid when it stops blocking still goes on, to be restored below.
            if (f.Out && Mathf.Approximately(f.Alpha, target)) continue;
            f.Alpha = Mathf.MoveTowards(f.Alpha, target, step);
            // The original materials come back only once the object is fully solid; until then the
            // copies carry the fade.
            if (!f.Out && f.Alpha >= 1f) { Restore(f); _done.Add(kv.Key); }
            else SetAlpha(f);
        }
        // Removal waits until after the loop, since a dictionary cannot change while it is being
        // enumerated.
        foreach (var k in _done) _faded.Remove(k);
    }

    internal static void Clear()
    {
        // Puts everything back at once, with no fade; a failure on one object is logged and the
        // rest are still restored.
        var n = 0;
        foreach (var f in _faded.Values)
            try { Restore(f); if (f.R != null) n++; }
            catch (Exception ex) { Core.Log.Warning($"[Menu] putting a faded object back failed: {ex.Message}"); }
        _faded.Clear();
        if (n > 0) Core.Log.Msg($"[Menu] {n} faded object(s) back in view.");
    }

    // The car gets a box of rays. A finite object is caught by the ray that runs through it,
    // wherever it stands. Big boxes are skipped: a whole building is one collider, and
    // swallowing it would hide the map around the car
    private static List<Renderer> Blockers(LandVehicle v, Vector3 eye)
    {
        var list = new List<Renderer>();
        var seen = new HashSet<nint>();
        var cols = new HashSet<nint>();
        var car = v.transform;
        var box = Session.LocalBox(v);
        var c = box.center;
        var h = box.extents;
        // the grid follows the car that is there now: along and across it, and from the
        // bumper down under the wheels
        var xs = Steps(-0.8f * h.x, 0.8f * h.x);
        var ys = Steps(-0.6f * h.y, 0.8f * h.y);
        var zs = Steps(-0.85f * h.z, 0.85f * h.z);
        // Example: half-extents 1 × 0.75 × 2.2 give 3 × 2 × 4 values, so 24 points; one axis never
        // holds more than 17.
        var points = new List<Vector3>(xs.Length * ys.Length * zs.Length);
        foreach (var x in xs) foreach (var y in ys) foreach (var z in zs)
            points.Add(car.TransformPoint(c + new Vector3(x, y, z)));
        var player = Player.Local != null ? Player.Local.transform : null;
        foreach (var pt in points)
        {
            var d = pt - eye;
            var len = d.magnitude;
            // A point within half a metre of the eye gives no useful direction and is skipped.
            if (len < 0.5f) continue;
            var ray = new Ray(eye, d / len);
            // The ray back from the car point adds hits that a cast from the eye side does not
            // report, such as one-sided mesh faces turned away from the camera. Mask -1 tests
            // every layer; triggers are ignored.
            var hits = new List<RaycastHit>(Physics.SphereCastAll(eye, RayRadius, d / len, len, -1, QueryTriggerInteraction.Ignore));
            foreach (var hit in Physics.RaycastAll(pt, -d / len, len, -1, QueryTriggerInteraction.Ignore))
                hits.Add(hit);
            foreach (var hit in hits)
            {
                var col = hit.collider;
                if (col == null) continue;
                if (col.transform.IsChildOf(car)) continue;
                if (player != null && col.transform.IsChildOf(player)) continue;
                // the ground: a surface facing up is the floor, not a thing in the way -
                // taking it would blank out the map
                if (hit.distance > 0f && hit.normal.y > 0.7f) continue;
                var root = col.transform;
                // A renderer under the hit collider counts only if its box, widened by 0.7 m,
                // meets the line before the car point; hd > len means it lies beyond.
                foreach (var r in root.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (seen.Contains(r.Pointer)) continue;
                    if (r.transform.IsChildOf(car)) continue;
                    var rb = r.bounds;
                    rb.Expand(0.7f);
                    if (!rb.IntersectRay(ray, out var hd) || hd > len) continue;
                    seen.Add(r.Pointer);
                    list.Add(r);
                }
                // and what the collider is there for: a hatch, a post, a wall piece
                if (!cols.Add(col.Pointer)) continue;
                var b = col.bounds;
                if (b.size.x > 30f || b.size.z > 30f) continue;   // a piece, not the scene
                b.Expand(0.5f);
                // Start one level above the collider and climb at most three more levels until a
                // level holds renderers; a root with no parent is searched itself.
                var part = root.parent != null ? root.parent : root;
                for (var i = 0; i < 3 && part.parent != null
                    && part.GetComponentsInChildren<Renderer>().Length == 0; i++) part = part.parent;
                foreach (var r in part.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (seen.Contains(r.Pointer)) continue;
                    if (r.transform.IsChildOf(car)) continue;
                    // wholly inside the hatch's collider: the door or the frame it meets
                    var rb = r.bounds;
                    // Both corners inside an axis-aligned box put the whole renderer box inside
                    // it.
                    if (!(b.Contains(rb.min) && b.Contains(rb.max)))
                    {
                        // otherwise it has to rise from the floor between the piece and the car
                        if (!rb.Intersects(b)) continue;
                        rb.Expand(0.7f);
                        if (!rb.IntersectRay(ray, out var hd) || hd > len) continue;
                    }
                    seen.Add(r.Pointer);
                    list.Add(r);
                }
            }
        }
        People(car, eye, points, seen, list);
        return list;
    }

    // A standing man is not an object either, so they are found by the registry and held to
    // their own volume
    private static void People(Transform vehicle, Vector3 eye, List<Vector3> points, HashSet<nint> seen, List<Renderer> list)
    {
        var regs = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
        if (regs == null) { Core.Log.Warning("[Menu] no NPC registry - people in front of the camera stay in view."); return; }
        var far = (vehicle.position - eye).magnitude + 10f;
        foreach (var npc in regs)
        {
            if (npc == null || npc.Avatar == null) continue;
            var t = npc.Avatar.transform;
            // People farther away than the car plus 10 m are skipped; comparing squares avoids a
            // square root.
            if ((t.position - eye).sqrMagnitude > far * far) continue;
            var rs = t.GetComponentsInChildren<Renderer>();
            var hit = false;
            foreach (var r in rs)
            {
                if (r == null || !r.enabled) continue;
                if (r.TryCast<SkinnedMeshRenderer>() == null) continue;   // body, not shoes or a jacket
                var b = r.bounds;
                b.Expand(0.7f);
                foreach (var pt in points)
                {
                    var d = pt - eye;
                    var len = d.magnitude;
                    if (len < 0.5f) continue;
                    if (!b.IntersectRay(new Ray(eye, d / len), out var hd) || hd > len) continue;
                    hit = true;
                    break;
                }
                if (hit) break;
            }
            if (!hit) continue;
            // Only skinned body meshes decide whether a person blocks; once one does, every
            // skinned and plain mesh renderer of that person fades, so attached meshes go with the
            // body. Other renderer types stay.
            foreach (var r in rs)
            {
                if (r == null || !r.enabled) continue;
                if (seen.Contains(r.Pointer)) continue;
                if (r.TryCast<SkinnedMeshRenderer>() == null && r.TryCast<MeshRenderer>() == null) continue;
                seen.Add(r.Pointer);
                list.Add(r);
            }
        }
    }

    private static float[] Steps(float a, float b)
    {
        // Intervals of at most GridStep, clamped to 1..16, with both ends included: -2 to 2 gives
        // ceil(2.67) = 3 intervals, values -2, -0.67, 0.67 and 2. Equal ends give two equal
        // values.
        var n = Mathf.Clamp(Mathf.CeilToInt((b - a) / GridStep), 1, 16);
        var outv = new float[n + 1];
        for (var i = 0; i <= n; i++) outv[i] = Mathf.Lerp(a, b, (float)i / n);
        return outv;
    }

    private static Faded Make(Renderer r)
    {
        var f = new Faded { R = r, Original = r.sharedMaterials, Shadows = r.shadowCastingMode };
        // Mine stays null on this path, so SetAlpha does nothing and Restore brings back only the
        // shadow mode. Alpha starts at Ghost, so the mesh stays hidden until the entry has faded
        // back to 1.
        if (Lit() == null)
        {
            // nothing to fade with: the mesh is hidden, only its shadow stays
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            f.Alpha = Ghost;
            return f;
        }
        var n = f.Original.Length;
        f.Mine = new Material[n];
        f.Prop = new string[n];
        f.Base = new Color[n];
        for (var i = 0; i < n; i++)
        {
            // a material with a face colour is copied as it is and faded through that colour
            var src = f.Original[i];
            if (src != null && src.HasProperty("_FaceColor"))
            {
                f.Mine[i] = new Material(src) { name = "MarcosBodyshop_Cutaway" };
                f.Prop[i] = "_FaceColor";
            }
            else
            {
                f.Mine[i] = Transparent(src);
                f.Prop[i] = "_BaseColor";
            }
            // The colour read from the copy is the full-opacity base that every later alpha is
            // scaled from.
            f.Base[i] = f.Mine[i].GetColor(f.Prop[i]);
        }
        // Only this renderer's material list is swapped; the shared originals are left as they are
        // and put back by Restore.
        r.sharedMaterials = f.Mine;
        return f;
    }

    private static Shader Lit()
    {
        // The missing flag stops a repeated Find and a repeated warning for every new blocker.
        if (_lit != null || _litMissing) return _lit;
        _lit = Shader.Find("Universal Render Pipeline/Lit");
        if (_lit == null)
        {
            _litMissing = true;
            Core.Log.Warning("[Menu] no URP Lit shader - objects in front of the camera are hidden, only their shadow stays.");
        }
        return _lit;
    }

    private static Material Transparent(Material src)
    {
        var m = new Material(Lit()) { name = "MarcosBodyshop_Cutaway" };
        if (src != null)
        {
            if (src.HasProperty("_BaseMap") && src.GetTexture("_BaseMap") != null)
                m.SetTexture("_BaseMap", src.GetTexture("_BaseMap"));
            else if (src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null)
                m.SetTexture("_BaseMap", src.GetTexture("_MainTex"));
            var col = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor")
                    : src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            m.SetColor("_BaseColor", col);
        }
        // These settings together make the Lit material alpha-blended without depth writes; queue
        // 3000 is Unity's Transparent queue.
        m.SetFloat("_Surface", 1f);                         // transparent
        m.SetFloat("_Blend", 0f);
        m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_ZWrite", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = 3000;
        return m;
    }

    private static void SetAlpha(Faded f)
    {
        if (f.Mine == null) return;
        for (var i = 0; i < f.Mine.Length; i++)
        {
            var m = f.Mine[i];
            if (m == null) continue;
            var c = f.Base[i];
            // A face-colour material is faded by scaling all four channels, so it also darkens;
            // the others change alpha only.
            if (f.Prop[i] == "_FaceColor") c *= f.Alpha;
            else c.a *= f.Alpha;
            m.SetColor(f.Prop[i], c);
        }
    }

    private static void Restore(Faded f)
    {
        // The renderer gets its own materials back before the copies are destroyed, so it never
        // points at a destroyed material; a destroyed renderer only has its copies destroyed.
        if (f.R != null)
        {
            f.R.sharedMaterials = f.Original;
            f.R.shadowCastingMode = f.Shadows;
        }
        if (f.Mine != null)
            foreach (var m in f.Mine) if (m != null) UnityEngine.Object.Destroy(m);
    }
}
