using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Example;
using InfinityHammerAddon;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the example host for each test and keeps what it prints.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly StringWriter _output = new();
    private readonly TextWriter _console = System.Console.Out;

    protected HostTest()
    {
        System.Console.SetOut(_output);
        Host.Start();
    }

    public void Dispose()
    {
        Host.Stop();
        Plugin.Faulted = false;
        System.Console.SetOut(_console);
    }

    /// <summary>
    /// Runs the lines as typed, one frame each, and returns what they printed.
    /// </summary>
    protected string Run(params string[] lines)
    {
        int start = _output.GetStringBuilder().Length;
        foreach (string line in lines)
            Host.Run(line);
        return _output.ToString()[start..];
    }

    protected float Height(string point) => Look(point, @"height (\S+),");
    protected float Alpha(string point) => Look(point, @"paint \S+ \S+ \S+ (\S+)");

    private float Look(string point, string pattern) =>
        float.Parse(Regex.Match(Run("look " + point), pattern).Groups[1].Value, CultureInfo.InvariantCulture);
}
