/*
 * Builds a GameObject holding a roof load for a parked vehicle: tyres at tier 1, boxes at tier 2,
 * and an upside-down cabinet with a television and a box at any other tier. Roof starts from the
 * vehicle's local bounds, then casts rays down onto its solid colliders to find the roof height
 * and the centre and length of its flattest run. Build sizes and places each piece through Fit,
 * which scales a Prop's bounds to a requested size and stands it on a point. Props are found by
 * mesh name among all loaded MeshFilters and cached per key, and a missing prop only drops its
 * pieces. Straps are cube bars that share one cached material, and any exception is logged while
 * the possibly partial root is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// <summary>
/// Places the roof load. Top and flat are taken from the parked vehicle's colliders: a ray is
/// cast down onto each collider along the length, and the longest flat run near the highest hit
/// is where the load sits. The tyres, the cardboard boxes, the cabinet and the television are
/// the props the game already carries.
/// </summary>
internal static class RoofLoad
{
    /// <summary>
    /// An entry with '@' names a mesh before it and a text that must appear in the mesh's transform
    /// path after it. Find tries the entries in order.
    /// </summary>
    private static readonly string[] TyreMeshes = ["Tire@Wheel Prop", "Tire"];

    // Meshes built together with a prop: the rims that go with the tyre.
    private static readonly Dictionary<string, string[]> Attached = new()
    {
        ["tyre"] = ["Rim", "Rim.001"],
    };
    private static readonly string[] BoxMeshes = ["Box", "Box_0", "Box_1", "Cardboard Box", "CardboardBox"];
    private static readonly string[] TvMeshes = ["TV@Office Props", "TV"];
    private static readonly string[] CabinetMeshes = ["CoffeeTable@TV_Built", "CoffeeTable"];
    /// <summary>
    /// The strap material is copied from this mesh's first material. Only its shader is kept,
    /// because StrapMaterial clears the textures and sets the colour.
    /// </summary>
    private static readonly string[] StrapSource = ["Tire"];
    private static readonly Color StrapColour = new(0.1f, 0.3f, 0.85f);

    /// <summary>
    /// Created once by StrapMaterial and reused by every bar of every build. It is rebuilt only
    /// when it compares equal to null.
    /// </summary>
    private static Material _strap;

    /// <summary>
    /// All positions come from Roof and are in the vehicle's own frame. Build does not parent the
    /// root it returns.
    /// </summary>
    internal static GameObject Build(LandVehicle v, int tier)
    {
        GameObject root = new("MarcoTrunk_" + tier);
        // A failure partway through is logged at the catch, and the root is returned holding the
        // pieces made so far.
        try
        {
            Roof(v, out Vector3 top, out float length, out float width);

            // over is 90% of the measured width, and edge is half of that: the distance from the
            // centre line to each side of the load. A 2.0 m wide box gives width 1.6, over 1.44
            // and edge 0.72.
            float over = width * 0.9f;
            float edge = over * 0.5f;

            switch (tier)
            {
                case 1:
                {
                    // Tyres laid flat, two side by side and two high in each row.
                    Prop tyre = Find("tyre", TyreMeshes);
                    if (tyre != null)
                    {
                        // LaidFlat turns the tyre so its thinnest axis is vertical, making it lie
                        // like a disc.
                        tyre = LaidFlat(tyre);
                    }

                    if (tyre != null)
                    {
                        Vector3 size = Size(tyre);
                        // Side of each tyre's square cell: just under edge, so that two side by
                        // side span about 2*edge, and at most 0.75 m. With edge 0.72 this gives
                        // 0.7056.
                        float footprint = Mathf.Min(edge * 0.98f, 0.75f);
                        // Either one or two rows fit along the roof. With length 1.62: 1.62 /
                        // (0.7056 * 1.04) ≈ 2.2, which floors to 2.
                        int perLayer = Mathf.Clamp(Mathf.FloorToInt(length / (footprint * 1.04f)), 1, 2);
                        // Shrinks the cells when the rows would overrun the length. 1.62 / 2.08 ≈
                        // 0.78 is larger than 0.7056, so in that case nothing changes.
                        footprint = Mathf.Min(footprint, length / (perLayer * 1.04f));
                        // Height of one tyre at the same proportion: its height times footprint
                        // over its larger horizontal side. The 0.01 floor avoids a division by
                        // zero.
                        float face = footprint * size.y / Mathf.Max(0.01f, Mathf.Max(size.x, size.z));
                        for (int row = 0; row < perLayer; row++)
                        {
                            // Centres the rows on the run. With two rows they sit at -length/4 and
                            // +length/4, and a single row sits at 0.
                            float z = (row + 0.5f - perLayer * 0.5f) * (length / perLayer);
                            for (int i = 0; i < 2; i++)
                            {
                                for (int layer = 0; layer < 2; layer++)
                                {
                                    // The two columns sit at ±0.51 footprint and each layer rises
                                    // by one face. The jitter index row*4+i*2+layer is distinct
                                    // for all eight pieces, which turns each one by up to 20
                                    // degrees.
                                    Fit(root, tyre,
                                        top + new Vector3((i - 0.5f) * footprint * 1.02f, layer * face, z),
                                        new Vector3(footprint, face, footprint), Jitter(row * 4 + i * 2 + layer, 20));
                                }
                            }

                            // One strap per row goes over both columns and both layers and ends
                            // 0.05 m below the roof point.
                            Strap(root, top + new Vector3(0f, 0f, z), footprint * 1.02f, footprint * 1.02f, 2f * face, 0.05f);
                        }
                    }

                    break;
                }
                case 2:
                {
                    // Number of box cells along the roof, clamped to 2–4. With length 1.62 and
                    // edge 0.72: 2.25 rounds to 2, so each cell is 0.81 m.
                    int pieces = Mathf.Clamp(Mathf.RoundToInt(length / edge), 2, 4);
                    float cell = length / pieces;
                    float face = Mathf.Min(0.4f, edge * 0.85f);
                    // When no box mesh exists, Fit returns null and no boxes appear. The straps at
                    // 102 are still drawn.
                    Prop box = Find("box", BoxMeshes);
                    for (int layer = 0; layer < 2; layer++)
                    {
                        for (int i = 0; i < pieces; i++)
                        {
                            for (int side = 0; side < 2; side++)
                            {
                                // The two boxes of a cell sit at x = ±edge/2, each 0.98 edge wide,
                                // so together they almost fill 2*edge. The jitter index
                                // layer*8+i*2+side stays distinct for up to four cells.
                                Fit(root, box,
                                    top + new Vector3((side - 0.5f) * edge, layer * face,
                                                      (i + 0.5f - pieces * 0.5f) * cell),
                                    new Vector3(edge * 0.98f, face, cell * 0.98f), Jitter(layer * 8 + i * 2 + side, 2));
                            }
                        }
                    }

                    // The straps sit at ±length/4. With two cells these are the cell centres.
                    Straps(root, top, length, edge, edge, 2f * face);
                    break;
                }
                default:
                {
                    // Cabinet upside down, its long side along the roof, at the back of the load.
                    Prop cabinet = Find("cabinet", CabinetMeshes);
                    if (cabinet != null)
                    {
                        // A 180-degree turn about Z puts the cabinet upside down before it is
                        // measured.
                        Prop upsideDown = Tilted(cabinet, Quaternion.Euler(0f, 0f, 180f));
                        Vector3 size = Size(upsideDown);
                        // When the cabinet is longer in X, it gets a 90-degree yaw at 118 so that
                        // its long side lies along the roof.
                        bool alongZ = size.x > size.z;
                        float along = alongZ ? size.x : size.z, across = alongZ ? size.z : size.x;
                        // One uniform scale keeps the cabinet's proportions. It is limited by 60%
                        // of over across the roof and 62% of length along it, whichever is
                        // tighter.
                        float scale = Mathf.Min(over * 0.6f / Mathf.Max(0.01f, across),
                            length * 0.62f / Mathf.Max(0.01f, along));
                        // Centred 20% of the run's length behind the roof centre, toward negative
                        // Z.
                        Vector3 at = top + new Vector3(0f, 0f, -0.2f * length);
                        // The size is given in the mesh's own axes. Fit scales in those axes first
                        // and applies the yaw afterwards, so the long side ends up along Z.
                        Fit(root, upsideDown, at, size * scale, alongZ ? 90f : 0f);
                        // The top bar spans the cabinet's scaled width, and the side bars reach
                        // out to edge.
                        Strap(root, at, across * scale * 0.5f, edge, size.y * scale, 0.05f);
                    }

                    // The television and the box both stand a quarter of the run's length ahead of
                    // the roof centre.
                    float theatreZ = 0.25f * length;
                    float screenH = 0f, screenW = 0f;
                    Prop tv = Find("tv", TvMeshes);
                    if (tv != null)
                    {
                        Vector3 size = Size(tv);
                        // Uniform scale: the screen width is at most 36% of over and its depth at
                        // most 30% of length.
                        float fit = Mathf.Min(over * 0.36f / Mathf.Max(0.01f, size.x),
                                             length * 0.3f / Mathf.Max(0.01f, size.z));
                        screenH = size.y * fit;
                        screenW = size.x * fit;
                        // The television stands on the left half at x = -edge/2, with no yaw.
                        Fit(root, tv, top + new Vector3(-0.5f * edge, 0f, theatreZ),
                            size * fit, 0f);
                    }

                    // Without a television, a fallback height still lets the box and the strap be
                    // sized.
                    if (screenH <= 0f)
                    {
                        screenH = Mathf.Min(edge * 0.8f, length * 0.34f);
                    }

                    // A box beside the television, as high as the screen.
                    float boxEdge = Mathf.Min(over * 0.36f, length * 0.3f);
                    // The box stands on the right half at x = +edge/2, as tall as the screen, with
                    // a small yaw of up to 3 degrees.
                    Fit(root, Find("box", BoxMeshes), top + new Vector3(0.5f * edge, 0f, theatreZ),
                        new Vector3(boxEdge, screenH, boxEdge), Jitter(1, 3f));

                    // The strap reaches from the centre line to the outer side of the wider piece:
                    // half of edge plus half of the larger of screen width and box edge.
                    float widest = Mathf.Max(0.5f * edge + 0.5f * Mathf.Max(screenW, boxEdge),
                        0.5f * edge + 0.5f * boxEdge);
                    Strap(root, top + new Vector3(0f, 0f, theatreZ), widest, widest, screenH, 0.05f);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the whole exception text, including its stack trace.
            Core.Log.Error($"[Trunk] building the roof load of tier {tier} on {Trunk.Describe(v)} failed: {ex}");
        }

        return root;
    }

    #region Measured from the vehicle

    /// <summary>
    /// Defaults from the local box: top is the centre of its top face, length half the box length,
    /// and width 80% of the box width. These values stay when there are no colliders or no ray
    /// hits.
    /// </summary>
    private static void Roof(LandVehicle v, out Vector3 top, out float length, out float width)
    {
        Bounds b = Shop.Session.LocalBox(v);
        Vector3 c = b.center, e = b.extents;
        top = new Vector3(c.x, c.y + e.y, c.z);
        length = e.z * 2f * 0.5f;
        width = e.x * 2f * 0.8f;

        // Disabled colliders and triggers are left out, so only colliders that can be hit count as
        // the body.
        List<Collider> solid = new();
        foreach (Collider col in v.GetComponentsInChildren<Collider>())
        {
            if (col != null && col.enabled && !col.isTrigger)
            {
                solid.Add(col);
            }
        }

        if (solid.Count == 0)
        {
            Core.Log.Warning($"[Trunk] {Trunk.Describe(v)} has no solid collider - the load sits on the top of its box.");
            return;
        }

        // Rays are cast down along the length in the vehicle's own frame; the longest run of hits
        // within 0.12 m of the highest one is the flat part of the roof the load covers.
        Transform t = v.transform;
        // 24 steps give 25 rays, including both ends of the box.
        const int steps = 24;
        float?[] rays = new float?[steps + 1];
        float highest = float.MinValue;
        for (int i = 0; i <= steps; i++)
        {
            // Spreads the rays evenly from the rear face (c.z - e.z) to the front face (c.z + e.z)
            // of the box.
            float z = c.z - e.z + 2f * e.z * i / steps;
            // Each ray starts 1 m above the box top and is moved to world space, because
            // Collider.Raycast works in world coordinates.
            Vector3 origin = t.TransformPoint(new Vector3(c.x, c.y + e.y + 1f, z));
            Ray ray = new(origin, -t.up);
            float dist = float.MaxValue;
            foreach (Collider col in solid)
            {
                // The reach of 2*e.y + 2 m ends 1 m below the box's bottom. Across all colliders,
                // the nearest hit is kept.
                if (col.Raycast(ray, out RaycastHit hit, e.y * 2f + 2f) && hit.distance < dist)
                {
                    dist = hit.distance;
                }
            }

            // A ray that hits nothing leaves its slot null, which breaks any flat run at that
            // point.
            if (dist == float.MaxValue)
            {
                continue;
            }

            // Moves the hit point back into the vehicle's frame, so its local height can be
            // compared with the others.
            float topY = t.InverseTransformPoint(origin + -t.up * dist).y;
            rays[i] = topY;
            if (topY > highest)
            {
                highest = topY;
            }
        }

        if (highest == float.MinValue)
        {
            Core.Log.Warning($"[Trunk] no ray hit the roof of {Trunk.Describe(v)} - the load sits on the top of its box.");
            return;
        }

        // start is -1 while no run is open. runAt and run record the longest run found so far.
        int start = -1, runAt = 0, run = 0;
        // The loop goes one past the last ray, so a run that reaches the front end is still closed
        // and counted. The i <= steps test keeps that extra pass from indexing the array.
        for (int i = 0; i <= steps + 1; i++)
        {
            // A ray counts as flat when it lies within 0.12 m below the highest hit. The highest
            // ray always qualifies, so run is at least 1.
            bool flat = i <= steps && rays[i] is float y && y >= highest - 0.12f;
            if (flat && start < 0)
            {
                start = i;
            }

            if (!flat && start >= 0)
            {
                // Only a strictly longer run replaces the stored one, so on a tie the run nearer
                // the rear wins.
                if (i - start > run)
                {
                    run = i - start;
                    runAt = start;
                }

                start = -1;
            }
        }

        float step = 2f * e.z / steps;
        // These are the positions of the first and last flat ray. With a z extent of 2.4 m the
        // step is 0.2 m; a run of 10 rays gives last - first = 1.8 m and a length of 1.62 m.
        float first = c.z - e.z + step * runAt, last = c.z - e.z + step * (runAt + run - 1);
        // x stays at the box centre. Height comes from the highest hit, and z is the middle of the
        // flat run.
        top = new Vector3(c.x, highest, (first + last) * 0.5f);
        // At least 0.6 m, which also covers a run of one ray, where first equals last.
        length = Mathf.Max(0.6f, (last - first) * 0.9f);
        Core.Log.Msg($"[Trunk] roof of {Trunk.Describe(v)}: top {highest:F2} m, flat " +
                     $"{last - first:F2} m of {2f * e.z:F2} m, " +
                     $"width {width:F2} m.");
    }

    /// <summary>
    /// Places a piece of the prop so that its bounds fill the given size, standing on the given point
    /// and turned by the given yaw.
    /// </summary>
    private static GameObject Fit(GameObject root, Prop p, Vector3 at, Vector3 size, float yaw,
        bool lengthAlongZ = false)
    {
        // A missing prop yields no piece, so callers can pass Find's result straight in.
        if (p == null)
        {
            return null;
        }

        // When set, the prop is laid flat, and it is later turned so that its longer horizontal
        // side lies along Z.
        if (lengthAlongZ)
        {
            p = LaidFlat(p);
        }

        GameObject go = Piece(root, p, out Bounds bounds);
        Vector3 dim = bounds.size;
        if (lengthAlongZ && dim.x > dim.z) // the longer side along Z
        {
            yaw += 90f;
            // Swaps the requested X and Z to match the extra 90-degree yaw.
            size = new Vector3(size.z, size.y, size.x);
        }

        // Per-axis scale that maps the piece's bounds onto the requested size. For example, bounds
        // (0.5, 0.2, 0.5) and size (0.7, 0.3, 0.7) give a scale of (1.4, 1.5, 1.4).
        Vector3 scale = new(size.x / Mathf.Max(0.01f, dim.x), size.y / Mathf.Max(0.01f, dim.y),
            size.z / Mathf.Max(0.01f, dim.z));
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        go.transform.localRotation = rotation;
        go.transform.localScale = scale;
        // The bounds centre after scaling and yaw. Subtracting it centres the piece on at
        // horizontally and puts the bottom of its bounds at at.y.
        Vector3 measured = rotation * Vector3.Scale(bounds.center, scale);
        go.transform.localPosition =
            at - new Vector3(measured.x, measured.y - size.y * 0.5f, measured.z);
        return go;
    }

    private static Prop LaidFlat(Prop p)
    {
        // Returns the prop unchanged when Y is already its smallest side. Otherwise it tilts the
        // smallest horizontal side upright: a -90 turn about X when Z is smaller, or a 90 turn
        // about Z when X is. A tyre measuring (0.2, 0.7, 0.7) turns about Z.
        Vector3 s = Size(p);
        return s.y <= s.x && s.y <= s.z
            ? p
            : Tilted(p, s.z <= s.x ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.Euler(0f, 0f, 90f));
    }

    /// <summary>
    /// A copy of the prop with the tilt put before its own rotation, so the prop itself stays untouched.
    /// </summary>
    private static Prop Tilted(Prop p, Quaternion tilt) =>
        new()
        {
            Mesh = p.Mesh, Materials = p.Materials, Name = p.Name,
            Rot = tilt * p.Rot, Scale = p.Scale, Parts = p.Parts,
        };

    private static Vector3 Size(Prop p)
    {
        // Rotates and scales the size vector instead of the eight corners. For turns by multiples
        // of 90 degrees this gives the same extents, and Abs removes the signs that the rotation
        // flips.
        Matrix4x4 toPiece = Matrix4x4.TRS(Vector3.zero, p.Rot, p.Scale);
        return Abs(toPiece.MultiplyVector(p.Mesh.bounds.size));
    }

    #endregion

    #region The pieces

    /// <summary>A yaw in degrees that differs from piece to piece, up to max either way.</summary>
    private static float Jitter(int i, float max) => max * Mathf.Sin(i * 2.399f + 0.7f);

    /// <summary>
    /// Two straps over the load, a quarter of its length ahead of and behind its middle.
    /// </summary>
    private static void Straps(GameObject root, Vector3 top, float length, float halfSpan, float edge, float height)
    {
        // Both straps use the same span and the same side reach, and each ends 0.05 m below the
        // roof point.
        Strap(root, top + new Vector3(0f, 0f, length * 0.25f), halfSpan, edge, height, 0.05f);
        Strap(root, top + new Vector3(0f, 0f, -length * 0.25f), halfSpan, edge, height, 0.05f);
    }

    /// <summary>
    /// One blue band over a stack: a bar across its top and one down each side to below the roof. Built from
    /// plain cubes with a solid colour, so no texture path is involved.
    /// </summary>
    private static void Strap(GameObject root, Vector3 at, float halfSpan, float edge, float height, float below)
    {
        // Without a tyre mesh to copy a material from, no strap is drawn at all.
        Material mat = StrapMaterial();
        if (mat == null)
        {
            return;
        }

        // The top bar sits 6 mm above the stack so that it does not sink into it.
        float barY = at.y + height + 0.006f;
        Bar(root, mat, new Vector3(at.x - halfSpan, barY, at.z), new Vector3(at.x + halfSpan, barY, at.z));
        foreach (float side in new[] { -1f, 1f })
        {
            // Each side bar runs from an end of the top bar down to 6 mm beyond edge, at the given
            // depth below the roof point. It slants whenever halfSpan and edge differ.
            Bar(root, mat, new Vector3(at.x + side * halfSpan, barY, at.z),
                new Vector3(at.x + side * (edge + 0.006f), at.y - below, at.z));
        }
    }

    private static void Bar(GameObject root, Material mat, Vector3 a, Vector3 b)
    {
        GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bar.name = "Trunk_strap";
        // The cube's collider is removed at once, so the strap never collides with anything.
        Collider col = bar.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.DestroyImmediate(col);
        }

        // Passing false keeps the local coordinates, so the bar is positioned in the root's frame.
        bar.transform.SetParent(root.transform, false);
        Vector3 d = b - a;
        bar.transform.localPosition = (a + b) * 0.5f;
        // Turns the cube's X axis onto the direction from a to b.
        bar.transform.localRotation = Quaternion.FromToRotation(Vector3.right, d.normalized);
        // Adds 12 mm to the length, so that bars meeting at a corner overlap. Each bar is 12 mm
        // thick and 5 cm wide.
        bar.transform.localScale = new Vector3(d.magnitude + 0.012f, 0.012f, 0.05f);
        bar.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    private static Material StrapMaterial()
    {
        if (_strap != null)
        {
            return _strap;
        }

        // A copy of a game material with its textures cleared and a flat colour.
        Prop src = Find("strap", StrapSource);
        if (src == null)
        {
            return null;
        }

        // Copies the game material to borrow its shader, leaving the source material unchanged.
        _strap = new(src.Materials[0]) { name = "Trunk_strap" }; // borrows its shader
        // Clears each texture slot only where the shader has it, covering both the older and the
        // newer texture names.
        foreach (string tex in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap" })
        {
            if (_strap.HasProperty(tex))
            {
                _strap.SetTexture(tex, null);
            }
        }

        // Sets whichever colour property the shader has. When it has both, both are set.
        if (_strap.HasProperty("_BaseColor"))
        {
            _strap.SetColor("_BaseColor", StrapColour);
        }

        if (_strap.HasProperty("_Color"))
        {
            _strap.SetColor("_Color", StrapColour);
        }

        return _strap;
    }

    private static GameObject Piece(GameObject root, Prop p, out Bounds bounds)
    {
        // The outer object takes the position, yaw and scale from Fit. The "Mesh" child carries
        // the prop's own rotation and scale, so the two never mix.
        GameObject go = new(p.Name);
        go.transform.SetParent(root.transform, false);
        GameObject mesh = new("Mesh");
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.localRotation = p.Rot;
        mesh.transform.localScale = p.Scale;
        mesh.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        mesh.AddComponent<MeshRenderer>().sharedMaterials = p.Materials;

        // Parts hang under the mesh child, so they follow the prop's rotation and scale.
        if (p.Parts != null) // the meshes attached to the prop
        {
            foreach (Part q in p.Parts)
            {
                GameObject part = new("Part");
                part.transform.SetParent(mesh.transform, false); // the part keeps its place on the prop
                part.transform.localPosition = q.Pos;
                part.transform.localRotation = q.Rot;
                part.transform.localScale = q.Scale;
                part.AddComponent<MeshFilter>().sharedMesh = q.Mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = q.Materials;
            }
        }

        // Bounds of the prop's mesh in the outer object's frame, found from the eight corners
        // after rotation and scale. Attached parts are not included.
        Matrix4x4 toPiece = Matrix4x4.TRS(Vector3.zero, p.Rot, p.Scale);
        Bounds b = p.Mesh.bounds;
        bounds = new Bounds(toPiece.MultiplyPoint3x4(b.center), Vector3.zero);
        // Bits 0, 1 and 2 of i choose the sign of X, Y and Z, which walks all eight corners.
        for (int i = 0; i < 8; i++)
        {
            bounds.Encapsulate(toPiece.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        }

        return go;
    }

    /// <summary>The rotation without its turn about the vertical.</summary>
    private static Quaternion NoYaw(Quaternion q)
    {
        // Keeps the pitch and roll from the Euler angles and drops the turn about the vertical.
        Vector3 e = q.eulerAngles;
        return Quaternion.Euler(e.x, 0f, e.z);
    }

    private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    #endregion

    #region Reading the car's own meshes

    private static readonly Dictionary<string, Prop> _props = new();
    private static readonly HashSet<string> _missingLogged = new();

    private static Prop Find(string what, string[] names)
    {
        // A cached prop is reused as long as its mesh still exists.
        if (_props.TryGetValue(what, out Prop cached) && cached.Mesh != null)
        {
            return cached;
        }

        // Resources.FindObjectsOfTypeAll also returns inactive objects, so props that are not
        // shown can still be found.
        Il2CppArrayBase<MeshFilter> filters = Resources.FindObjectsOfTypeAll<MeshFilter>();
        // Names are tried in order, and the first filter that matches the earliest name wins.
        foreach (string name in names)
        {
            // For example, "Tire@Wheel Prop" wants a mesh named "Tire" with "Wheel Prop" somewhere
            // in its transform path.
            int at = name.IndexOf('@');
            string want = at < 0 ? name : name[..at];
            string parent = at < 0 ? null : name[(at + 1)..];
            foreach (MeshFilter filter in filters)
            {
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // The mesh name must match exactly, ignoring case.
                if (mesh == null || !string.Equals(mesh.name, want, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (parent != null && Path(filter.transform).IndexOf(parent, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // A mesh without a renderer or materials is skipped, because a piece needs the
                // materials.
                if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
                {
                    continue;
                }

                Prop p = new()
                {
                    Mesh = mesh,
                    Materials = renderer.sharedMaterials.ToArray(),
                    Name = "Trunk_" + what,
                    Rot = NoYaw(filter.transform.localRotation),
                    Scale = filter.transform.localScale,
                };
                // The prop is cached before Attach, which adds the parts to the same object.
                _props[what] = p;
                string withWhat = Attach(p, filter.transform, what);
                Core.Log.Msg($"[Trunk] {what} prop: mesh '{mesh.name}' from '{Path(filter.transform)}', " +
                             $"{mesh.bounds.size.ToString("F2")}, local scale {p.Scale.ToString("F2")}, " +
                             $"rotation {p.Rot.eulerAngles.ToString("F0")}{withWhat}.");
                return p;
            }
        }

        // The warning is logged once per key. Later misses search again without logging.
        if (_missingLogged.Add(what))
        {
            Core.Log.Warning($"[Trunk] no {what} prop found (meshes {string.Join(", ", names)}) - " +
                             "the roof load goes without it.");
        }

        return null;
    }

    /// <summary>
    /// Adds the meshes listed for the prop in Attached that hang next to it under its parent, in their
    /// place relative to the prop. Returns the note for the log.
    /// </summary>
    private static string Attach(Prop prop, Transform main, string what)
    {
        // A key with no attached meshes listed gets an empty log note.
        if (!Attached.TryGetValue(what, out string[] names))
        {
            return "";
        }

        // Attached meshes are looked for among the prop's siblings under its parent.
        Transform parent = main.parent;
        if (parent == null)
        {
            Core.Log.Warning($"[Trunk] {what} prop has no parent, so no {string.Join("/", names)} goes with it.");
            return ", without " + string.Join("/", names);
        }

        // Replaces any earlier list, so a second call cannot add the parts twice.
        prop.Parts = new List<Part>();
        List<string> found = new();
        foreach (string name in names)
        {
            Transform sibling = parent.Find(name);
            MeshFilter filter = sibling != null ? sibling.GetComponent<MeshFilter>() : null;
            MeshRenderer meshRenderer = sibling != null ? sibling.GetComponent<MeshRenderer>() : null;
            if (filter == null || filter.sharedMesh == null || meshRenderer == null ||
                meshRenderer.sharedMaterials == null || meshRenderer.sharedMaterials.Length == 0)
            {
                continue;
            }

            // Stores the sibling relative to the main mesh: position in its local space, rotation
            // relative to its rotation, and scale as the ratio of world scales. The 1e-4 floor
            // avoids a division by zero.
            Vector3 ms = main.lossyScale, ss = sibling.lossyScale;
            prop.Parts.Add(new Part
            {
                Mesh = filter.sharedMesh,
                Materials = meshRenderer.sharedMaterials.ToArray(),
                Pos = main.InverseTransformPoint(sibling.position),
                Rot = Quaternion.Inverse(main.rotation) * sibling.rotation,
                Scale = new Vector3(ss.x / Mathf.Max(1e-4f, ms.x), ss.y / Mathf.Max(1e-4f, ms.y),
                    ss.z / Mathf.Max(1e-4f, ms.z)),
            });
            found.Add(name);
        }

        // Warns when only some of the listed meshes were found. The ones found are still used.
        if (found.Count < names.Length)
        {
            Core.Log.Warning($"[Trunk] {what} prop: found {found.Count} of {names.Length} attached meshes " +
                             $"({string.Join(", ", names)}) under '{Path(parent)}'.");
        }

        // For example ", with Rim + Rim.001", or ", with nothing" when none were found.
        return ", with " + (found.Count == 0 ? "nothing" : string.Join(" + ", found));
    }

    private static string Path(Transform t)
    {
        // Joins the names from the topmost parent down to t, separated by '/'.
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent)
        {
            path = p.name + "/" + path;
        }

        return path;
    }

    /// <summary>
    /// Runs Find for each key, which also fills the cache. It returns text such as "tyre: Tire (x,
    /// y, z) | tv: missing", with the size measured after the prop's own rotation and scale.
    /// </summary>
    internal static string Report()
    {
        List<string> parts = new();
        (string what, string[] names)[] probes =
        {
            ("tyre", TyreMeshes),
            ("box", BoxMeshes),
            ("tv", TvMeshes),
            ("cabinet", CabinetMeshes),
            ("strap", StrapSource),
        };
        foreach ((string what, string[] names) in probes)
        {
            Prop p = Find(what, names);
            parts.Add(what + ": " + (p != null ? p.Mesh.name + " " + Size(p).ToString("F2") : "missing"));
        }

        return string.Join(" | ", parts);
    }

    /// <summary>One mesh with the renderer's materials in order.</summary>
    private sealed class Prop
    {
        internal Mesh Mesh;
        internal Material[] Materials;
        internal string Name;
        /// <summary>Meshes built together with the prop, in their place relative to it.</summary>
        internal List<Part> Parts;
        /// <summary>
        /// The source's local rotation with its yaw removed, and its local scale. Both apply to the
        /// mesh child in Piece.
        /// </summary>
        internal Quaternion Rot = Quaternion.identity;
        internal Vector3 Scale = Vector3.one;
    }

    /// <summary>
    /// A mesh that hangs with a prop, with its transform relative to the prop's main mesh.
    /// </summary>
    private sealed class Part
    {
        internal Mesh Mesh;
        internal Material[] Materials;
        internal Vector3 Pos;
        internal Quaternion Rot;
        internal Vector3 Scale;
    }

    #endregion
}
