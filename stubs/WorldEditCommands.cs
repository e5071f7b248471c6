// Stand-in for the WorldEditCommands plugin: the terrain parameters, node selection, level, paint,
// snapshot and undo that the addon hands it, with the `undo` command. Written from the addon's
// calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ServerDevcommands;
using UnityEngine;

namespace WorldEditCommands
{
    /// <summary>
    /// Reads the keys that the terrain edits use; any other key is left alone.
    /// </summary>
    public class TerrainParameters
    {
        private static readonly string[] Compass = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };
        public Vector3 Position;
        /// <summary>
        /// Null for a rectangle; an empty range when no size is given.
        /// </summary>
        public Range<float> Radius = new(0f);
        public Range<float> Width, Depth;
        /// <summary>
        /// In radians.
        /// </summary>
        public float Angle;
        public float Smooth;
        public float? Level;

        public TerrainParameters(Terminal.ConsoleEventArgs args)
        {
            Position = Player.m_localPlayer.transform.position;
            Vector3 offset = Vector3.zero;
            bool level = false;
            foreach (string arg in args.Args.Skip(1))
            {
                string[] pair = arg.Split('=');
                string key = pair[0].ToLowerInvariant(), value = pair.Length > 1 ? pair[1] : null;
                if (key == "level")
                {
                    level = true;
                    Level = value == null ? null : Number(value);
                }
                else if (value == null)
                    continue;
                else if (key == "from")
                    Position = Coordinates(value, Position);
                else if (key == "offset")
                    offset = Coordinates(value, Vector3.zero);
                else if (key == "circle")
                    Radius = ReadRange(value);
                else if (key == "rect")
                {
                    string[] parts = value.Split(',');
                    Width = ReadRange(parts[0]);
                    Depth = ReadRange(parts[^1]);
                }
                else if (key == "angle")
                    Angle = (Array.IndexOf(Compass, value.ToLowerInvariant()) is int point && point >= 0 ? point * 45f : Number(value)) *
                        Mathf.PI / 180f;
                else if (key == "smooth")
                    Smooth = Number(value);
            }
            if (Width != null)
                Radius = null;
            Position += offset;
            if (level && Level == null)
                Level = Position.y;
        }

        /// <summary>
        /// x,z,y: a part that is left out keeps the given value.
        /// </summary>
        private static Vector3 Coordinates(string value, Vector3 missing)
        {
            float[] parts = value.Split(',').Select(Number).ToArray();
            return new(parts[0], parts.Length > 2 ? parts[2] : missing.y, parts.Length > 1 ? parts[1] : missing.z);
        }

        private static Range<float> ReadRange(string value)
        {
            string[] parts = value.Split('-', ';');
            return new(Number(parts[0]), Number(parts[^1]));
        }

