// The example host: it plays the game's part for the addon in a console. It starts the stand-in
// world with the player at the origin, loads the plugin as BepInEx does, initialises the terminal,
// creates the default tools as the tools plugin does and runs one frame for each typed line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using InfinityHammer;
using InfinityHammerAddon;
using ServerDevcommands;
using UnityEngine;
using UnityEngine.SceneManagement;
using WorldEditCommands;
using static System.FormattableString;

namespace Example;

public static class Host
{
    /// <summary>
    /// The game time that one typed line lasts.
    /// </summary>
    private const float FrameTime = 0.5f;
    private static readonly Dictionary<string, Tool> Tools = new();
    private static GameObject _loader;
    private static Hud _hud;
    private static string _description, _preview;

    public static void Main()
    {
        Start();
        for (string line; (line = System.Console.ReadLine()) != null;)
            Run(line);
        Stop();
    }

    public static void Start()
    {
        World.Start(Vector3.zero);
        Selection.Set(null);
        Ruler.Shape = RulerShape.Circle;
        Scaling.Get(true).X = 5f;
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<Plugin>();
        new GameObject("Console").AddComponent<Console>().InitTerminal();
        BindManager.AddCommand();
        UndoManager.AddCommand();
        _hud = new GameObject("Hud").AddComponent<Hud>();
        _description = "";
        _preview = "Preview: hidden";
        Tools.Clear();
        AddTool("Level", "terrain level smooth=<mod1>?.5:0 <area>");
        AddTool("Reset", "terrain reset <area>");
        AddTool("Slope", "terrain slope <to>", "true");
        Type enhancements = AccessTools.TypeByName("InfinityHammerAddon.ToolEnhancements");
        string[] names = (string[])AccessTools.Field(enhancements, "PaintNames").GetValue(null);
        string[] values = (string[])AccessTools.Field(enhancements, "PaintValues").GetValue(null);
        for (int i = 0; i < values.Length - 1; i++)
            AddTool(names[i], "terrain paint=" + values[i] + " <area>");
    }

    /// <summary>
    /// Unloads the plugin, then leaves the world.
    /// </summary>
    public static void Stop()
    {
        UnityEngine.Object.Destroy(_loader);
        Selection.Set(null);
        Engine.DestroyAll();
        SceneManager.UnloadScene(default);
    }

