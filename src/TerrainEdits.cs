/*
 * Runs the iha_terrain command: it checks the raw arguments, parses them through
 * TerrainParameters, then changes private TerrainComp data through Harmony field references. The
 * command can level terrain, either hard or with a soft circular edge, reset paint, or clear
 * vegetation paint over a circle or a rectangle. Execute follows a fixed order: validate, confirm
 * every zone in range is loaded, collect compilers, claim and confirm ownership, load them, gather
 * nodes and reject non-finite data. It then snapshots, applies the edit, snapshots again, saves,
 * resets grass and records undo. When applying or saving throws, it writes the first snapshot
 * back. If that restore also fails, it records undo when a second snapshot exists and throws both
 * errors together.
 */
using HarmonyLib;
using ServerDevcommands;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using WorldEditCommands;

namespace InfinityHammerAddon
{
    internal static class TerrainEdits
    {
        /// <summary>
        /// Upper bound for a radius or rectangle half-extent, in metres.
        /// </summary>
        private const float MaxExtent = 128f;
        private const float MaxCoordinate = 20000f;
        /// <summary>
        /// Every level delta written here is clamped to the range -8 to 8.
        /// </summary>
        private const float MaxDelta = 8f;
        /// <summary>
        /// These field references are bound when the class initialises, so a renamed or missing
        /// TerrainComp or Heightmap field fails at that point rather than partway through an edit.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> CompilerHeightmap =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        /// <summary>
        /// An open-instance delegate: the compiler is passed as its only argument.
        /// </summary>
        private static readonly Action<TerrainComp> CheckLoad =
            AccessTools.MethodDelegate<Action<TerrainComp>>(
                AccessTools.DeclaredMethod(typeof(TerrainComp), "CheckLoad", Type.EmptyTypes), null, true);

        internal static void Execute(Terminal.ConsoleEventArgs args)
        {
            if (!Player.m_localPlayer || !ZoneSystem.instance || !ZNet.instance || !ZNetScene.instance)
                throw new InvalidOperationException("Terrain editing requires a loaded player world.");
            // Runs before TerrainParameters reads the arguments, so unsupported keys and malformed
            // numbers are rejected first, with this class's own messages.
            ValidateArguments(args.Args, out bool paintOnly, out bool clearVegetation, out float? softness);

            TerrainParameters pars = new TerrainParameters(args);
            ValidateParameters(pars, paintOnly, clearVegetation, softness);
            // Clear Vegetation works on the paint mask like paintonly does, so both gather paint
            // nodes instead of height nodes.
            bool paint = paintOnly || clearVegetation;

            // Bounding radius of the selection; for a rectangle the distance from its centre to a
            // corner at any angle, e.g. half-extents 10 and 10 give about 14.1.
            float radius = pars.Radius != null
                ? pars.Radius.Max
                : Mathf.Sqrt(pars.Width.Max * pars.Width.Max + pars.Depth.Max * pars.Depth.Max);
            // The extra metre makes the zone check cover slightly more than the selection itself.
            RequireLoadedArea(pars.Position, radius + 1f);

            // Distinct drops repeated compilers so that each one is claimed, checked and saved
            // only once.
            TerrainComp[] compilers = (pars.Radius != null
                    ? Terrain.GetCompilers(pars.Position, pars.Radius)
                    : Terrain.GetCompilers(pars.Position, pars.Width, pars.Depth, pars.Angle))
                .Distinct().ToArray();
            if (compilers.Length == 0)
                throw new InvalidOperationException("No terrain is loaded in the selected area.");

            // Ownership is claimed on every compiler before any is checked. The second loop throws
            // if ownership has not yet arrived, and nothing has been changed at that point.
            foreach (TerrainComp compiler in compilers)
            {
                RequireCompiler(compiler);
                View(compiler).ClaimOwnership();
            }
            foreach (TerrainComp compiler in compilers)
            {
                RequireOwnership(compiler);
                // Loads the compiler's stored data before node access; RequireCompiler runs again
                // afterwards because loading can replace the arrays whose lengths it checks.
                CheckLoad(compiler);
                CompilerHeightmap(compiler).Poke(0, false);
                RequireCompiler(compiler);
            }

            List<HeightNode> heightNodes = new List<HeightNode>();
            List<PaintNode> paintNodes = new List<PaintNode>();
            foreach (TerrainComp compiler in compilers)
            {
                if (pars.Radius != null)
                {
                    if (paint)
                        Terrain.GetPaintNodesWithCircle(paintNodes, compiler, pars.Position, pars.Radius);
                    else
                        Terrain.GetHeightNodesWithCircle(heightNodes, compiler, pars.Position, pars.Radius);
                }
                else
                {
                    if (paint)
                        Terrain.GetPaintNodesWithRect(paintNodes, compiler, pars.Position, pars.Width, pars.Depth, pars.Angle);
                    else
                        Terrain.GetHeightNodesWithRect(heightNodes, compiler, pars.Position, pars.Width, pars.Depth, pars.Angle);
                }
            }
            if (heightNodes.Count == 0 && paintNodes.Count == 0)
                throw new InvalidOperationException("The selected area contains no terrain nodes.");

            // Non-finite values are rejected before the undo snapshot, so no snapshot is ever
            // taken of corrupt data.
            foreach (HeightNode node in heightNodes)
            {
                TerrainComp compiler = node.Compiler;
                // Node indices are row-major over a grid of width+1 nodes per side. For example,
                // width 64 gives gridSize 65, and index 130 maps to x 0, y 2.
                int gridSize = Width(compiler) + 1;
                if (!Finite(LevelDelta(compiler)[node.Index]) || !Finite(SmoothDelta(compiler)[node.Index]) ||
                    !Finite(CompilerHeightmap(compiler).GetHeight(node.Index % gridSize, node.Index / gridSize)))
                    throw new InvalidOperationException("The selected terrain contains non-finite height data.");
            }
            if (clearVegetation)
            {
                foreach (PaintNode node in paintNodes)
                {
                    TerrainComp compiler = node.Compiler;
                    int gridSize = Width(compiler) + 1;
                    Color color = CompilerHeightmap(compiler).GetPaintMask(node.Index % gridSize, node.Index / gridSize);
                    if (!Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a))
                        throw new InvalidOperationException("The selected terrain contains non-finite paint data.");
                }
            }
            // Narrows the set to compilers that actually hold selected nodes; only these are
            // rechecked and saved.
            compilers = heightNodes.Select(node => node.Compiler).Concat(paintNodes.Select(node => node.Compiler)).Distinct().ToArray();
            foreach (TerrainComp compiler in compilers)
                RequireOwnership(compiler);