        private static float Number(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class TerrainNode
    {
        public int Index;
        public TerrainComp Compiler;
        /// <summary>
        /// 0 at the centre of the shape, 1 at its edge.
        /// </summary>
        public float Distance;
    }

    public class HeightNode : TerrainNode { }

    public class PaintNode : TerrainNode { }

    public static class Terrain
    {
        public static List<TerrainComp> GetCompilers(Vector3 position, Range<float> radius) => Compilers(position, radius.Max);

        /// <summary>
        /// The compilers within the rectangle's corners that hold a node inside it.
        /// </summary>
        public static List<TerrainComp> GetCompilers(Vector3 position, Range<float> width, Range<float> depth, float angle) =>
            Compilers(position, MathF.Sqrt(width.Max * width.Max + depth.Max * depth.Max)).Where(compiler =>
            {
                List<HeightNode> nodes = new();
                GetHeightNodesWithRect(nodes, compiler, position, width, depth, angle);
                return nodes.Count > 0;
            }).ToList();

        private static List<TerrainComp> Compilers(Vector3 position, float radius)
        {
            List<Heightmap> heightmaps = new();
            Heightmap.FindHeightmap(position, radius, heightmaps);
            return heightmaps.Select(heightmap => heightmap.GetComponent<TerrainComp>()).ToList();
        }

        public static void GetHeightNodesWithCircle(List<HeightNode> nodes, TerrainComp compiler, Vector3 position, Range<float> radius) =>
            AddNodes(nodes, compiler, node => Utils.DistanceXZ(position, node) / radius.Max);

        public static void GetPaintNodesWithCircle(List<PaintNode> nodes, TerrainComp compiler, Vector3 position, Range<float> radius) =>
            AddNodes(nodes, compiler, node => Utils.DistanceXZ(position, node) / radius.Max);

        public static void GetHeightNodesWithRect(List<HeightNode> nodes, TerrainComp compiler, Vector3 position,
            Range<float> width, Range<float> depth, float angle) =>
            AddNodes(nodes, compiler, node => RectDistance(node - position, width.Max, depth.Max, angle));

        public static void GetPaintNodesWithRect(List<PaintNode> nodes, TerrainComp compiler, Vector3 position,
            Range<float> width, Range<float> depth, float angle) =>
            AddNodes(nodes, compiler, node => RectDistance(node - position, width.Max, depth.Max, angle));

        /// <summary>
        /// Moves each node's level offset toward the altitude, folding in its smooth offset. With
        /// smooth above 0 the outer part of the area, from 1 - smooth out to the edge, blends back
        /// toward the current height.
        /// </summary>
        public static void LevelTerrain(List<HeightNode> nodes, Vector3 position, float radius, float smooth, float altitude)
        {
            foreach (HeightNode node in nodes)
            {
                TerrainComp compiler = node.Compiler;
                float blend = smooth > 0f ? Mathf.Clamp01((1f - node.Distance) / smooth) : 1f;
                compiler.m_levelDelta[node.Index] += compiler.m_smoothDelta[node.Index] + (altitude - WorldHeight(node)) * blend;
                compiler.m_smoothDelta[node.Index] = 0f;
                compiler.m_modifiedHeight[node.Index] = true;
            }
        }

        /// <summary>
        /// The nodes' paint goes back to the ground's own.
        /// </summary>
        public static void ClearPaint(List<PaintNode> nodes, Vector3 position, float radius)
        {
            foreach (PaintNode node in nodes)
                node.Compiler.m_modifiedPaint[node.Index] = false;
        }

        /// <summary>
        /// A copy of the touched compilers' data, keyed by their position.
        /// </summary>
        public static Dictionary<Vector3, TerrainUndoData> GetData(List<HeightNode> heightNodes, List<PaintNode> paintNodes) =>
            heightNodes.Select(node => node.Compiler).Concat(paintNodes.Select(node => node.Compiler)).Distinct()
                .ToDictionary(compiler => compiler.transform.position, compiler => new TerrainUndoData(compiler));

        /// <summary>
        /// Puts the copied data back and saves it.
        /// </summary>
        public static void ApplyData(Dictionary<Vector3, TerrainUndoData> data, Vector3 position, float radius)
        {
            foreach (KeyValuePair<Vector3, TerrainUndoData> entry in data)
            {
                Heightmap heightmap = Heightmap.FindHeightmap(entry.Key) ??
                    throw new InvalidOperationException("The terrain to restore is not loaded.");
                TerrainComp compiler = heightmap.GetComponent<TerrainComp>();
                entry.Value.CopyTo(compiler);
                Save(compiler);
            }
        }

        public static void Save(TerrainComp compiler) => compiler.Save();

        private static float WorldHeight(TerrainNode node)
        {
            Heightmap heightmap = node.Compiler.m_hmap;
            return heightmap.transform.position.y +
                heightmap.GetHeight(node.Index % (heightmap.m_width + 1), node.Index / (heightmap.m_width + 1));
        }

        /// <summary>
        /// The larger of the two turned offsets, each divided by its half-extent.
        /// </summary>
        private static float RectDistance(Vector3 offset, float width, float depth, float angle)
        {
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            return Mathf.Max(Mathf.Abs(offset.x * cos - offset.z * sin) / width, Mathf.Abs(offset.x * sin + offset.z * cos) / depth);
        }

        /// <summary>
        /// Adds each of the compiler's nodes whose distance, by the shape, is at most 1.
        /// </summary>
        private static void AddNodes<T>(List<T> nodes, TerrainComp compiler, Func<Vector3, float> distance) where T : TerrainNode, new()
        {
            for (int index = 0; index < compiler.m_levelDelta.Length; index++)
            {
                float d = distance(compiler.m_hmap.NodePosition(index));
                if (d <= 1f)
                    nodes.Add(new T { Index = index, Compiler = compiler, Distance = d });
            }
        }
    }

    public class TerrainUndoData
    {
        private readonly float[] _level, _smooth;
        private readonly bool[] _modifiedHeight, _modifiedPaint;
        private readonly Color[] _paint;

        internal TerrainUndoData(TerrainComp compiler)
        {
            _level = (float[])compiler.m_levelDelta.Clone();
            _smooth = (float[])compiler.m_smoothDelta.Clone();
            _modifiedHeight = (bool[])compiler.m_modifiedHeight.Clone();
            _modifiedPaint = (bool[])compiler.m_modifiedPaint.Clone();
            _paint = (Color[])compiler.m_paintMask.Clone();
        }

        internal void CopyTo(TerrainComp compiler)
        {
            _level.CopyTo(compiler.m_levelDelta, 0);
            _smooth.CopyTo(compiler.m_smoothDelta, 0);
            _modifiedHeight.CopyTo(compiler.m_modifiedHeight, 0);
            _modifiedPaint.CopyTo(compiler.m_modifiedPaint, 0);
            _paint.CopyTo(compiler.m_paintMask, 0);
        }
    }

    /// <summary>
    /// The undo data of objects; the terrain edits hand none.
    /// </summary>
    public class UndoData { }

    /// <summary>
    /// The stand-in has no redo, so only the state before the edit is kept.
    /// </summary>
    public class UndoTerrain
    {
        private readonly Dictionary<Vector3, TerrainUndoData> _before;
        private readonly Vector3 _position;
        private readonly float _radius;

        public UndoTerrain(Dictionary<Vector3, TerrainUndoData> before, Dictionary<Vector3, TerrainUndoData> after, Vector3 position, float radius)
        {
            _before = before;
            _position = position;
            _radius = radius;
        }

        public void Undo() => Terrain.ApplyData(_before, _position, _radius);
    }

    public class UndoAction
    {
        private readonly UndoTerrain[] _terrain;

        public UndoAction(UndoData[] objects, UndoTerrain[] terrain) => _terrain = terrain;

        public void Undo()
        {
            foreach (UndoTerrain terrain in _terrain)
                terrain.Undo();
        }
    }

    public static class UndoManager
    {
        private static readonly Stack<UndoAction> Actions = new();

        public static void Add(UndoAction action) => Actions.Push(action);

        /// <summary>
        /// Adds `undo`, which reverts the newest action.
        /// </summary>
        public static void AddCommand() => Helper.Command("undo", "Reverts the newest edit.", args =>
        {
            if (Actions.Count == 0)
                throw new InvalidOperationException("Nothing to undo.");
            Actions.Pop().Undo();
            args.Context.AddString("Undone.");
        });
    }
}
