/*
 * Tools whose name and command exactly match known defaults are tagged at construction, and those
 * tags enable extra controls. Every hook first calls RefreshSelection, which rebuilds or clears
 * the shared static state from the current selection. Alt taps and Alt+wheel change per-selection
 * settings: paint type, level softness, reset mode and slope start. Placement then rewrites the
 * placed object's command, or for slopes builds one from two clicks. The ruler projector is hidden
 * where a custom terrain preview replaces it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using InfinityHammer;
using ServerDevcommands;
using UnityEngine;

namespace InfinityHammerAddon
{
	internal static class ToolEnhancements
	{
		/// <summary>
		/// Tools that have a commands value are skipped. Otherwise runs of whitespace collapse to
		/// one space, so "terrain  reset\t&lt;area&gt;" still matches "terrain reset &lt;area&gt;".
		/// </summary>
		internal static void Recognize(Tool tool, ToolData data)
		{
			if (data.commands != null)
				return;

			string command = Regex.Replace(data.command.Trim(), @"\s+", " ");
			ToolInfo info = null;
			if (data.name == "Level" && command == "terrain level smooth=<mod1>?.5:0 <area>")
				info = new ToolInfo(Kind.Level);

			if (data.name == "Reset" && command == "terrain reset <area>")
				info = new ToolInfo(Kind.Reset);

			if (data.name == "Slope" && command == "terrain slope <to>" && data.targetEdge == "true")
				info = new ToolInfo(Kind.Slope);

			// The loop stops before the last entry, whose value is empty, so ClearVegetation is
			// never matched from a tool and is reachable only by cycling.
			for (int i = 0; i < PaintValues.Length - 1; i++)
				if (data.name == PaintNames[i] && command == "terrain paint=" + PaintValues[i] + " <area>")
					info = new ToolInfo(Kind.Paint, i);

			if (info != null)
				Recognized.Add(tool, info);
		}

		/// <summary>
		/// Parallel to PaintValues: index i names value i, so both arrays must keep the same length
		/// and order.
		/// </summary>
		private static readonly string[] PaintNames = { "Grass", "Dirt", "Cultivate", "Pave", "DarkGrass", "PatchyGrass", "MossyPaving", "DirtPaving", "DarkPaving", "ClearVegetation" };
		private static readonly string[] PaintValues = { "grass", "dirt", "cultivated", "paved", "grass_dark", "patches", "paved_moss", "paved_dirt", "paved_dark", "" };
		/// <summary>
		/// Keys are held weakly, so an entry goes away with its tool.
		/// </summary>
		private static readonly ConditionalWeakTable<Tool, ToolInfo> Recognized = new ConditionalWeakTable<Tool, ToolInfo>();
		private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
		private static ToolSelection _selection;
		private static ToolInfo _info;
		private static ZNetScene _world;
		private static Vector3? _slopeStart;
		private static bool _paintOnly;
		private static int _paint;
		private static float _softness;
		/// <summary>
		/// Frame guards, where -1 means no frame, so that input handled by several hooks in one
		/// frame applies once.
		/// </summary>
		private static int _wheelFrame = -1;
		private static int _altFrame = -1;

		private enum Kind { Level, Paint, Reset, Slope }

		private sealed class ToolInfo
		{
			internal readonly Kind Kind;
			internal readonly int Paint;

			internal ToolInfo(Kind kind, int paint = 0)
			{
				Kind = kind;
				Paint = paint;
			}
		}

		/// <summary>
		/// Returns false and clears state when any condition fails. A new selection or a new
		/// ZNetScene instance resets state, taking the paint from the tool and softness from
		/// config. The same selection keeps the user's adjustments.
		/// </summary>
		static bool RefreshSelection()
		{
			Player player = Player.m_localPlayer;
			ToolSelection selection;
			ToolInfo info;

			if (!Plugin.Enabled.Value || Plugin.Faulted || !player || !ZNetScene.instance ||
				!player.InPlaceMode() || !Configuration.Enabled || !Configuration.ToolsEnabled ||
				(selection = Selection.Get() as ToolSelection) is null || !Recognized.TryGetValue(selection.Tool, out info))
			{
				Clear();
				return false;
			}

			if (!ReferenceEquals(_selection, selection) || !ReferenceEquals(_world, ZNetScene.instance))
			{
				Clear();
				_selection = selection;
				_info = info;
				_world = ZNetScene.instance;
				_paint = info.Paint;
				_softness = Plugin.DefaultSoftness.Value;
			}

			return true;
		}

		internal static void Clear()
		{
			// The projector is restored only when a selection was active, since only then could a
			// preview have hidden it.
			if (_selection != null && Ruler.Projector)
				Ruler.Projector.SetActive(true);

			_selection = null;
			_info = null;
			_world = null;
			_slopeStart = null;
			_paintOnly = false;
			_wheelFrame = -1;
			_altFrame = -1;
			TerrainPreview.Hide();
		}

		static bool CanInput() => !Console.IsVisible() &&
			(!Chat.instance || !Chat.instance.HasFocus()) &&
			!TextInput.IsVisible() && !Menu.IsVisible() &&
			!InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible();

		internal static void UpdateInput()
		{
			if (!RefreshSelection() || !CanInput())
				return;

			// BeforePlace and BeforeRuler both call UpdateInput, and GetKeyDown stays true for the
			// whole frame, so without this guard one Alt press could toggle twice and cancel
			// itself.
			if (_altFrame != Time.frameCount && BareAlt() &&
				(ZInput.GetKeyDown(KeyCode.LeftAlt, true) || ZInput.GetKeyDown(KeyCode.RightAlt, true)))
			{
				_altFrame = Time.frameCount;
				if (_info.Kind == Kind.Slope)
					_slopeStart = null;

				if (_info.Kind == Kind.Reset)
				{
					_paintOnly = !_paintOnly;
					Message(_paintOnly ? "Reset: paint only" : "Reset: terrain + paint");
				}
			}

			// ConsumeWheel is also called from the zoom prefix; its own frame guard keeps the
			// change to one step per frame.
			ConsumeWheel();
		}

		internal static bool ConsumeWheel()
		{
			// Acts only on Alt without Ctrl or Shift, and only for paint tools or for level with a
			// circle ruler.
			if (!RefreshSelection() || !CanInput() || !BareAlt() || ZInput.GetMouseScrollWheel() == 0f ||
				(_info.Kind != Kind.Paint && (_info.Kind != Kind.Level || Ruler.Shape != RulerShape.Circle)))
				return false;

			// A repeat call in the same frame still reports the wheel as used, so the zoom stays
			// blocked, but the value does not change again.
			if (_wheelFrame == Time.frameCount)
				return true;

			if (HasNativeWheelConflict())
				return false;

			_wheelFrame = Time.frameCount;
			int step = ZInput.GetMouseScrollWheel() > 0f ? 1 : -1;
			if (_info.Kind == Kind.Level)
			{
				// Steps of 0.05 clamped to [0,1], so 0.95 scrolled up twice gives 1.00 and then
				// stays 1.00.
				_softness = Mathf.Clamp01(_softness + step * 0.05f);
				Message("Level edge softness: " + _softness.ToString("0.00", CultureInfo.InvariantCulture));
			}
			else
			{
				// Wraps both ways: with 10 entries, index 0 scrolled down gives (0-1+10)%10 = 9,
				// ClearVegetation.
				_paint = (_paint + step + PaintValues.Length) % PaintValues.Length;
				Message("Paint: " + PaintNames[_paint]);
			}

			return true;
		}

		/// <summary>
		/// A wheel bind that chains commands, or whose first word is neither of the two zoom
		/// commands, counts as a conflict. An empty bind list means no conflict.
		/// </summary>
		private static bool HasNativeWheelConflict()
		{
			foreach (CommandBind bind in BindManager.GetBestWheelCommands())
			{
				string command = Aliasing.Plain(bind.Command).Trim();
				if (command.IndexOf(';') >= 0 || MultiCommands.Split(command).Length != 1)
					return true;

				int split = 0;
				while (split < command.Length && !char.IsWhiteSpace(command[split]))
					split++;

				string name = command.Substring(0, split);
				if (!name.Equals("_bind_command_radius_mouse_wheel", StringComparison.OrdinalIgnoreCase) &&
					!name.Equals("hammer_zoom_x", StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returning true lets the original placement run. For a slope, the first click stores the
		/// ghost position and destroys the placed object. The second click validates the input and
		/// attaches the command, and returning false skips the original AfterPlace.
		/// </summary>
		internal static bool BeforePlace(ToolSelection selection, GameObject obj)
		{
			UpdateInput();
			if (!RefreshSelection() || !ReferenceEquals(selection, _selection) || _info.Kind != Kind.Slope || obj.GetComponent<ZNetView>())
				return true;

			Vector3 point = HammerHelper.GetPlacementGhost().transform.position;
			if (_slopeStart is null)
			{
				_slopeStart = point;
				Message("Slope start set. Click the end point; Alt cancels.");
				UnityEngine.Object.Destroy(obj);
				return false;
			}

			Vector3 start = _slopeStart.Value;
			float length = Utils.DistanceXZ(start, point);
			float halfWidth = Scaling.Get().X;
			// On failure the start is kept, so the next click retries from the same start.
			if (!Finite(start) || !Finite(point) || float.IsNaN(halfWidth) || float.IsInfinity(halfWidth) ||
				halfWidth <= 0f || halfWidth > 128f || length < 0.25f || length > 256f)
			{
				Message("Slope requires distinct points within 256 m and a half-width of at most 128 m.");
				UnityEngine.Object.Destroy(obj);
				return false;
			}

			PlacedCommand command = obj.AddComponent<PlacedCommand>();
			// The rect is half-width by half-length. Start x=0,z=0 and end x=6,z=8 with X=2 give
			// length 10 and "rect=2,5".
			command.Command = "terrain slope from=" + Coordinates(start) + " to=" + Coordinates(point) +
				" rect=" + Number(halfWidth) + "," + Number(length / 2f);
			_slopeStart = null;
			return false;
		}

		internal static void AfterPlace(ToolSelection selection, GameObject obj)
		{
			if (!ReferenceEquals(_selection, selection) || _info == null || !obj)
				return;

			PlacedCommand placed = obj.GetComponent<PlacedCommand>();
			// Commands chained with ';' are left untouched.
			if (!placed || placed.Command.Contains(";"))
				return;

			string command = placed.Command;
			if (_info.Kind == Kind.Level && Ruler.Shape == RulerShape.Circle && command.StartsWith("terrain level ", StringComparison.Ordinal))
			{
				// Removes the smooth= token from the original arguments, so only the softness
				// chosen here is sent.
				string range = Regex.Replace(command.Substring("terrain level ".Length), @"(?:^|\s)smooth=\S+", "");
				placed.Command = "iha_terrain level softness=" + Number(_softness) + " " + range;
				return;
			}

			if (_info.Kind == Kind.Reset && _paintOnly && command.StartsWith("terrain reset ", StringComparison.Ordinal))
			{
				placed.Command = "iha_terrain paintonly " + command.Substring("terrain reset ".Length);
				return;
			}

			if (_info.Kind != Kind.Paint || !command.StartsWith("terrain paint=", StringComparison.Ordinal))
				return;

			// The first space after the paint value separates it from the area arguments; without
			// one, the command is left as it is.
			int split = command.IndexOf(' ', "terrain paint=".Length);
			if (split < 0)
				return;

			string area = command.Substring(split + 1);
			// The last index has an empty value, so it becomes a vegetation-clear command instead
			// of a paint command.
			placed.Command = _paint == PaintValues.Length - 1
				? "iha_terrain clearvegetation " + area
				: "terrain paint=" + PaintValues[_paint] + " " + area;
		}

		/// <summary>
		/// For slopes, Ruler.Update is skipped entirely and the projector is hidden. The preview
		/// runs from the stored start, or from the ghost itself while no start is set, to the
		/// ghost.
		/// </summary>
		internal static bool BeforeRuler()
		{
			UpdateInput();
			if (!RefreshSelection() || _info.Kind != Kind.Slope)
				return true;

			if (Ruler.Projector)
				Ruler.Projector.SetActive(false);

			GameObject ghost = PlacementGhost(Player.m_localPlayer);
			if (!CanInput() || !ghost || !ghost.activeInHierarchy)
			{
				TerrainPreview.Hide();
				return false;
			}

			Vector3 point = ghost.transform.position;
			TerrainPreview.ShowSlope(_slopeStart ?? point, point, Scaling.Get().X);
			return false;
		}

		/// <summary>
		/// Runs after Ruler.Update. For paint and reset with a circle ruler, the projector is
		/// replaced by a circle preview whose flag is true for paint and for paint-only reset.
		/// </summary>
		internal static void AfterRuler()
		{
			if (_info == null || _info.Kind == Kind.Slope)
				return;

			GameObject ghost = Player.m_localPlayer ? PlacementGhost(Player.m_localPlayer) : null;
			if (!CanInput() || !ghost || !ghost.activeInHierarchy || Ruler.Shape != RulerShape.Circle ||
				(_info.Kind != Kind.Paint && _info.Kind != Kind.Reset))
			{
				TerrainPreview.Hide();
				return;
			}

			if (Ruler.Projector)
				Ruler.Projector.SetActive(false);

			TerrainPreview.ShowCircle(ghost.transform.position, Scaling.Get().X, _info.Kind == Kind.Paint || _paintOnly);
		}

		internal static void Describe(Hud hud, Piece piece)
		{
			// Only the currently selected piece gets new text. Level without a circle ruler keeps
			// the existing description.
			if (!piece || !RefreshSelection() || !CanInput() || piece != _selection.GetSelectedPiece())
				return;

			string info;
			switch (_info.Kind)
			{
				case Kind.Level:
					if (Ruler.Shape != RulerShape.Circle)
						return;

					info = "Level terrain — edge softness: " + _softness.ToString("0.00", CultureInfo.InvariantCulture) +
						"\nAlt + wheel: softness · Wheel: range\nCtrl: free mode · AltPlace: player height";
					break;
				case Kind.Paint:
					info = "Paint: " + PaintNames[_paint] + "\nAlt + wheel: paint type · Wheel: range" +
						"\nHold Alt: single use · Ctrl: free mode";
					break;
				case Kind.Reset:
					info = "Reset: " + (_paintOnly ? "PAINT ONLY (height unchanged)" : "TERRAIN + PAINT") +
						"\nTap Alt: switch reset mode · Wheel: range" +
						"\nHold Alt: single use · Ctrl: free mode";
					break;
				default:
					info = "Slope: click the " + (_slopeStart is null ? "START" : "END") + " point" +
						"\nWheel: width · Alt: cancel";
					break;
			}

			// Slope width is shown as the full width, twice the half-width, so X=3 shows "Width: 6
			// m".
			string scale = _info.Kind == Kind.Slope ? "Width: " + Number(Scaling.Get().X * 2f) + " m" : Ruler.DescriptionScale(_selection);
			string position = _info.Kind == Kind.Slope ? "" : "\n" + Ruler.DescriptionPosition();
			hud.m_pieceDescription.text = info + "\n" + scale + position;
		}

		static bool BareAlt() => (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true)) &&
			!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true) &&
			!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true);

		static void Message(string message) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
		/// <summary>
		/// Round-trip invariant formatting keeps the decimal point a dot in commands whatever the
		/// locale.
		/// </summary>
		static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
		/// <summary>
		/// Written in x,z,y order.
		/// </summary>
		static string Coordinates(Vector3 value) => Number(value.x) + "," + Number(value.z) + "," + Number(value.y);
		static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
			!float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
	}

	[HarmonyPatch(typeof(Tool), MethodType.Constructor, new Type[]
	{
		typeof(ToolData)
	})]
	internal static class RecognizeDefaultTool
	{
		// Runs after every Tool(ToolData) construction, so each new tool is checked once.
		private static void Postfix(Tool __instance, ToolData data)
		{
			ToolEnhancements.Recognize(__instance, data);
		}
	}

	[HarmonyPatch]
	internal static class ReserveAltWheel
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.DeclaredMethod(typeof(ScalingData), nameof(ScalingData.ZoomX), new Type[] { typeof(float) });
			yield return AccessTools.DeclaredMethod(typeof(ScalingData), nameof(ScalingData.ZoomXPercentage), new Type[] { typeof(float) });
		}

		/// <summary>
		/// Only the scaling instance returned by Scaling.Get(true) is guarded. Its zoom is skipped
		/// when ConsumeWheel has used the wheel this frame.
		/// </summary>
		private static bool Prefix(ScalingData __instance) => __instance != Scaling.Get(true) || !ToolEnhancements.ConsumeWheel();
	}
}
