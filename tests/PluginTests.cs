/*
 * Checks the plugin's life cycle in the host: its `iha_terrain` command and Harmony patches are
 * set up once, destroying its GameObject takes back only what it added, it refuses a command name
 * already held, it reads its config file, and a fault in the per-frame input switches off the
 * tools and the command. Tests that need a fresh plugin destroy the host's loaded one first and
 * add their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using InfinityHammer;
using InfinityHammerAddon;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Job 1: loading, registering, unloading and the fault guard.
/// </summary>
public class PluginTests : HostTest
{
    /// <summary>
    /// Throws unless exactly one Plugin sits live on an active object.
    /// </summary>
    private static Plugin Loaded => UnityEngine.Object.FindObjectsOfType<Plugin>().Single();

    [Fact]
    public void RegistersOnceThroughThePatchesAndUnloadsOnlyItsOwn()
    {
        Terminal.ConsoleCommand registered = Terminal.commands["iha_terrain"];
        new GameObject("Chat").AddComponent<Chat>().InitTerminal();
        // A second terminal's setup must keep the same command instance rather than register a new
        // one.
        Assert.Same(registered, Terminal.commands["iha_terrain"]);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
        Run("tool Grass");
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<LineRenderer>());

        // The stub's Destroy is immediate, so the assertions right after it already see the
        // unload.
        UnityEngine.Object.Destroy(Loaded.gameObject);

        Assert.False(Terminal.commands.ContainsKey("iha_terrain"));
        // `undo` belongs to WorldEditCommands, so it outlives the plugin.
        Assert.True(Terminal.commands.ContainsKey("undo"));
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<LineRenderer>());
        // With the patches gone, the alt wheel no longer reaches the addon's message.
        Assert.DoesNotContain("Message", Run("alt wheel 1"));
    }

    [Fact]
    public void RefusesTheNameWhenAnotherPluginHoldsIt()
    {
        UnityEngine.Object.Destroy(Loaded.gameObject);
        Terminal.ConsoleCommand other = new("iha_terrain", "another plugin's", _ => { });
        GameObject loader = new("BepInEx_Manager");
        loader.AddComponent<Plugin>();

        Assert.Throws<InvalidOperationException>(() => Console.instance.InitTerminal());
        UnityEngine.Object.Destroy(loader);
        Assert.Same(other, Terminal.commands["iha_terrain"]);
        // Terminal.commands is static, so the other plugin's command is removed to keep it out of
        // later tests.
        Terminal.commands.Remove("iha_terrain");
    }

    [Fact]
    public void BindsTheSettingsFromItsConfigFile()
    {
        UnityEngine.Object.Destroy(Loaded.gameObject);
        string path = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "[General]\nEnabled = false\n\n[Level]\nEdgeSoftness = 3\n");
        try
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Console.instance.InitTerminal();
            // EdgeSoftness = 3 in the file reads back as 1.
            Assert.Equal(1f, Plugin.DefaultSoftness.Value);
            Assert.Contains("addon tools are not enabled", Run("iha_terrain level circle=5"));
            // With Enabled = false the refused edit leaves the ground at its starting height.
            Assert.Equal(10f, Height("0 0"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AFaultInTheFrameInputStopsTheToolsAndTheCommand()
    {
        Run("tool Level");
        // A selection whose tool is missing makes the per-frame input throw.
        Selection.Set((ToolSelection)RuntimeHelpers.GetUninitializedObject(typeof(ToolSelection)));
        string output = Run("wheel 1", "wheel 1");
        Run("tool Level");

        Assert.True(Plugin.Faulted);
        // Two faulting frames log a single error, so the input stops after the first fault.
        Assert.Single(output.Split('\n'), line => line.StartsWith("[Error"));
        Assert.DoesNotContain("softness", Run("alt wheel 1"));
        Assert.Contains("addon tools are not enabled", Run("iha_terrain level circle=5"));
    }
}