            // The pre-edit state serves both as the rollback source and as the undo "before"
            // state.
            Dictionary<Vector3, TerrainUndoData> before = Terrain.GetData(heightNodes, paintNodes);
            Dictionary<Vector3, TerrainUndoData> after = null;
            try
            {
                if (paintOnly)
                {
                    Terrain.ClearPaint(paintNodes, pars.Position, radius);
                }
                else if (clearVegetation)
                {
                    ApplyClearVegetation(paintNodes);
                }
                else if (softness.HasValue)
                {
                    ApplySoftLevel(heightNodes, pars.Level.Value, softness.Value);
                }
                else
                {
                    // After the library's hard level, every delta is clamped to ±MaxDelta, and the
                    // node is marked modified only while its delta is nonzero.
                    Terrain.LevelTerrain(heightNodes, pars.Position, radius, pars.Smooth, pars.Level.Value);
                    foreach (HeightNode node in heightNodes)
                    {
                        TerrainComp compiler = node.Compiler;
                        LevelDelta(compiler)[node.Index] = Mathf.Clamp(LevelDelta(compiler)[node.Index], -MaxDelta, MaxDelta);
                        ModifiedHeight(compiler)[node.Index] = LevelDelta(compiler)[node.Index] != 0f;
                    }
                }

                // Taken before saving, so a save failure still leaves a post-edit snapshot for the
                // undo entry below.
                after = Terrain.GetData(heightNodes, paintNodes);
                foreach (TerrainComp compiler in compilers)
                    RequireOwnership(compiler);
                foreach (TerrainComp compiler in compilers)
                    Terrain.Save(compiler);
                ClutterSystem.instance?.ResetGrass(pars.Position, radius);
            }
            catch (Exception original)
            {
                // Ownership is rechecked before rollback; if it has been lost, the rollback is
                // treated as failed.
                try
                {
                    foreach (TerrainComp compiler in compilers)
                        RequireOwnership(compiler);
                    Terrain.ApplyData(before, pars.Position, radius);
                }
                catch (Exception undoFailure)
                {
                    // A non-null after means the edit was applied, so an undo entry is still
                    // recorded and the player can revert once the area reloads.
                    if (after != null)
                        AddUndo(before, after, pars.Position, radius);
                    throw new AggregateException("Terrain save and restoration failed; check the terrain and use undo after it is loaded again.",
                        original, undoFailure);
                }
                // The restore succeeded, so the original error is rethrown and no undo entry is
                // added.
                throw;
            }
            // Reached only when applying and saving both succeeded.
            AddUndo(before, after, pars.Position, radius);
        }

