/*
 * Exercises the default terrain tools by feeding text commands to a host and checking what it
 * prints. Run sends one or more command lines and returns the printed text. Height and Alpha read
 * the ground at a position afterwards. Within each ToolTests test, state carries from one Run to
 * the next, so the order of calls matters: pick a tool, aim, adjust, then click. ExampleTests
 * swaps the console streams so Host.Main reads piped lines, then restores them.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests;

/// <summary>
/// Jobs 6 to 10: the default tools, driven through the host's frames.
/// </summary>
public class ToolTests : HostTest
{
    [Fact]
    public void LevelStepsTheSoftnessAndPlacesASoftLevel()
    {
        Run("tool Level", "ghost 10 0");
        Assert.Contains("Message: Level edge softness: 0.55", Run("alt wheel 1"));
        // Ten more steps pass the top, so 1.00 repeats instead of climbing; exactly two messages
        // at 1.00 shows the value holds at its ceiling.
        string top = Run(Enumerable.Repeat("alt wheel 1", 10).ToArray());
        Assert.Equal(2, top.Split('\n').Count(line => line == "Message: Level edge softness: 1.00"));
        Assert.Contains("edge softness: 1.00 | Alt + wheel: softness · Wheel: range | Ctrl: free mode · AltPlace: player height | Range: 5 m", top);

        string placed = Run("click");
        Assert.Contains("Placed: iha_terrain level softness=1  from=10,0,11 circle=5", placed);
        // The point at 13,0 is 3 m from the centre, inside the 5 m circle, so it ends up close to
        // the target height of 11.
        Assert.InRange(Height("13 0"), 11.01f, 11.29f);
    }

    [Fact]
    public void LevelWithTheRectangleRulerZoomsInstead()
    {
        Run("tool Level", "ghost 10 0", "shape rectangle");
        // With the rectangle shape, alt wheel no longer touches softness; the placed rect=6,6, one
        // above the 5 m range, shows it resized instead.
        Assert.DoesNotContain("softness", Run("alt wheel 1"));
        Assert.Contains("Placed: terrain level smooth=0 from=10,0,11 rect=6,6 angle=0", Run("click"));
    }

    [Fact]
    public void PaintCyclesBothWaysAndMarksTheNodes()
    {
        Assert.Contains("PaintNodes 81 markers", Run("tool Grass", "ghost 10 10"));
        // Stepping back from Grass wraps to ClearVegetation, and two steps forward reach Dirt,
        // which is why the list cycles both ways.
        Assert.Contains("Message: Paint: ClearVegetation", Run("alt wheel -1"));
        Assert.Contains("Message: Paint: Grass", Run("alt wheel 1"));
        Assert.Contains("Description: Paint: Dirt", Run("alt wheel 1"));
        Assert.Contains("Placed: terrain paint=dirt from=10,10,12.68", Run("click"));

        // Dirt back through Grass to ClearVegetation.
        Run("alt wheel -1", "alt wheel -1");
        Assert.Contains("Placed: iha_terrain clearvegetation from=10,10,12.68", Run("click"));
        // Clearing vegetation leaves no paint weight at the centre.
        Assert.Equal(0f, Alpha("10 10"));
    }

    [Fact]
    public void ResetSwitchesToPaintOnlyWithAnAltTap()
    {
        // Reset shows no paint markers until the alt tap turns on paint-only mode.
        Assert.DoesNotContain("markers", Run("tool Reset"));
        string paintOnly = Run("alt");
        Assert.Contains("Message: Reset: paint only", paintOnly);
        Assert.Contains("Description: Reset: PAINT ONLY (height unchanged)", paintOnly);
        Assert.Contains("PaintNodes 81 markers", paintOnly);
        Assert.Contains("Placed: iha_terrain paintonly from=0,0,10 circle=5", Run("click"));

        Assert.Contains("Message: Reset: terrain + paint", Run("alt"));
        Assert.Contains("Placed: terrain reset from=0,0,10 circle=5", Run("click"));
    }

    [Fact]
    public void SlopeTakesTwoClicksWithinItsLimits()
    {
        Assert.Contains("SlopeStart 16 points", Run("tool Slope"));
        string start = Run("click");
        Assert.Contains("Message: Slope start set.", start);
        Assert.Contains("Description: Slope: click the END point", start);

        const string limits = "Message: Slope requires distinct points within 256 m and a half-width of at most 128 m.";
        // A 0.1 m gap from the start point counts as too close to form a slope.
        Assert.Contains(limits, Run("ghost 0.1 0", "click"));
        // A wheel of 200 lifts the half-width past the 128 m limit.
        Assert.Contains(limits, Run("ghost 10 0", "wheel 200", "click"));
        string end = Run("wheel -200", "click");
        Assert.Contains("Placed: terrain slope from=0,0,10 to=10,0,11 rect=5,5", end);

        Run("click");
        // After the placement, the click sets a new start, and alt drops it again.
        Assert.Contains("Description: Slope: click the START point", Run("alt"));
    }

    [Fact]
    public void AnotherWheelBindKeepsAltWheelForTheRange()
    {
        Run("tool Level");
        try
        {
            Run("bind wheel hammer_zoom_x");
            Assert.Contains("softness: 0.55", Run("alt wheel 1"));
            Run("bind wheel hammer_zoom_x;hammer_zoom_y");
            // With both commands bound, alt wheel leaves softness at 0.55 and moves the range from
            // 5 to 6 m.
            Assert.Contains("softness: 0.55 | Alt + wheel: softness · Wheel: range | Ctrl: free mode · AltPlace: player height | Range: 6 m", Run("alt wheel 1"));
            Run("bind wheel hammer_zoom_y");
            // With only hammer_zoom_y bound, alt wheel prints no message at all.
            Assert.DoesNotContain("Message", Run("alt wheel 1"));
        }
        finally
        {
            // Clearing the bind in finally keeps a failed assert from leaking the binding into
            // later tests.
            Run("bind wheel");
        }
    }
}

public class ExampleTests
{
    [Fact]
    public void PipedLinesDriveTheHost()
    {
        // The streams are kept so that finally can restore them even if Main throws.
        TextReader input = System.Console.In;
        TextWriter output = System.Console.Out;
        StringWriter printed = new();
        System.Console.SetIn(new StringReader("tool Paint\ntool Grass\nghost 10 10\nlook 10 10\nbuild\n"));
        System.Console.SetOut(printed);
        try
        {
            Host.Main();
        }
        finally
        {
            System.Console.SetIn(input);
            System.Console.SetOut(output);
        }

        // Each tool or ghost command prints a description and a preview, look prints the ground,
        // and unknown names print one error each.
        Assert.Equal(new[]
        {
            "Unknown tool: Paint",
            "Description: Paint: Grass | Alt + wheel: paint type · Wheel: range | Hold Alt: single use · Ctrl: free mode | Range: 5 m | Position: 0, 0",
            "Preview: Range 64 points around 0,0,10.06; PaintNodes 81 markers",
            "Description: Paint: Grass | Alt + wheel: paint type · Wheel: range | Hold Alt: single use · Ctrl: free mode | Range: 5 m | Position: 10, 10",
            "Preview: Range 64 points around 10,10,12.64; PaintNodes 81 markers",
            "Ground at 10,10: height 12.68, paint 0.00 0.00 0.00 1.00",
            "Unknown command: build",
        }, printed.ToString().TrimEnd().Split('\n'));
    }
}