    /// <summary>
    /// Turns one typed line into the input of one frame, then runs the frame.
    /// </summary>
    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int next = 0;
        if (words.FirstOrDefault() == "alt")
        {
            ZInput.m_held.Add(KeyCode.LeftAlt);
            if (words.Length == 1)
                ZInput.m_pressed.Add(KeyCode.LeftAlt);
            next = 1;
        }
        switch (words.ElementAtOrDefault(next))
        {
            case null:
                break;
            case "wheel":
                ZInput.m_wheel = Number(words[next + 1]);
                break;
            case "tool":
                if (Tools.TryGetValue(words[1], out Tool tool))
                {
                    Selection.Set(new ToolSelection(tool));
                    Player.m_localPlayer.SetupPlacementGhost();
                }
                else
                    Print("Unknown tool: " + words[1]);
                break;
            case "ghost":
                GameObject ghost = HammerHelper.GetPlacementGhost();
                float x = Number(words[1]), z = Number(words[2]);
                if (ghost && Ground(x, z, out float height, out _))
                    ghost.transform.position = new(x, height, z);
                else
                    Print("The ghost needs a selected tool and loaded ground.");
                break;
            case "shape":
                Ruler.Shape = words[1] == "rectangle" ? RulerShape.Rectangle : RulerShape.Circle;
                break;
            case "click":
                Place();
                break;
            case "look":
                Look(Number(words[1]), Number(words[2]));
                break;
            default:
                Console.instance.TryRunCommand(line);
                break;
        }
        Frame();
    }

    /// <summary>
    /// Places at the ghost as the game does; the tools plugin gives the object its command.
    /// </summary>
    private static void Place()
    {
        GameObject ghost = HammerHelper.GetPlacementGhost();
        if (Selection.Get() is not ToolSelection selection || !ghost)
            return;
        GameObject placed = new("Placed");
        placed.transform.position = ghost.transform.position;
        selection.AfterPlace(placed);
        if (placed && placed.GetComponent<PlacedCommand>() is { } command)
            Print("Placed: " + command.Command);
    }

    private static void Look(float x, float z)
    {
        if (Ground(x, z, out float height, out Color paint))
            Print(Invariant($"Ground at {x},{z}: height {height:0.00}, paint {paint.r:0.00} {paint.g:0.00} {paint.b:0.00} {paint.a:0.00}"));
        else
            Print("No ground is loaded there.");
    }

    /// <summary>
    /// The world height and paint of the terrain node nearest to the point, where a zone is
    /// loaded.
    /// </summary>
    private static bool Ground(float x, float z, out float height, out Color paint)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(new(x, 0f, z));
        (height, paint) = (0f, default);
        if (!heightmap)
            return false;
        heightmap.WorldToVertex(new(x, 0f, z), out int i, out int j);
        (height, paint) = (heightmap.transform.position.y + heightmap.GetHeight(i, j), heightmap.GetPaintMask(i, j));
        return true;
    }

    /// <summary>
    /// What the game runs every frame, then what the player sees of it.
    /// </summary>
    private static void Frame()
    {
        Engine.RunFrame(FrameTime);
        // The tools plugin zooms the range with the wheel, with or without Alt.
        if (ZInput.GetMouseScrollWheel() != 0f)
            Scaling.Get().ZoomX(ZInput.GetMouseScrollWheel());
        Ruler.Update();
        if (Selection.Get() is { } selection)
            _hud.SetupPieceInfo(selection.GetSelectedPiece());
        ZInput.m_pressed.Clear();
        ZInput.m_held.Clear();
        ZInput.m_wheel = 0f;

        foreach (string text in Console.instance.m_chatBuffer)
            Print(text);
        Console.instance.m_chatBuffer.Clear();
        foreach (string message in Player.m_localPlayer.m_messages)
            Print("Message: " + message);
        Player.m_localPlayer.m_messages.Clear();
        if (_hud.m_pieceDescription.text != _description)
            Print("Description: " + (_description = _hud.m_pieceDescription.text).Replace("\n", " | "));
        string preview = Preview();
        if (preview != _preview)
            Print(_preview = preview);
    }

    /// <summary>
    /// The shown renderers: a line's points (x,z,y, as the commands write them; a long line
    /// gives its count and centre), a mesh's markers, and whether the ruler's projector shows.
    /// </summary>
    private static string Preview()
    {
        List<string> parts = new();
        foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>().Where(renderer => renderer.enabled))
        {
            if (renderer is not LineRenderer line)
            {
                parts.Add(renderer.gameObject.name + " " + renderer.GetComponent<MeshFilter>().sharedMesh.vertexCount / 4 + " markers");
                continue;
            }
            Vector3[] points = Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();
            parts.Add(line.gameObject.name + " " + points.Length + (points.Length <= 4
                ? " points " + string.Join(" ", points.Select(Format))
                : " points around " + Format(points.Aggregate((a, b) => a + b) * (1f / points.Length))));
        }
        return "Preview: " + (parts.Count == 0 ? "hidden" : string.Join("; ", parts)) +
            (Ruler.Projector && Ruler.Projector.activeSelf ? "; ruler projector" : "");
    }

    private static void AddTool(string name, string command, string targetEdge = "") =>
        Tools[name] = new Tool(new ToolData { name = name, command = command, targetEdge = targetEdge });

    private static string Format(Vector3 point) => Invariant($"{Round(point.x)},{Round(point.z)},{Round(point.y)}");
    private static float Round(float value) => MathF.Round(value, 2) + 0f;
    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static void Print(string text) => System.Console.WriteLine(text);
}