        /// <summary>
        /// Records one undo step that holds no object data and a single terrain entry spanning the
        /// edited radius.
        /// </summary>
        private static void AddUndo(Dictionary<Vector3, TerrainUndoData> before,
            Dictionary<Vector3, TerrainUndoData> after, Vector3 position, float radius)
        {
            UndoManager.Add(new UndoAction(Array.Empty<UndoData>(),
                new[] { new UndoTerrain(before, after, position, radius) }));
        }

        /// <summary>
        /// For each node, the absolute height is the heightmap's world Y plus its local height. The
        /// new level delta is the old level delta plus the smooth delta plus the gap to the target,
        /// scaled by falloff, then clamped to ±8. For example, current 10, target 12, falloff 0.5
        /// and both deltas 0 give 1. The smooth delta is folded in and then zeroed.
        /// </summary>
        private static void ApplySoftLevel(List<HeightNode> nodes, float altitude, float softness)
        {
            foreach (HeightNode node in nodes)
            {
                float falloff = GetLevelFalloff(node.Distance, softness);
                if (falloff <= 0f)
                    continue;

                TerrainComp compiler = node.Compiler;
                int index = node.Index;
                Heightmap heightmap = CompilerHeightmap(compiler);
                int gridSize = Width(compiler) + 1;
                float current = heightmap.transform.position.y + heightmap.GetHeight(index % gridSize, index / gridSize);
                LevelDelta(compiler)[index] = Mathf.Clamp(
                    LevelDelta(compiler)[index] + SmoothDelta(compiler)[index] + (altitude - current) * falloff,
                    -MaxDelta, MaxDelta);
                SmoothDelta(compiler)[index] = 0f;
                ModifiedHeight(compiler)[index] = LevelDelta(compiler)[index] != 0f;
            }
        }

        /// <summary>
        /// Treats distance as 0 at the centre and 1 at the edge. Inside fullRadius the weight is 1;
        /// beyond it, the weight falls to 0 at the edge along a curve whose exponent is 1 / lerp(1,
        /// 4, softness). For example, softness 0.5 gives fullRadius ≈ 0.354 and exponent 0.4, so
        /// distance 0.677 gives 0.5^0.4 ≈ 0.76. Softness 0 gives full weight everywhere.
        /// </summary>
        private static float GetLevelFalloff(float normalizedDistance, float softness)
        {
            if (softness <= 0f)
                return 1f;
            float fullRadius = Mathf.Pow(1f - softness, 1.5f);
            if (normalizedDistance <= fullRadius)
                return 1f;

            return Mathf.Pow(Mathf.Clamp01((1f - normalizedDistance) / Mathf.Max(1f - fullRadius, 0.000001f)),
                1f / Mathf.Lerp(1f, 4f, softness));
        }

        /// <summary>
        /// Each node's paint is blended toward Color.clear with weight (1 − distance)^0.1. For
        /// example, distance 0.5 gives ≈ 0.93, so nodes fade only very near the edge, and a
        /// distance of 1 or more is skipped. The current colour is read from the heightmap and
        /// written to the compiler's paint mask.
        /// </summary>
        private static void ApplyClearVegetation(List<PaintNode> nodes)
        {
            foreach (PaintNode node in nodes)
            {
                TerrainComp compiler = node.Compiler;
                int gridSize = Width(compiler) + 1;
                Color paint = CompilerHeightmap(compiler).GetPaintMask(node.Index % gridSize, node.Index / gridSize);
                float alpha = Mathf.Pow(1f - Mathf.Clamp01(node.Distance), 0.1f);
                if (alpha <= 0f)
                    continue;
                PaintMask(compiler)[node.Index] = Color.Lerp(paint, Color.clear, alpha);
                ModifiedPaint(compiler)[node.Index] = true;
            }
        }

        /// <summary>
        /// Covers every zone touching the square of half-side radius around the position. Each zone
        /// must be loaded and active around the reference position, and must have a heightmap that
        /// is not a distant LOD and that sits in that same zone.
        /// </summary>
        private static void RequireLoadedArea(Vector3 position, float radius)
        {
            Vector2s minZone = ZoneSystem.GetZone(position - new Vector3(radius, 0f, radius));
            Vector2s maxZone = ZoneSystem.GetZone(position + new Vector3(radius, 0f, radius));
            Vector3 reference = ZNet.instance.GetReferencePosition();
            for (int x = minZone.x; x <= maxZone.x; x++)
                for (int y = minZone.y; y <= maxZone.y; y++)
                {
                    Vector2s zone = new Vector2s(x, y);
                    Vector3 zonePosition = ZoneSystem.GetZonePos(zone);
                    Heightmap heightmap = Heightmap.FindHeightmap(zonePosition);
                    if (!ZoneSystem.instance.IsZoneLoaded(zone) || !ZNetScene.InActiveArea(zonePosition, reference) ||
                        !heightmap || heightmap.IsDistantLod || ZoneSystem.GetZone(heightmap.transform.position) != zone)
                        throw new InvalidOperationException("The complete terrain area must be loaded and active. Move closer or reduce the range, then retry.");
                }
        }

