/*
 * Hooks tool placement, the ruler's per-frame update and the piece description so that
 * ToolEnhancements can change or replace what each of them does.
 */
using System;
using HarmonyLib;
using InfinityHammer;
using UnityEngine;

namespace InfinityHammerAddon
{
	[HarmonyPatch(typeof(ToolSelection), nameof(ToolSelection.AfterPlace))]
	internal static class EnhanceToolPlacement
	{
		/// <summary>
		/// The prefix result is kept as state. When BeforePlace returns false, the original
		/// AfterPlace is skipped, and the postfix must skip as well because Harmony still runs it.
		/// </summary>
		static bool Prefix(ToolSelection __instance, GameObject obj, out bool __state)
		{
			__state = ToolEnhancements.BeforePlace(__instance, obj);
			return __state;
		}

		static void Postfix(ToolSelection __instance, GameObject obj, bool __state)
		{
			if (__state)
				ToolEnhancements.AfterPlace(__instance, obj);
		}
	}

	[HarmonyPatch(typeof(Ruler), "Update")]
	internal static class EnhanceToolRuler
	{
		static bool Prefix() => ToolEnhancements.BeforeRuler();
		static void Postfix() => ToolEnhancements.AfterRuler();
	}

	[HarmonyPatch(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) })]
	internal static class DescribeEnhancedTool
	{
		// Runs after that patch id and at last priority, so the description it writes is the one
		// left on screen.
		[HarmonyAfter(new string[] { "infinity_hammer" })]
		[HarmonyPriority(Priority.Last)]
		static void Postfix(Hud __instance, Piece piece) => ToolEnhancements.Describe(__instance, piece);
	}
}
