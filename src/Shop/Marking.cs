using System;
using System.Collections.Generic;
using UnityEngine;
using MarcosBodyshop.Api;

namespace MarcosBodyshop.Shop;

// Marks every bay that is ready to build in, so a player is not left standing in an empty
// workshop wondering where to stand a car. The marks stand around the bay itself - where the
// car goes, which is not always where Marco is.
//
// They are drawn by code, not through any game prefab - a thin box per edge, on the ground
// under the bay, in the game's own unlit pipeline. Nothing of the game is touched, and
// everything marked is a plain object this mod made itself, destroyed when the marks are cleared
internal static class Marking
{
    private static readonly List<GameObject> _lines = [];
    private const float Width = 0.15f;
    /// <summary>
    /// This is false outside a loaded world, so Refresh does nothing there.
    /// </summary>
    private static bool _inWorld;
    private static Material _material;

    // a debug switch: on, bays without a vehicle search are lined as well
    internal static bool ShowAll;

    internal static void WorldLoaded()
    {
        _inWorld = true;
        Refresh();
    }

    internal static void WorldLeft()
    {
        _inWorld = false;
        Clear();
    }

    internal static void Refresh()
    {
        if (!_inWorld) return;
        // Clearing first keeps repeated refreshes from stacking lines.
        Clear();
        var n = 0;
        foreach (var g in Registry.Garages)
            foreach (var b in g.Bays)
            {
                // Marked bays are lined, and with ShowAll bays without a vehicle search as well.
                if (!b.Marked && !(ShowAll && b.FindVehicle == null)) continue;
                // A bay that fails is logged and skipped; the others are still lined.
                try { Build(b); n++; }
                catch (Exception ex) { Core.Log.Error($"[Bay] marking bay '{b.Id}' of '{g.Id}' failed: {ex.Message}"); }
            }
        Core.Log.Msg($"[Bay] {n} bay(s) marked on the ground{(ShowAll ? " (every bay, debug)" : "")}.");
    }

    private static void Clear()
    {
        foreach (var o in _lines) if (o != null) UnityEngine.Object.Destroy(o);
        _lines.Clear();
    }

    // a frame laid along a bay's edge: two lines along the length, two across, each standing
    // on the floor and turned with the bay - the ground under every line is looked for, so it
    // sits on whatever the workshop floor is
    private static void Build(BodyshopBay b)
    {
        var rot = Quaternion.Euler(0f, b.Yaw, 0f);
        var x = b.Size.x * 0.5f;
        var z = b.Size.z * 0.5f;
        // The side edges run the full length and the end edges the full width, so the strips
        // overlap at the corners; each line is 0.01 m thick.
        Strip(b, rot, new Vector3(-x, 0f, 0f), new Vector3(Width, 0.01f, b.Size.z));
        Strip(b, rot, new Vector3(x, 0f, 0f), new Vector3(Width, 0.01f, b.Size.z));
        Strip(b, rot, new Vector3(0f, 0f, -z), new Vector3(b.Size.x, 0.01f, Width));
        Strip(b, rot, new Vector3(0f, 0f, z), new Vector3(b.Size.x, 0.01f, Width));
    }

    private static void Strip(BodyshopBay b, Quaternion rot, Vector3 local, Vector3 size)
    {
        var p = b.Center + rot * local;
        // The floor is searched from 3 m above the point down to 5 m below it; with no hit the
        // line stays at the bay's height. Lifting by 0.012 m puts the box's bottom 0.007 m above
        // the floor so the two don't flicker.
        if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 8f, -1, QueryTriggerInteraction.Ignore))
            p.y = hit.point.y + 0.012f;
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = $"MarcosBodyshop_BayLine_{b.Id}";
        var col = g.GetComponent<Collider>();
        // With the collider gone, the line has no collision.
        if (col != null) UnityEngine.Object.Destroy(col);
        g.transform.SetPositionAndRotation(p, rot);
        g.transform.localScale = size;
        var r = g.GetComponent<Renderer>();
        if (r != null)
        {
            r.sharedMaterial = MaterialOf(r.sharedMaterial);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        _lines.Add(g);
    }

    private static Material MaterialOf(Material fallback)
    {
        // One material is shared by all lines and made only once. When the unlit shader is missing
        // nothing is cached, so each line looks it up and warns again and keeps the primitive's
        // own material.
        if (_material != null) return _material;
        var unlit = Shader.Find("Universal Render Pipeline/Unlit");
        if (unlit == null)
        {
            Core.Log.Warning("[Bay] no URP unlit shader - the bay lines use the default material.");
            return fallback;
        }
        _material = new Material(unlit) { name = "MarcosBodyshop_BayLine" };
        _material.SetColor("_BaseColor", new Color(0.93f, 0.76f, 0.20f, 1f));
        return _material;
    }
}
