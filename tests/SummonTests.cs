using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkeletonCommander.Tests;

public class SummonTests : HostTest
{
    private static string Gear() => string.Join(", ", Skeletons.Select(SummonedSkeletons.GetWeaponName));

    [Fact]
    public void FarSkeletonsAreDismissedAtScansAfterTeleportAndAfterDeath()
    {
        string walked = Run("summon 3", "wait 1", "type sk stay", "hover 1", "press LeftAlt+F", "hover none", "walk 150 0", "wait 1");
        Assert.Contains("[TopLeft] 2 skeletons too far away - dismissed", walked);
        Assert.Contains("[Info   :Skeleton Commander] Dismissing Skeleton at 98 m (owner: you)", walked);

        // Measured from the destination, before the follower can catch up.
        Assert.Contains("[TopLeft] Skeleton too far away - dismissed", Run("teleport 400 0"));
        Run("summon", "walk 250 0", "type sk stay", "walk 300 0");
        // The respawn point is home, 300 m from the skeleton that stayed 50 m away.
        Assert.Contains("[TopLeft] Skeleton too far away - dismissed", Run("die"));
    }

    [Fact]
    public void FarRulesAreaOtherPlayersAndTeleporting()
    {
        Cfg("[Summon]\nDismissBeyondDistance = 120\n");
        Run("summon 2", "type sk stay");
        ZDO other = Skeletons[1].GetComponent<ZNetView>().GetZDO();
        other.m_owner = 2L;

        // #1 is under 120 m but outside the simulated area; #2 is simulated by another peer.
        Assert.Contains("Dismissing Skeleton at 96 m (owner: you)", Run("walk 100 0", "wait 1"));
        Assert.Single(Skeletons);
        other.m_owner = ZNetView.LocalSession;
        Run("peer 2 5", "wait 1");
        Assert.Single(Skeletons);

        // While the teleport loads, the old position doesn't count; the destination is near.
        SkeletonCommanderPlugin.KeepNearOtherPlayers.Value = false;
        Assert.DoesNotContain("dismissed", Run("teleport 10 0", "wait 1"));
        Run("walk 200 0");
        Assert.Empty(Skeletons);
    }

    [Fact]
    public void ACastOverTheLimitDismissesTheWeakestOrTheOldest()
    {
        Run("limit 2", "summon 2", "hit 2 50");
        Assert.Contains("[Center] Maximum number of summons reached", Run("summon", "wait 0.1"));
        Assert.Equal(100f, Skeletons[0].GetHealth());

        // Without DismissWeakest the oldest goes, though the other one is weaker.
        SkeletonCommanderPlugin.DismissWeakest.Value = false;
        Run("hit 3 50", "summon", "wait 0.1");
        Assert.Equal([50f, 100f], Skeletons.Select(s => s.GetHealth()));

        // Far skeletons kept near another player don't count until the player comes back.
        Run("type sk stay", "peer 0 0", "walk 150 0", "wait 1", "summon 2", "wait 1");
        Assert.Equal(4, Skeletons.Count);
        Assert.Contains("[TopLeft] 2 skeletons over the summon limit - dismissed", Run("walk 0 0", "wait 1"));
    }

    [Fact]
    public void DismissExcessSparesTheNewestAndDoesNothingAtTheLimit()
    {
        Run("limit 5", "summon 3", "hit 2 40", "hit 3 90");
        var owned = new List<Character>();
        SummonedSkeletons.FindOwned(Player.m_localPlayer!, owned);

        Assert.Equal(0, SummonedSkeletons.DismissExcess(owned, 3));
        // The newest has 10 HP but is never picked; of the others the one at 60 goes, not the oldest.
        Assert.Equal(1, SummonedSkeletons.DismissExcess(owned, 2));
        Assert.Equal([10f, 100f], owned.Select(s => s.GetHealth()));
    }

    [Fact]
    public void NewSummonsTakeTheFirstFreeTeamSlotUpToTheLimit()
    {
        Run("summon 3");
        Assert.Equal("sword & shield, bow, sword & shield", Gear());
        Assert.Contains("Team: sword & shield 2/2 · bow 1/1", Run("wait 1", "show"));
    }

    [Fact]
    public void TeamDisabledLeavesTheGamesGear()
    {
        Cfg("[Summon]\nTeamEnabled = false\n");
        Run("summon 3");
        Assert.Equal("sword & shield, bow, bow", Gear());
        Assert.DoesNotContain("Team:", Run("wait 1", "show"));
    }

    [Fact]
    public void TeamSlotRulesRandomSlotsUnarmedSkeletonsAndTheLimit()
    {
        Cfg("[Summon]\nTeamSlot1 = Bow\nTeamSlot2 = Random\n");
        Run("summon 2");
        // The second bow has no bow slot left, so it fills the Random one; so does an unarmed one.
        Assert.Equal("bow, bow", Gear());
        Assert.Equal("Team: sword & shield 0/1 · bow 1/1 · any 1/1", SkeletonLoadouts.DescribeTeam(Skeletons));
        ((Humanoid)Skeletons[1]).GetInventory().RemoveAll();
        Assert.Equal("Team: sword & shield 0/1 · bow 1/1 · any 1/1", SkeletonLoadouts.DescribeTeam(Skeletons));
        Assert.Equal(4, SkeletonLoadouts.GetTeamTarget(0).Count);
    }

    [Fact]
    public void RerollStopsAtMatchingGearAndLeavesOlderSkeletonsAlone()
    {
        Run("summon");
        var skeleton = (Humanoid)Skeletons[0];
        ZDO zdo = skeleton.GetComponent<ZNetView>().GetZDO();
        int seed = zdo.GetInt(ZDOVars.s_seed);
        // Gear that already matches is not rerolled again.
        skeleton.GetInventory().RemoveAll();
        skeleton.GiveDefaultItems();
        Assert.Equal(seed, zdo.GetInt(ZDOVars.s_seed));

        SkeletonCommanderPlugin.TeamSlots[0].Value = TeamSlot.Bow;
        Run("wait 6");
        skeleton.GetInventory().RemoveAll();
        skeleton.GiveDefaultItems();
        Assert.Equal("sword & shield", Gear());
    }

    [Fact]
    public void AProjectileWeaponCountsAsABow()
    {
        var item = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_attack = new Attack { m_attackType = Attack.AttackType.Projectile } } };
        SummonedSkeletons.Classify([item], out bool bow, out bool melee, out bool shield);
        Assert.True(bow && !melee && !shield);
    }
}
