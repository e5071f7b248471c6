// Stand-in for the InfinityHammer plugin, the tools plugin: tools, the selection, the ruler, the
// scaling and the placed command that a placement needs. Written from the addon's calls.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace InfinityHammer
{
    public static class Configuration
    {
        public static bool Enabled = true, ToolsEnabled = true;
    }

    public class ToolData
    {
        public string name = "", command = "", targetEdge = "";
        public string[] commands;
    }

    public class Tool
    {
        public readonly string Name, Command;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tool(ToolData data)
        {
            Name = data.name;
            Command = data.command;
        }
    }

    public abstract class BaseSelection
    {
        protected Piece SelectedPiece;

        public Piece GetSelectedPiece() => SelectedPiece;
    }

    public class ToolSelection : BaseSelection
    {
        public readonly Tool Tool;

        public ToolSelection(Tool tool)
        {
            Tool = tool;
            SelectedPiece = new GameObject(tool.Name).AddComponent<Piece>();
            SelectedPiece.m_name = tool.Name;
            SelectedPiece.m_description = tool.Command;
        }

        /// <summary>
        /// Gives the placed object the tool's command: `&lt;area&gt;` becomes the ghost's
        /// position with the ruler's shape and the scaling, and `&lt;mod1&gt;?a:b` gives a while
        /// Alt is held, else b.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AfterPlace(GameObject obj)
        {
            Vector3 point = obj.transform.position;
            string size = Number(Scaling.Get(true).X);
            string area = "from=" + Number(point.x) + "," + Number(point.z) + "," + Number(point.y) +
                (Ruler.Shape == RulerShape.Circle ? " circle=" + size : " rect=" + size + "," + size + " angle=0");
            bool mod1 = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
            string command = Regex.Replace(Tool.Command, @"<mod1>\?([^:\s]*):(\S*)", match => match.Groups[mod1 ? 1 : 2].Value);
            obj.AddComponent<PlacedCommand>().Command = command.Replace("<area>", area);
        }

        private static string Number(float value) => value.ToString(CultureInfo.InvariantCulture);
    }

    public static class Selection
    {
        private static BaseSelection _selection;

        public static BaseSelection Get() => _selection;
        public static void Set(BaseSelection selection) => _selection = selection;
    }

    /// <summary>
    /// Runs its command through the terminal once it is placed; then its object goes.
    /// </summary>
    public class PlacedCommand : MonoBehaviour
    {
        public string Command = "";

        private void Update()
        {
            Console.instance.TryRunCommand(Command);
            Destroy(gameObject);
        }
    }

    public static class HammerHelper
    {
        public static GameObject GetPlacementGhost() => Player.m_localPlayer ? Player.m_localPlayer.m_placementGhost : null;
    }

    public enum RulerShape { Circle, Rectangle }

    public static class Ruler
    {
        public static GameObject Projector;
        public static RulerShape Shape = RulerShape.Circle;

        /// <summary>
        /// Shows the projector at the placement ghost, and hides it without one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update()
        {
            GameObject ghost = HammerHelper.GetPlacementGhost();
            if (!Projector)
                Projector = new GameObject("RulerProjector");
            Projector.SetActive(ghost);
            if (ghost)
                Projector.transform.position = ghost.transform.position;
        }

        public static string DescriptionScale(BaseSelection selection) =>
            "Range: " + Scaling.Get(selection is ToolSelection).X.ToString("0.##", CultureInfo.InvariantCulture) + " m";

        public static string DescriptionPosition()
        {
            GameObject ghost = HammerHelper.GetPlacementGhost();
            return ghost ? "Position: " + ghost.transform.position.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " +
                ghost.transform.position.z.ToString("0.#", CultureInfo.InvariantCulture) : "";
        }
    }

    /// <summary>
    /// One scaling for the tools and one for building.
    /// </summary>
    public static class Scaling
    {
        private static readonly ScalingData Tools = new(), Building = new();

        public static ScalingData Get() => Get(Selection.Get() is ToolSelection);
        public static ScalingData Get(bool tool) => tool ? Tools : Building;
    }

    public class ScalingData
    {
        /// <summary>
        /// The range: the radius of a circle, the half-width of a rectangle or slope.
        /// </summary>
        public float X = 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZoomX(float amount) => X = Mathf.Max(X + amount, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZoomXPercentage(float percentage) => X = Mathf.Max(X * (1f + percentage / 100f), 0f);
    }
}
