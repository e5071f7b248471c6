/*
 * Draws a world-space preview of a terrain edit: either a ground-hugging circle outline with
 * optional flat markers on the heightmap nodes inside it, or a flat slope rectangle with a small
 * ring at its start. ShowCircle and ShowSlope check their input, build the hidden renderer tree on
 * demand through EnsureResources, and let ShouldRefresh throttle how often they rebuild. They then
 * rewrite line positions or the marker mesh. All state sits in static fields shared between calls.
 * The tree is torn down by Dispose when the ZNetScene instance changes or disappears, or when the
 * scene holding the root unloads. Otherwise Hide only deactivates it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InfinityHammerAddon;

// Owns a detached renderer tree that never parents to the local player.  Circle
// previews can add a flat marker at every interior terrain node.
internal static class TerrainPreview
{
    /// <summary>
    /// Cap on distinct interior nodes. Going past it makes DrawPaintNodes return false, so no
    /// markers are drawn at all rather than a partial set.
    /// </summary>
    private const int MaxMarkers = 2048;
    /// <summary>
    /// Height added to outline points and markers so they sit just above the ground.
    /// </summary>
    private const float SurfaceOffset = 0.06f;
    /// <summary>
    /// Redraw interval while the inputs keep changing, which is 30 times per second.
    /// </summary>
    private const float MovingRefresh = 1f / 30f;
    /// <summary>
    /// Redraw interval while the inputs are unchanged, which is 4 times per second.
    /// </summary>
    private const float StationaryRefresh = 1f / 4f;
    /// <summary>
    /// Radius of the slope start ring, in metres.
    /// </summary>
    private const float StartMarkerRadius = 0.25f;
    /// <summary>
    /// Reads Heightmap's private m_heights list. IsReady only uses it to check the list length.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
        AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
    private static readonly Color PreviewColor = new(1f, 0.15f, 0.8f, 0.9f);
    private static readonly List<Heightmap> Heightmaps = new();
    /// <summary>
    /// XZ positions already marked during one DrawPaintNodes pass. Neighbouring heightmaps can
    /// share edge nodes, and this keeps a shared node from being drawn twice.
    /// </summary>
    private static readonly HashSet<Vector2> SeenNodes = new();
    /// <summary>
    /// Reused mesh buffers, sized for 4 vertices, 6 indices and 4 colours per marker.
    /// </summary>
    private static readonly List<Vector3> Vertices = new(MaxMarkers * 4);
    private static readonly List<int> Indices = new(MaxMarkers * 6);
    private static readonly List<Color> Colors = new(MaxMarkers * 4);
    private static GameObject? _root;
    private static LineRenderer? _outline;
    private static LineRenderer? _startMarker;
    private static MeshRenderer? _nodesRenderer;
    private static Mesh? _nodesMesh;
    private static Material? _material;
    private static ZNetScene? _world;
    private static Vector3 _lastStart, _lastEnd;
    private static float _lastSize, _lastRefresh;
    /// <summary>
    /// 0 means nothing shown, 1 a circle, 2 a circle with nodes, and 3 a slope. Hide resets it to 0
    /// so the next Show call redraws at once.
    /// </summary>
    private static int _lastKind;
    /// <summary>
    /// Handle of the scene the root was created in, compared in OnSceneUnloaded.
    /// </summary>
    private static int _sceneHandle;

    internal static void ShowCircle(Vector3 center, float radius, bool showNodes)
    {
        if (!IsFinite(center) || !ValidSize(radius) || !EnsureResources())
        {
            Hide();
            return;
        }

        // Kind 2 versus 1 makes toggling node markers count as a change and forces a redraw.
        if (!ShouldRefresh(showNodes ? 2 : 1, center, center, radius))
            return;

        CollectHeightmaps(center, radius);
        // Uses about one segment per metre of circumference, clamped to 64–768. For example,
        // radius 5 gives ceil(31.4) = 32, which clamps to 64, and radius 20 gives 126.
        int segments = Mathf.Clamp(Mathf.CeilToInt(radius * Mathf.PI * 2f), 64, 768);
        _outline!.positionCount = segments;
        _outline.loop = true;
        for (int i = 0; i < segments; i++)
        {
            float angle = i * Mathf.PI * 2f / segments;
            Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius, 0f,
                Mathf.Sin(angle) * radius);
            // If no ready heightmap covers the point, the point keeps center.y.
            if (TryGetSurfaceHeight(point, out float height))
                point.y = height;
            point.y += SurfaceOffset;
            _outline.SetPosition(i, point);
        }
        _startMarker!.enabled = false;
        // The marker mesh is shown only when node markers are requested and DrawPaintNodes built a
        // mesh.
        _nodesRenderer!.enabled = showNodes && DrawPaintNodes(center, radius);
        _root!.SetActive(true);
    }

    internal static void ShowSlope(Vector3 start, Vector3 end, float halfWidth)
    {
        if (!IsFinite(start) || !IsFinite(end) || !ValidSize(halfWidth) || !EnsureResources())
        {
            Hide();
            return;
        }

        if (!ShouldRefresh(3, start, end, halfWidth))
            return;

        Vector3 flat = new(end.x - start.x, 0f, end.z - start.z);
        // 16777216 is 4096 squared, so a horizontal length over 4096, the same limit ValidSize
        // uses, hides the preview.
        if (!IsFinite(flat) || flat.sqrMagnitude > 16777216f)
        {
            Hide();
            return;
        }

        // (z, -x) is the horizontal perpendicular of the direction. When start and end nearly
        // coincide horizontally, world X is used so the width still shows.
        Vector3 side = flat.sqrMagnitude > 0.0001f
            ? new Vector3(flat.z, 0f, -flat.x).normalized * halfWidth
            : Vector3.right * halfWidth;
        Vector3 up = Vector3.up * SurfaceOffset;

        _outline!.positionCount = 4;
        _outline.loop = true;
        _outline.SetPosition(0, start - side + up);
        _outline.SetPosition(1, end - side + up);
        _outline.SetPosition(2, end + side + up);
        _outline.SetPosition(3, start + side + up);

        _startMarker!.positionCount = 16;
        _startMarker.loop = true;
        // Places 16 points at steps of pi/8 to form a full ring around start.
        for (int i = 0; i < 16; i++)
        {
            float angle = i * Mathf.PI / 8f;
            _startMarker.SetPosition(i, start + up + new Vector3(
                Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * StartMarkerRadius);
        }

        _startMarker.enabled = true;
        _nodesRenderer!.enabled = false;
        _root!.SetActive(true);
    }

    internal static void Hide()
    {
        // A preview built for a world that is gone or replaced is destroyed instead of just
        // deactivated.
        if (_world is not null && (!ZNetScene.instance || _world != ZNetScene.instance))
        {
            Dispose();
            return;
        }

        if (_root) _root!.SetActive(false);
        _lastKind = 0;
    }

    internal static void Dispose()
    {
        // Unsubscribes first, so a later EnsureResources subscribes exactly once.
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        if (_root) UnityEngine.Object.Destroy(_root);
        if (_nodesMesh) UnityEngine.Object.Destroy(_nodesMesh);
        if (_material) UnityEngine.Object.Destroy(_material);
        _root = null;
        _outline = null;
        _startMarker = null;
        _nodesRenderer = null;
        _nodesMesh = null;
        _material = null;
        _world = null;
        _lastKind = 0;
        Heightmaps.Clear();
        SeenNodes.Clear();
        Vertices.Clear();
        Indices.Clear();
        Colors.Clear();
    }

    private static bool EnsureResources()
    {
        ZNetScene? world = ZNetScene.instance;
        if (!world)
        {
            Dispose();
            return false;
        }
        // A new world or a destroyed root causes the whole cached tree to be rebuilt.
        if (_world != world || !_root)
            Dispose();
        if (_root)
            return true;

        Shader? shader = Shader.Find("Sprites/Default");
        // Returns false before _world is set, so callers Hide and a later call tries again.
        if (!shader)
            return false;
        _world = world;
        _material = new Material(shader)
        {
            name = "InfinityHammerAddon.Preview",
            hideFlags = HideFlags.HideAndDontSave,
            color = Color.white
        };
        _root = new GameObject("InfinityHammerAddon.Preview") { hideFlags = HideFlags.HideAndDontSave };
        _root.SetActive(false);
        // The root is created in the active scene. Unloading that scene triggers Dispose through
        // OnSceneUnloaded.
        _sceneHandle = _root.scene.handle;
        SceneManager.sceneUnloaded += OnSceneUnloaded;

        _outline = CreateLine("Range", PreviewColor);
        _startMarker = CreateLine("SlopeStart", Color.white);
        GameObject nodes = new("PaintNodes") { hideFlags = HideFlags.HideAndDontSave };
        nodes.transform.SetParent(_root!.transform, false);
        _nodesRenderer = nodes.AddComponent<MeshRenderer>();
        _nodesRenderer.sharedMaterial = _material;
        _nodesRenderer.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
        _nodesRenderer.receiveShadows = false;
        _nodesRenderer.enabled = false;
        _nodesMesh = new Mesh { name = "InfinityHammerAddon.PaintNodes", hideFlags = HideFlags.HideAndDontSave };
        _nodesMesh.MarkDynamic();
        nodes.AddComponent<MeshFilter>().sharedMesh = _nodesMesh;
        return true;
    }

    private static LineRenderer CreateLine(string name, Color color)
    {
        GameObject go = new(name) { hideFlags = HideFlags.HideAndDontSave };
        go.transform.SetParent(_root!.transform, false);
        LineRenderer renderer = go.AddComponent<LineRenderer>();
        renderer.sharedMaterial = _material;
        renderer.useWorldSpace = true;
        renderer.widthMultiplier = 0.05f;
        renderer.numCornerVertices = 2;
        renderer.startColor = color;
        renderer.endColor = color;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // Also disposes on any unload once no ZNetScene exists.
        if (scene.handle == _sceneHandle || !ZNetScene.instance)
            Dispose();
    }

    /// <summary>
    /// Returns false to skip the redraw when the same kind is already visible and the interval has
    /// not elapsed. For example, unchanged input at age 0.1 s is skipped (0.1 &lt; 0.25), while
    /// moving input at 0.04 s is redrawn (0.04 ≥ 0.033). A negative age always redraws. Callers run
    /// EnsureResources first, so _root is set here.
    /// </summary>
    private static bool ShouldRefresh(int kind, Vector3 start, Vector3 end, float size)
    {
        float age = Time.unscaledTime - _lastRefresh;
        bool stationary = _lastStart.Equals(start) && _lastEnd.Equals(end) && _lastSize == size;
        if (_lastKind == kind && _root!.activeSelf && age >= 0f)
        {
            if (age < (stationary ? StationaryRefresh : MovingRefresh))
                return false;
        }
        _lastKind = kind;
        _lastStart = start;
        _lastEnd = end;
        _lastSize = size;
        _lastRefresh = Time.unscaledTime;
        return true;
    }

    private static void CollectHeightmaps(Vector3 center, float radius)
    {
        Heightmaps.Clear();
        // The 1 m margin picks up heightmaps whose edge lies just outside the circle.
        Heightmap.FindHeightmap(center, radius + 1f, Heightmaps);
        Heightmaps.RemoveAll(hmap => !IsReady(hmap));
    }

    private static bool IsReady(Heightmap hmap)
    {
        // Requires (width+1)² heights so that GetHeight(i+1, j+1) stays in range. For example,
        // width 64 needs 4225 entries.
        return hmap && hmap.isActiveAndEnabled && !hmap.IsDistantLod &&
            hmap.m_width > 0 && hmap.m_width <= 1024 && ValidSize(hmap.m_scale) &&
            Heights(hmap) is { Count: var count } && count == (hmap.m_width + 1) * (hmap.m_width + 1);
    }

    private static bool DrawPaintNodes(Vector3 center, float radius)
    {
        Vertices.Clear();
        Indices.Clear();
        Colors.Clear();
        SeenNodes.Clear();
        if (!ZNet.instance) return false;

        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (Heightmap hmap in Heightmaps)
        {
            // Heightmaps outside the active area around the reference position get no markers.
            if (!ZNetScene.InActiveArea(hmap.transform.position, reference)) continue;
            Vector3 pos = hmap.transform.position;
            // Grid origin: node 0 lies m_width/2 cells (integer division) from the heightmap's
            // centre.
            float minX = pos.x - (hmap.m_width / 2) * hmap.m_scale;
            float minZ = pos.z - (hmap.m_width / 2) * hmap.m_scale;
            // Clamped node-index bounds of the circle's bounding square. Nodes in the square's
            // corners are filtered out by distance below.
            int minI = Mathf.Clamp(Mathf.FloorToInt((center.x - radius - minX) / hmap.m_scale), 0, hmap.m_width);
            int maxI = Mathf.Clamp(Mathf.CeilToInt((center.x + radius - minX) / hmap.m_scale), 0, hmap.m_width);
            int minJ = Mathf.Clamp(Mathf.FloorToInt((center.z - radius - minZ) / hmap.m_scale), 0, hmap.m_width);
            int maxJ = Mathf.Clamp(Mathf.CeilToInt((center.z + radius - minZ) / hmap.m_scale), 0, hmap.m_width);

            for (int i = minI; i <= maxI; i++)
            {
                for (int j = minJ; j <= maxJ; j++)
                {
                    Vector3 node = new(
                        pos.x + (i - (hmap.m_width / 2)) * hmap.m_scale,
                        pos.y + hmap.GetHeight(i, j),
                        pos.z + (j - (hmap.m_width / 2)) * hmap.m_scale);
                    // Skips nodes outside the circle, nodes with non-finite positions, and nodes
                    // already marked by another heightmap.
                    if (Utils.DistanceXZ(center, node) > radius || !IsFinite(node) || !SeenNodes.Add(new Vector2(node.x, node.z)))
                        continue;
                    if (SeenNodes.Count > MaxMarkers)
                        return false;
                    node.y += SurfaceOffset;
                    AddMarker(node);
                }
            }
        }

        if (Vertices.Count == 0) return false;
        // Clears the mesh before setting data, so old indices never point past the new vertex
        // list.
        _nodesMesh!.Clear();
        _nodesMesh.SetVertices(Vertices);
        _nodesMesh.SetColors(Colors);
        _nodesMesh.SetTriangles(Indices, 0);
        _nodesMesh.RecalculateBounds();
        return true;
    }

    /// <summary>
    /// Appends one 0.16 m horizontal square as two triangles sharing the first vertex.
    /// </summary>
    private static void AddMarker(Vector3 center)
    {
        int first = Vertices.Count;
        Vertices.Add(center + new Vector3(-0.08f, 0f, -0.08f));
        Vertices.Add(center + new Vector3(-0.08f, 0f, 0.08f));
        Vertices.Add(center + new Vector3(0.08f, 0f, 0.08f));
        Vertices.Add(center + new Vector3(0.08f, 0f, -0.08f));
        for (int i = 0; i < 4; i++)
            Colors.Add(PreviewColor);
        Indices.Add(first); Indices.Add(first + 1); Indices.Add(first + 2);
        Indices.Add(first); Indices.Add(first + 2); Indices.Add(first + 3);
    }

    private static bool TryGetSurfaceHeight(Vector3 point, out float height)
    {
        foreach (Heightmap hmap in Heightmaps)
        {
            Vector3 pos = hmap.transform.position;
            // Fractional node coordinates of the point within this heightmap's grid.
            float fi = (point.x - pos.x) / hmap.m_scale + hmap.m_width / 2;
            float fj = (point.z - pos.z) / hmap.m_scale + hmap.m_width / 2;
            if (fi < 0f || fj < 0f || fi > hmap.m_width || fj > hmap.m_width)
                continue;
            // Clamps to width-1 so a point exactly on the far edge uses the last cell, with alpha
            // or beta equal to 1.
            int i = Mathf.Min(Mathf.FloorToInt(fi), hmap.m_width - 1);
            int j = Mathf.Min(Mathf.FloorToInt(fj), hmap.m_width - 1);
            float alpha = fi - i, beta = fj - j;
            float h00 = hmap.GetHeight(i, j), h10 = hmap.GetHeight(i + 1, j);
            float h01 = hmap.GetHeight(i, j + 1), h11 = hmap.GetHeight(i + 1, j + 1);
            // Splits the cell along its diagonal and interpolates linearly within the triangle
            // containing the point.
            height = pos.y + (alpha + beta <= 1f
                ? h00 + (h10 - h00) * alpha + (h01 - h00) * beta
                : h11 + (h01 - h11) * (1f - alpha) + (h10 - h11) * (1f - beta));
            // The first heightmap that covers the point decides the result, even if its height is
            // not finite.
            return IsFinite(height);
        }
        height = 0f;
        return false;
    }

    /// <summary>
    /// Accepts finite sizes greater than 0 and up to 4096.
    /// </summary>
    private static bool ValidSize(float size) => IsFinite(size) && size > 0f && size <= 4096f;
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
}