        /// <summary>
        /// Requires an initialised compiler with a valid network view and heightmap, and a width
        /// from 1 to 128. Every per-node array must hold (width+1)² entries; for example, width 64
        /// requires 4225.
        /// </summary>
        private static void RequireCompiler(TerrainComp compiler)
        {
            if (!compiler || !Initialized(compiler) || !View(compiler) ||
                !View(compiler).IsValid() || !CompilerHeightmap(compiler) ||
                Width(compiler) <= 0 || Width(compiler) > 128)
                throw new InvalidOperationException("A selected terrain compiler is not ready; retry once the area has loaded.");

            int gridNodes = (Width(compiler) + 1) * (Width(compiler) + 1);
            if (LevelDelta(compiler).Length != gridNodes || SmoothDelta(compiler).Length != gridNodes ||
                ModifiedHeight(compiler).Length != gridNodes || ModifiedPaint(compiler).Length != gridNodes ||
                PaintMask(compiler).Length != gridNodes || Heights(CompilerHeightmap(compiler)).Count != gridNodes)
                throw new InvalidOperationException("A selected terrain compiler has an unsupported node layout.");
        }

        /// <summary>
        /// Layout checks come first, so an unready compiler is reported as not ready rather than as
        /// not owned.
        /// </summary>
        private static void RequireOwnership(TerrainComp compiler)
        {
            RequireCompiler(compiler);
            if (!compiler.IsOwner())
                throw new InvalidOperationException("Terrain ownership is not ready. No edit was started; retry shortly.");
        }

        /// <summary>
        /// Checks the parsed values: finite coordinates within ±20000, smoothing from 0 to 1, valid
        /// extents for the chosen shape, and exactly one operation. Softness is accepted only for a
        /// circular level with smooth 0.
        /// </summary>
        private static void ValidateParameters(TerrainParameters pars, bool paintOnly, bool clearVegetation, float? softness)
        {
            if (!Finite(pars.Position.x) || !Finite(pars.Position.y) || !Finite(pars.Position.z) ||
                Mathf.Abs(pars.Position.x) > MaxCoordinate || Mathf.Abs(pars.Position.z) > MaxCoordinate ||
                Mathf.Abs(pars.Position.y) > MaxCoordinate ||
                !Finite(pars.Angle) || !Finite(pars.Smooth) || pars.Smooth < 0f || pars.Smooth > 1f)
                throw new InvalidOperationException("Position, angle and smoothing must be finite and within the supported limits.");
            if (pars.Radius != null)
            {
                ValidateRange(pars.Radius);
            }
            else
            {
                ValidateRange(pars.Width);
                ValidateRange(pars.Depth);
            }

            // A present Level value counts as the level operation, so for example paintonly
            // together with level gives a count of 2 and is rejected.
            if ((paintOnly ? 1 : 0) + (clearVegetation ? 1 : 0) + (pars.Level.HasValue ? 1 : 0) != 1)
                throw new InvalidOperationException("Use exactly one operation: level, paintonly or clearvegetation.");
            if (pars.Level.HasValue && (!Finite(pars.Level.Value) || Mathf.Abs(pars.Level.Value) > MaxCoordinate))
                throw new InvalidOperationException("The target height must be finite and within the supported limits.");
            if (softness.HasValue && (paintOnly || clearVegetation || pars.Radius == null))
                throw new InvalidOperationException("Nonlinear softness is supported only for circular level edits.");
            if (softness.HasValue && pars.Smooth != 0f)
                throw new InvalidOperationException("Use softness or smooth, not both.");
            if ((paintOnly || clearVegetation) && pars.Smooth != 0f)
                throw new InvalidOperationException("Paint-only reset and Clear Vegetation do not support the smooth parameter.");
        }

        /// <summary>
        /// Min may be 0, but Max must be above 0, at most 128, and not below Min.
        /// </summary>
        private static void ValidateRange(Range<float> range)
        {
            if (!Finite(range.Min) || !Finite(range.Max) || range.Min < 0f || range.Min > range.Max ||
                range.Max <= 0f || range.Max > MaxExtent)
                throw new InvalidOperationException("Terrain radius and rectangle half-extents must be greater than zero and no larger than 128 metres.");
        }

