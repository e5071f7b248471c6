/*
 * Types `iha_terrain` edits into the host and checks the result by reading heights and paint alpha
 * back with `look`: softened and stock levelling on circles and a turned rectangle, clearing
 * vegetation, restoring paint, rejecting bad arguments, and rollback when saving fails. Along z =
 * 0 the unedited ground reads as 10 plus a tenth of x (10 at 0, 10.5 at 5, 11.1 at 11), which
 * several expected values lean on. Edits that succeed go on the WorldEditCommands undo stack, so
 * `undo` reverts them.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace Tests;

/// <summary>
/// Jobs 2 to 5: `iha_terrain` typed into the host's terminal.
/// </summary>
public class TerrainTests : HostTest
{
    /// <summary>
    /// Shared with FailPoke: how many Heightmap.Poke calls have run, and how many more should fail.
    /// </summary>
    private static int _pokes, _failures;

    [Fact]
    public void SoftLevelHasAFullCoreAnEasedEdgeAndUndoes()
    {
        // A successful edit prints nothing.
        Assert.Equal("", Run("iha_terrain level=14 softness=0.5 circle=10 from=0,0,10"));

        Assert.Equal(14f, Height("0 0"));
        Assert.Equal(14f, Height("3 0"));
        // At 7 m, in the eased edge, the height lies between the ground's 10.7 and the target 14.
        Assert.InRange(Height("7 0"), 10.8f, 13.9f);
        // At 11 m, outside the radius of 10, the ground keeps its own 11.1.
        Assert.Equal(11.1f, Height("11 0"));
        Assert.Contains("Undone.", Run("undo"));
        Assert.Equal(10f, Height("0 0"));
    }

    [Fact]
    public void StockLevelOnACircleIsClampedTo8Metres()
    {
        Run("iha_terrain level=30 circle=5 from=40,0");

        // The ground at x = 40 is 14, so the requested 30 is held to 8 m above it, 22; at 46, 6 m
        // out, the ground's 14.6 is untouched.
        Assert.Equal(22f, Height("40 0"));
        Assert.Equal(14.6f, Height("46 0"));
    }

    [Fact]
    public void StockLevelOnATurnedRectangle()
    {
        Run("iha_terrain level=12 rect=6,2 angle=e from=-40,0");

        // Angle e is a quarter turn, so the 6 m extent runs along z and points 5 m north or south
        // are levelled, while 5 m east lies beyond the 2 m extent and keeps the ground's 6.5.
        Assert.Equal(12f, Height("-40 5"));
        Assert.Equal(12f, Height("-39 -5"));
        Assert.Equal(6.5f, Height("-35 0"));
    }

    [Fact]
    public void ClearVegetationFadesThePaintTowardTheEdge()
    {
        Run("iha_terrain clearvegetation circle=4 from=20,20");

        Assert.Equal(0f, Alpha("20 20"));
        Assert.InRange(Alpha("23 20"), 0.01f, 0.5f);
        Assert.Equal(1f, Alpha("25 20"));
        Assert.Equal(13.82f, Height("20 20"));
    }

    [Fact]
    public void PaintOnlyGivesBackTheGroundsPaintAndKeepsTheHeights()
    {
        Run("iha_terrain level circle=4 from=-20,20,15", "iha_terrain clearvegetation circle=8 from=-20,20");
        Run("iha_terrain paintonly circle=2 from=-20,20");

        // The paint-only circle of 2 gives the centre back the ground's paint; -20,23, cleared by
        // the radius-8 edit but outside 2, keeps a low alpha, and the levelled height of 15 stays.
        Assert.Equal(1f, Alpha("-20 20"));
        Assert.InRange(Alpha("-20 23"), 0f, 0.5f);
        Assert.Equal(15f, Height("-20 20"));
    }

    [Theory]
    [InlineData("iha_terrain level softness=2 circle=5", "Softness must be between 0 and 1.")]
    [InlineData("iha_terrain level paintonly circle=5", "Use exactly one operation")]
    [InlineData("iha_terrain level circle=5 circle=6", "Invalid or duplicate terrain argument")]
    [InlineData("iha_terrain level filter=x circle=5", "Unsupported addon terrain argument: filter")]
    [InlineData("iha_terrain level softness=0.5 rect=5,5", "Nonlinear softness is supported only for circular level edits.")]
    [InlineData("iha_terrain level softness=0.5 smooth=0.5 circle=5", "Use softness or smooth, not both.")]
    [InlineData("iha_terrain paintonly smooth=0.5 circle=5", "do not support the smooth parameter")]
    [InlineData("iha_terrain level", "must be greater than zero")]
    [InlineData("iha_terrain level circle=128", "The complete terrain area must be loaded and active.")]
    public void BadInputChangesNothing(string command, string message)
    {
        Assert.Contains(message, Run(command));
        // Each rejected command must leave the terrain at its starting heights.
        Assert.Equal(10f, Height("0 0"));
        Assert.Equal(10.5f, Height("5 0"));
    }

    [Fact]
    public void AFailedSaveRestoresTheSnapshot()
    {
        Harmony harmony = new("tests");
        // The Harmony id "tests" keeps this prefix apart from the plugin's own patches, so
        // UnpatchAll below removes only it.
        harmony.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Poke)), new HarmonyMethod(typeof(TerrainTests), nameof(FailPoke)));
        try
        {
            // The first poke refreshes the zone before the edit; the save's poke fails.
            (_pokes, _failures) = (0, 1);
            Assert.Contains("Error: save failed", Run("iha_terrain level=14 circle=5 from=0,0"));
            // The failed save rolls the edit back to the snapshot.
            Assert.Equal(10f, Height("0 0"));

            // The restoration's save fails too; the edit stays undoable.
            (_pokes, _failures) = (0, 2);
            Assert.Contains("restoration failed; check the terrain and use undo after it is loaded again. (save failed) (save failed)",
                Run("iha_terrain level=14 circle=5 from=0,0"));
        }
        finally
        {
            harmony.UnpatchAll("tests");
        }
        // With the patch gone, undo of the second edit brings the ground back to 10.
        Run("undo");
        Assert.Equal(10f, Height("0 0"));
    }

    private static void FailPoke()
    {
        // The first poke always passes; with _failures at 1 only the second poke throws, with 2
        // the second and third do.
        if (++_pokes >= 2 && _failures-- > 0)
            throw new IOException("save failed");
    }
}
