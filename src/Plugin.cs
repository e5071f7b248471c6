/*
 * Loads as a BepInEx plugin that binds two settings, applies every Harmony patch in the assembly
 * and adds an "iha_terrain" console command once the game's terminal has initialised. Each frame
 * it polls ToolEnhancements.UpdateInput. The first exception there sets Faulted, which stops
 * further polling and makes the command refuse to run. On destroy it removes its patches, clears
 * the tool state and disposes the terrain preview. It deletes the command only if the registry
 * still holds the exact instance this class added.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerDevcommands;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace InfinityHammerAddon
{
    [BepInDependency("infinity_hammer", "1.88")]
    [BepInDependency("server_devcommands", "1.113")]
    [BepInDependency("world_edit_commands", "1.81")]
    [BepInPlugin(Guid, "InfinityHammerAddon", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "zenritor.InfinityHammerAddon";
        internal const string Version = "1.0.2";
        /// <summary>
        /// Set once by Update after an exception and not reset in this class; both Update and the
        /// command's handler check it.
        /// </summary>
        internal static bool Faulted;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DefaultSoftness;
        private readonly Harmony _harmony = new(Guid);
        private static Terminal.ConsoleCommand _command;
        /// <summary>
        /// Reflects Terminal's "commands" field, which is read as a static through GetValue(null);
        /// a missing field throws MissingFieldException when this type initialises.
        /// </summary>
        private static readonly FieldInfo CommandRegistry =
            AccessTools.DeclaredField(typeof(Terminal), "commands") ??
            throw new MissingFieldException(typeof(Terminal).FullName, "commands");
        /// <summary>
        /// Read again on every access, so callers always get the registry's current dictionary.
        /// </summary>
        private static Dictionary<string, Terminal.ConsoleCommand> Commands =>
            (Dictionary<string, Terminal.ConsoleCommand>)CommandRegistry.GetValue(null);

        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Enhance the existing default Infinity Hammer tools. Adds no menu entries.");
            DefaultSoftness = Config.Bind("Level", "EdgeSoftness", 0.5f,
                new ConfigDescription("Initial circular Level edge softness. Alt + wheel adjusts it for the current selection.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Among other patches, this installs the RegisterAddonCommand postfix that later calls
            // RegisterCommand.
            _harmony.PatchAll();
        }

        private void Update()
        {
            if (Faulted)
            {
                return;
            }

            try
            {
                ToolEnhancements.UpdateInput();
            }
            catch (Exception ex)
            {
                Faulted = true;
                ToolEnhancements.Clear();
                Logger.LogError("Addon input disabled after an unexpected error; native IH tools remain available. " + ex);
            }
        }
        
        /// <summary>
        /// Runs after every Terminal.InitTerminal; the _command guard makes repeat calls no-ops
        /// once registration has succeeded.
        /// </summary>
        internal static void RegisterCommand()
        {
            if (_command != null)
                return;

            if (Commands.ContainsKey("iha_terrain"))
                throw new InvalidOperationException("Another plugin already registered iha_terrain.");

            Helper.Command("iha_terrain",
                "Addon terrain edit: level softness=0..1 / paintonly / clearvegetation",
                args =>
                {
                    // Checked on each run rather than at registration, so config changes and a
                    // later fault take effect without re-registering.
                    if (!Enabled.Value || Faulted || !InfinityHammer.Configuration.Enabled ||
                        !InfinityHammer.Configuration.ToolsEnabled)
                    {
                        throw new InvalidOperationException("Infinity Hammer addon tools are not enabled for this player.");
                    }

                    TerrainEdits.Execute(args);
                });
            // Keeps the registered instance so OnDestroy can recognise its own entry and leave a
            // same-named command from another source alone.
            _command = Commands["iha_terrain"];
        }

        private void OnDestroy()
        {
            _harmony.UnpatchAll(_harmony.Id);
            ToolEnhancements.Clear();
            TerrainPreview.Dispose();
            // ReferenceEquals ensures the registry entry is removed only if it is still the object
            // this plugin stored.
            if (_command != null && Commands.TryGetValue("iha_terrain", out Terminal.ConsoleCommand registered) &&
                ReferenceEquals(registered, _command))
            {
                Commands.Remove("iha_terrain");
            }

            _command = null;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class RegisterAddonCommand
    {
        private static void Postfix()
        {
            Plugin.RegisterCommand();
        }
    }
}