        /// <summary>
        /// Checks only syntax and which keys are allowed; TerrainParameters reads the actual
        /// values. Index 0 is skipped as the command name. Each token splits on '=', and keys
        /// repeated in any letter case are rejected. Some keys pass only with neutral values, such
        /// as id or ignore with a value, blockcheck=off and chance=1. Any other key throws.
        /// </summary>
        private static void ValidateArguments(string[] args, out bool paintOnly,
            out bool clearVegetation, out float? softness)
        {
            paintOnly = false;
            clearVegetation = false;
            softness = null;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < args.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(args[i])) continue;
                string[] pair = args[i].Split('=');
                string key = pair[0].ToLowerInvariant();
                string value = pair.Length == 2 ? pair[1] : null;
                if (pair.Length > 2 || !seen.Add(key))
                    throw new InvalidOperationException("Invalid or duplicate terrain argument: " + args[i]);

                if ((key == "id" || key == "ignore") && value != null)
                    continue;
                if (key == "blockcheck" && string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Any chance other than exactly 1 falls through to the unsupported-argument error
                // at the end.
                if (key == "chance" && value != null && ReadNumber(value) == 1f)
                    continue;
                if (key == "paintonly")
                {
                    if (value != null) throw new InvalidOperationException("Use paintonly without a value.");
                    paintOnly = true;
                    continue;
                }
                if (key == "clearvegetation")
                {
                    if (value != null) throw new InvalidOperationException("Use clearvegetation without a value.");
                    clearVegetation = true;
                    continue;
                }
                // A bare "level" is accepted; if a value is given, it must be a finite number.
                if (key == "level")
                {
                    if (value != null)
                        ReadNumber(value);
                    continue;
                }
                if (key == "softness")
                {
                    // With no value, ReadNumber throws, so softness always needs a number.
                    softness = ReadNumber(value);
                    if (softness < 0f || softness > 1f)
                        throw new InvalidOperationException("Softness must be between 0 and 1.");
                    continue;
                }
                if (key == "smooth")
                {
                    ReadNumber(value);
                    continue;
                }
                if (key == "circle")
                {
                    if (value != null) ValidateRangeText(value);
                    continue;
                }
                // Accepts one or two comma-separated ranges, and a bare "rect" is allowed.
                if (key == "rect")
                {
                    if (value == null) continue;
                    string[] parts = value.Split(',');
                    if (parts.Length > 2) throw new InvalidOperationException("Use rect=width,depth.");
                    foreach (string part in parts) ValidateRangeText(part);
                    continue;
                }
                // Each value must be one to three comma-separated finite numbers.
                if (key == "offset" || key == "from" || key == "step" || key == "to")
                {
                    if (value == null) throw new InvalidOperationException("Missing value for " + key);
                    string[] parts = value.Split(',');
                    if (parts.Length < 1 || parts.Length > 3) throw new InvalidOperationException("Invalid coordinate value for " + key);
                    foreach (string part in parts) ReadNumber(part);
                    continue;
                }
                if (key == "angle")
                {
                    // The eight compass abbreviations are accepted in any case; anything else must
                    // parse as a number.
                    if (value != null && new[] { "n", "ne", "e", "se", "s", "sw", "w", "nw" }.Contains(value.ToLowerInvariant()))
                        continue;
                    ReadNumber(value);
                    continue;
                }
                throw new InvalidOperationException("Unsupported addon terrain argument: " + key +
                    ". Use the original terrain command for filters and other operations.");
            }
        }

        /// <summary>
        /// Accepts one unsigned or '+'-signed decimal number, with optional exponent, optionally
        /// followed by '-' or ';' and a second such number, for example "5", "2-10" or "1.5;3e1". A
        /// leading minus never matches, so negative ranges fail. ReadNumber then rejects values
        /// that do not come out finite.
        /// </summary>
        private static void ValidateRangeText(string value)
        {
            Match match = Regex.Match(value, @"\A([+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+]?\d+)?)(?:[-;]([+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+]?\d+)?))?\z");
            if (!match.Success)
                throw new InvalidOperationException("Invalid non-negative terrain range: " + value);
            ReadNumber(match.Groups[1].Value);
            if (match.Groups[2].Success) ReadNumber(match.Groups[2].Value);
        }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" is accepted while "1,5" is not, and a null,
        /// unparsable or non-finite value throws.
        /// </summary>
        private static float ReadNumber(string value)
        {
            if (value == null || !float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float result) || !Finite(result))
                throw new InvalidOperationException("Invalid finite number: " + value);
            return result;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
