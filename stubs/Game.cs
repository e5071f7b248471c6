// Stand-in for the game's own types, which its assembly puts in the global namespace. Plain: they
// hold what is set on them. World starts a small world of 64 m zones around the player, so that
// the host and the tests stand on the same ground.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    /// <summary>
    /// The lines that the terminal shows, oldest first; the host prints and clears them.
    /// </summary>
    public readonly List<string> m_chatBuffer = new();

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string[] args, Terminal context)
        {
            Args = args;
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly Action<ConsoleEventArgs> _action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    /// <summary>
    /// Sets the terminal up; plugins hook it to add their commands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    /// <summary>
    /// Runs a typed line: the first word names the command and every word is in Args. An unknown
    /// name, or the message of what the command throws, is shown instead.
    /// </summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        try
        {
            command.RunAction(new ConsoleEventArgs(args, this));
        }
        catch (Exception e)
        {
            AddString("Error: " + e.Message);
        }
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    /// <summary>
    /// The host has no console window; its lines reach the terminal directly.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : Terminal
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
}

public class Hud : MonoBehaviour
{
    public readonly Text m_pieceDescription = new();

    public static bool IsPieceSelectionVisible() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece) => m_pieceDescription.text = piece ? piece.m_description : "";
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal GameObject m_placementGhost;
    /// <summary>
    /// The messages shown to the player, oldest first; the host prints and clears them.
    /// </summary>
    public readonly List<string> m_messages = new();

    private void Awake() => m_localPlayer = this;

    public bool InPlaceMode() => m_placementGhost;

    /// <summary>
    /// Enters place mode: the ghost of the selected piece stands at the player's feet.
    /// </summary>
    public void SetupPlacementGhost()
    {
        if (!m_placementGhost)
            m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = transform.position;
    }

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);
}

/// <summary>
/// The input of the current frame, as the host's device gives it.
/// </summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> m_pressed = new(), m_held = new();
    public static float m_wheel;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => m_pressed.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => m_held.Contains(key);
    public static float GetMouseScrollWheel() => m_wheel;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal Vector3 m_referencePosition;

    public Vector3 GetReferencePosition() => m_referencePosition;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>
    /// True within the zones that World loads around the reference point.
    /// </summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(refPoint);
        return Math.Abs(zone.x - center.x) <= World.LoadedZones && Math.Abs(zone.y - center.y) <= World.LoadedZones;
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    public bool IsValid() => this;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
}

public record struct Vector2s(int x, int y);

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    internal readonly Dictionary<Vector2s, Heightmap> m_zones = new();

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * 64f, 0f, zone.y * 64f);
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
}

public class Heightmap : MonoBehaviour
{
    public int m_width = 64;
    public float m_scale = 1f;
    public bool IsDistantLod;
    internal readonly List<float> m_heights = new();

    public static Heightmap FindHeightmap(Vector3 point) =>
        ZoneSystem.instance.m_zones.TryGetValue(ZoneSystem.GetZone(point), out Heightmap heightmap) ? heightmap : null;

