/*
 * Loads the plugin through the host with prepared cfg files and checks that values are clamped, a
 * rebound hotkey works and blocks the game button under it, the first older cfg is moved in only
 * when no current cfg exists, and quitting removes the HUD, pins, glow and input patches.
 */
using System.IO;
using Xunit;

namespace SkeletonCommander.Tests;

public class LoadTests : HostTest
{
    [Fact]
    public void LoadAppliesTheCfgClampedRegistersSkAndPatches()
    {
        // The key order, comment line and blank line check how the cfg is read; 500 is above the
        // allowed range, so it clamps to 120.
        Cfg("[Hotkeys]\n# rebound\nFollow = E + LeftAlt\n\n[Summon]\nDismissBeyondDistance = 500\n");

        string output = Run("type sk", "press LeftAlt+E");

        Assert.Equal(120f, SkeletonCommanderPlugin.DismissBeyondDistance.Value);
        Assert.Contains("[Console] Your skeletons: 0", output);
        // The patched ZInput keeps the Use button on E from firing while the rebound hotkey runs.
        Assert.Contains("[Center] Skeletons following you: 0", output);
        Assert.DoesNotContain("button Use", output);
    }

    [Fact]
    public void MigrationMovesOnlyTheFirstOldCfg()
    {
        // Both older cfg files exist; the skeletoncommander one wins, so ShowCounter = false from
        // the skeletontracker file is never read and that file stays.
        File.WriteAllText(CfgPath("bramerio.valheim.skeletoncommander"), "[Glow]\nEnabled = false\n");
        File.WriteAllText(CfgPath("bramerio.valheim.skeletontracker"), "[HUD]\nShowCounter = false\n");

        Run();

        Assert.False(SkeletonCommanderPlugin.GlowEnabled.Value);
        Assert.True(SkeletonCommanderPlugin.ShowCounter.Value);
        Assert.True(File.Exists(CfgPath(SkeletonCommanderPlugin.PluginGuid)));
        Assert.False(File.Exists(CfgPath("bramerio.valheim.skeletoncommander")));
        Assert.True(File.Exists(CfgPath("bramerio.valheim.skeletontracker")));
    }

    [Fact]
    public void MigrationNeverOverwritesACurrentCfg()
    {
        // An existing current cfg keeps its values, and the older file is left in place untouched.
        Cfg("[HUD]\nShowTeam = false\n");
        File.WriteAllText(CfgPath("bramerio.valheim.skeletoncommander"), "[Glow]\nEnabled = false\n");

        Run();

        Assert.False(SkeletonCommanderPlugin.ShowTeam.Value);
        Assert.True(SkeletonCommanderPlugin.GlowEnabled.Value);
        Assert.True(File.Exists(CfgPath("bramerio.valheim.skeletoncommander")));
    }

    [Fact]
    public void UnloadRemovesPinsHudGlowsAndPatches()
    {
        Run("summon 2", "wait 1");

        // After quit and one frame, show reports nothing left and F fires the game button again.
        string output = Run("quit", "wait 0.1", "show", "press LeftAlt+F");

        Assert.Contains("HUD:\nPins:\nSkeletons:\n", output);
        Assert.Contains("no glow", output);
        Assert.DoesNotContain("glow 66D9FF", output);
        Assert.Contains("button GPower", output);
    }
}
