/*
 * Checks what the plugin draws for its skeletons through the host's show output: minimap pins that
 * follow each skeleton and move to a new map, the light whose settings take effect at the next
 * scan, the HUD in frame and text styles, death notices, and health bars coloured by health at any
 * distance.
 */
using UnityEngine;
using Xunit;

namespace SkeletonCommander.Tests;

public class DisplayTests : HostTest
{
    [Fact]
    public void PinsFollowTheirSkeletonsStateAndPlace()
    {
        string following = Run("summon 2", "wait 1", "show");
        // One skeleton is set back to following and walks with the player to 18 while hit 2 100
        // kills the other, so a single pin is left there.
        string later = Run("type sk stay", "hover 1", "press LeftAlt+F", "hover none", "walk 20 0", "hit 2 100", "wait 1", "show");
        Minimap oldMap = Minimap.instance!;
        // Adding a fresh Minimap component acts as the map of a new world.
        new GameObject("Minimap").AddComponent<Minimap>();
        string newWorld = Run("wait 1", "show");

        Assert.Contains("Pins:\n  Skeleton (2.0, 0.0, 0.0) TrophySkeleton\n  Skeleton (2.0, 0.0, 0.0) TrophySkeleton\nSkeletons:", following);
        Assert.Contains("Pins:\n  Skeleton (18.0, 0.0, 0.0) TrophySkeleton\nSkeletons:", later);
        // The old map's pins go; the new map gets its own.
        Assert.Empty(oldMap.m_pins);
        Assert.Contains("Pins:\n  Skeleton (18.0, 0.0, 0.0) TrophySkeleton\nSkeletons:", newWorld);
    }

    [Fact]
    public void GlowFollowsItsSettingsAtTheNextScan()
    {
        // The defaults: colour 66D9FF, intensity 1.2, range 3 m, placed 1.2 m up.
        Assert.Contains("glow 66D9FF 1.2 3.0 m at 1.2 m up", Run("summon", "wait 1", "show"));

        SkeletonCommanderPlugin.GlowColor.Value = new Color(1f, 0f, 0f);
        SkeletonCommanderPlugin.GlowIntensity.Value = 2f;
        SkeletonCommanderPlugin.GlowRange.Value = 5f;
        // Changed settings reach the already summoned skeleton after one frame, without a new
        // summon.
        Assert.Contains("glow FF0000 2.0 5.0 m at 1.2 m up", Run("wait 1", "show"));

        SkeletonCommanderPlugin.GlowEnabled.Value = false;
        Assert.Contains("no glow", Run("wait 1", "show"));
    }

    [Fact]
    public void HudShowsCounterTeamAndOneFrameEachWithHealthAndShieldBars()
    {
        // A 40-point shield for 30 s shows 29 s after wait 1, and 40 damage leaves 60/100, which
        // draws a 60 % yellow bar.
        string output = Run("summon 2", "shield 2 40 30", "hit 1 40", "wait 1", "show");

        Assert.Contains("HUD:\n  #1 Skeleton  bow · 2 m · following\n  [bar 100 % 4CE64C]\n  100 / 100\n  [bar 100 % 73BFFF]\n  shield 40 / 40 · 29 s\n"
                        + "  #2 Skeleton  sword & shield · 2 m · following\n  [bar 60 % FFD933]\n  60 / 100\n"
                        + "  Skeletons: 2  (2 following, 0 staying)\n  Team: sword & shield 1/2 · bow 1/1\nPins:", output);
    }

    [Fact]
    public void HudTextStyleLeavesOutThePartsTurnedOff()
    {
        // Text style with weapon, distance, team and state summary turned off gives one plain line
        // per skeleton under the count.
        Cfg("[HUD]\nStyle = Text\nShowWeapon = false\nShowDistance = false\nShowTeam = false\nShowStateSummary = false\n");

        string output = Run("summon 2", "shield 2 40 30", "wait 1", "show");

        Assert.Contains("HUD:\n  Skeletons: 2\n  #1  Skeleton · HP 100/100 · shield 40/40 (29 s) · following\n  #2  Skeleton · HP 100/100 · following\nPins:", output);
    }

    [Fact]
    public void HudHidesWithoutSkeletonsOrWithTheCounterOff()
    {
        Run("summon", "wait 1");
        SkeletonCommanderPlugin.ShowCounter.Value = false;
        // With the counter off, the HUD section is empty even though a skeleton is alive.
        Assert.Contains("HUD:\nPins:", Run("wait 1", "show"));

        SkeletonCommanderPlugin.ShowCounter.Value = true;
        // With the counter back on, the HUD is empty again once no skeletons are left.
        Assert.Contains("HUD:\nPins:", Run("type sk dismiss", "wait 1", "show"));
    }

    [Fact]
    public void DeathNoticeNamesTheSkeletonAndItsWeaponUnlessTurnedOff()
    {
        Run("summon 2", "wait 1");
        // The notice names the weapon and carries the trophy icon.
        Assert.Contains("[TopLeft] Skeleton (sword & shield) has died (icon TrophySkeleton)", Run("hit 1 100"));

        SkeletonCommanderPlugin.DeathNotifications.Value = false;
        Assert.DoesNotContain("has died", Run("hit 2 100"));
    }

    [Fact]
    public void HealthBarsReachMaxDistanceStayShownAndAreColouredByHealth()
    {
        // 40 damage leaves 60 HP and 70 leaves 30 HP, the two boundary values for yellow and red.
        Run("summon 2", "type sk stay", "walk 20 0", "hit 1 40", "hit 2 70", "wait 6");
        // Past the game's 10 m and its 5 s hover time; exactly 60 % is yellow, exactly 30 % red.
        Assert.Contains("60 HP, glow 66D9FF 1.2 3.0 m at 1.2 m up, health bar FFD933", Run("show"));
        Assert.Contains("30 HP, glow 66D9FF 1.2 3.0 m at 1.2 m up, health bar FF4033", Run("show"));

        SkeletonCommanderPlugin.HealthBarColors.Value = false;
        // With colours off, the bar is white whatever the health.
        Assert.Contains("health bar FFFFFF", Run("wait 0.1", "show"));

        SkeletonCommanderPlugin.HealthBars.Value = false;
        // The FF prefix also matches the white bar, so this checks that no bar is drawn at all.
        Assert.DoesNotContain("health bar FF", Run("wait 0.1", "show"));
    }
}