    /// <summary>
    /// Adds every loaded heightmap whose square reaches within the radius of the point.
    /// </summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in ZoneSystem.instance.m_zones.Values)
        {
            float half = heightmap.m_width * heightmap.m_scale / 2f;
            float dx = Mathf.Max(Mathf.Abs(heightmap.transform.position.x - point.x) - half, 0f);
            float dz = Mathf.Max(Mathf.Abs(heightmap.transform.position.z - point.z) - half, 0f);
            if (dx * dx + dz * dz <= radius * radius)
                heightmaps.Add(heightmap);
        }
    }

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    /// <summary>
    /// The compiler's paint where it is modified, else the ground's own.
    /// </summary>
    public Color GetPaintMask(int x, int y)
    {
        TerrainComp compiler = GetComponent<TerrainComp>();
        int index = y * (m_width + 1) + x;
        return compiler.m_modifiedPaint[index] ? compiler.m_paintMask[index] : World.GroundPaint;
    }

    /// <summary>
    /// The grid node nearest to a world point.
    /// </summary>
    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        x = (int)MathF.Round((point.x - transform.position.x) / m_scale) + m_width / 2;
        y = (int)MathF.Round((point.z - transform.position.z) / m_scale) + m_width / 2;
    }

    /// <summary>
    /// The world position of a node, at the heightmap's own height.
    /// </summary>
    internal Vector3 NodePosition(int index) => transform.position +
        new Vector3((index % (m_width + 1) - m_width / 2) * m_scale, 0f, (index / (m_width + 1) - m_width / 2) * m_scale);

    /// <summary>
    /// Rebuilds the heights: the ground plus the compiler's level and smooth offsets.
    /// </summary>
    public void Poke(int delay, bool force)
    {
        TerrainComp compiler = GetComponent<TerrainComp>();
        m_heights.Clear();
        for (int index = 0; index < compiler.m_levelDelta.Length; index++)
        {
            Vector3 node = NodePosition(index);
            m_heights.Add(World.Ground(node.x, node.z) - node.y + compiler.m_levelDelta[index] + compiler.m_smoothDelta[index]);
        }
    }
}

public class TerrainComp : MonoBehaviour
{
    internal bool m_initialized;
    internal int m_width;
    internal Heightmap m_hmap;
    internal ZNetView m_nview;
    internal float[] m_levelDelta, m_smoothDelta;
    internal bool[] m_modifiedHeight, m_modifiedPaint;
    internal Color[] m_paintMask;

    public bool IsOwner() => m_nview.IsOwner();

    /// <summary>
    /// No terrain data arrives over a network here, so there is never any to load.
    /// </summary>
    private void CheckLoad() { }

    /// <summary>
    /// The data stays in these arrays; saving refreshes the heightmap from them.
    /// </summary>
    internal void Save() => m_hmap.Poke(0, false);
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public void ResetGrass(Vector3 center, float radius) { }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

/// <summary>
/// The stand-in's world: the zones within LoadedZones of the player's zone are loaded and active,
/// each with a heightmap and its terrain compiler, on ground that rises to the east and rolls from
/// north to south.
/// </summary>
public static class World
{
    internal const int LoadedZones = 1;
    public static readonly Color GroundPaint = new(0f, 0f, 0f, 1f);

    public static float Ground(float x, float z) => 10f + 0.1f * x + 2f * MathF.Sin(z * 0.1f);

    public static void Start(Vector3 player)
    {
        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        player.y = Ground(player.x, player.z);
        new GameObject("Player").AddComponent<Player>().transform.position = player;
        ZNet.instance.m_referencePosition = player;
        Vector2s center = ZoneSystem.GetZone(player);
        for (int x = center.x - LoadedZones; x <= center.x + LoadedZones; x++)
            for (int y = center.y - LoadedZones; y <= center.y + LoadedZones; y++)
            {
                Vector2s zone = new(x, y);
                GameObject terrain = new("Zone " + x + "," + y);
                terrain.transform.position = ZoneSystem.GetZonePos(zone);
                Heightmap heightmap = terrain.AddComponent<Heightmap>();
                TerrainComp compiler = terrain.AddComponent<TerrainComp>();
                int nodes = (heightmap.m_width + 1) * (heightmap.m_width + 1);
                compiler.m_width = heightmap.m_width;
                compiler.m_hmap = heightmap;
                compiler.m_nview = terrain.AddComponent<ZNetView>();
                compiler.m_levelDelta = new float[nodes];
                compiler.m_smoothDelta = new float[nodes];
                compiler.m_modifiedHeight = new bool[nodes];
                compiler.m_modifiedPaint = new bool[nodes];
                compiler.m_paintMask = new Color[nodes];
                compiler.m_initialized = true;
                heightmap.Poke(0, false);
                ZoneSystem.instance.m_zones[zone] = heightmap;
            }
    }
}
