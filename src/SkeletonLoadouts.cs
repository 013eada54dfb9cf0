/*
 * Steers the gear of newly summoned skeletons toward a team made of configured slots, each sword
 * and shield, bow or any. When a new owned skeleton appears, Apply uses ChooseForTeam to see which
 * slots the living skeletons already fill and picks the first free one. It then rerolls the
 * creature's item seed until its default items fit that loadout. GetTeamTarget and FillSlots also
 * back DescribeTeam, which reports filled and allowed slots per type.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SkeletonCommander;

internal static class SkeletonLoadouts
{
    // Only skeletons spawned within this many seconds get their gear rerolled.
    private const double NewSpawnSeconds = 5.0;
    /// <summary>
    /// Apply tries at most 199 new seeds, since attempt counts from 1 up to below this value.
    /// </summary>
    private const int MaxAttempts = 200;

    /// <summary>
    /// Set during rerolling, so that a nested call to Apply while items are being given returns at
    /// once.
    /// </summary>
    private static bool _rerolling;

    private static readonly AccessTools.FieldRef<Humanoid, int> Seed =
        AccessTools.FieldRefAccess<Humanoid, int>("m_seed");

    // Rerolls the seed of a new skeleton until its default items match the loadout its team slot asks for.
    public static void Apply(Humanoid humanoid)
    {
        if (_rerolling || !SkeletonCommanderPlugin.TeamEnabled.Value || !SummonedSkeletons.IsSummonedSkeleton(humanoid))
            return;

        var nview = humanoid.GetComponent<ZNetView>();
        var baseAI = humanoid.GetBaseAI();
        // Only the owner of the network object rerolls, and only within NewSpawnSeconds of
        // spawning, so older skeletons keep their gear.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || baseAI == null ||
            baseAI.GetTimeSinceSpawned().TotalSeconds > NewSpawnSeconds)
            return;

        // The ZDO's max-instance value limits how many team slots count.
        var loadout = ChooseForTeam(humanoid, nview.GetZDO().GetInt(ZDOVars.s_maxInstances));
        if (loadout == SkeletonLoadout.Random)
            return;

        var baseSeed = Seed(humanoid);
        var inventory = humanoid.GetInventory();

        _rerolling = true;
        try
        {
            // The current items are checked before each reroll, so a skeleton that already matches
            // is left unchanged.
            for (var attempt = 1; attempt < MaxAttempts && !Matches(loadout, inventory.GetAllItems()); attempt++)
            {
                // Seeds step by 7919 from the original and wrap on overflow; attempt 3 gives
                // baseSeed + 23757. A result of zero is skipped.
                var seed = unchecked(baseSeed + attempt * 7919);
                if (seed == 0)
                    continue;

                humanoid.UnequipAllItems();
                inventory.RemoveAll();
                Seed(humanoid) = seed;
                // The seed is written to both the component field and the ZDO before
                // GiveDefaultItems runs.
                nview.GetZDO().Set(ZDOVars.s_seed, seed);
                humanoid.GiveDefaultItems();
            }
        }
        finally
        {
            _rerolling = false;
        }
    }

    private static bool Matches(SkeletonLoadout loadout, List<ItemDrop.ItemData> items)
    {
        SummonedSkeletons.Classify(items, out var hasBow, out var hasSword, out var hasShield);
        // A bow loadout only needs a bow; sword and shield needs both of those and no bow.
        return loadout == SkeletonLoadout.Bow ? hasBow : !hasBow && hasSword && hasShield;
    }

    // Fill the configured slots with the living skeletons, and give this new one the first free slot,
    // or the first slot when none is free.
    private static SkeletonLoadout ChooseForTeam(Humanoid newSkeleton, int maxInstances)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return SkeletonLoadout.Random;

        var skeletons = new List<Character>();
        SummonedSkeletons.FindOwned(player, skeletons);
        // The new skeleton is removed so that it does not count as filling a slot itself.
        skeletons.Remove(newSkeleton);

        var target = GetTeamTarget(maxInstances);
        var filled = FillSlots(target, skeletons);

        var free = filled.IndexOf(false);
        // Example: slots [sword & shield, bow, bow] with one living bow skeleton fill index 1, so
        // index 0 is free and the new skeleton gets sword and shield. With every slot filled it
        // gets target[0].
        return free < 0 ? target[0] : target[free];
    }

    // With a limit, only the first maxInstances slots are kept.
    public static List<SkeletonLoadout> GetTeamTarget(int maxInstances)
    {
        var all = SkeletonCommanderPlugin.TeamSlots.Select(slot => ToLoadout(slot.Value));
        // Example: four slots and maxInstances 2 give the first two slots; a value of 0 or less
        // keeps all of them.
        return (maxInstances > 0 ? all.Take(maxInstances) : all).ToList();
    }

    // Marks the filled slots; skeletons do not fill the same existing slot twice.
    private static List<bool> FillSlots(List<SkeletonLoadout> target, List<Character> skeletons)
    {
        var filled = target.Select(_ => false).ToList();
        var extra = new List<SkeletonLoadout>();

        foreach (var type in skeletons.Select(SummonedSkeletons.GetLoadout))
        {
            // Skeletons with a Random loadout skip this typed pass and always go to extra.
            var slot = type == SkeletonLoadout.Random ? -1 : FindSlot(target, filled, type);
            if (slot >= 0)
                filled[slot] = true;
            else
                extra.Add(type);
        }

        // Skeletons that do not fit a slot of their own type fill the remaining "any" slots.
        foreach (var _ in extra)
        {
            // Example: with slots [bow, any] and two bow skeletons, the first fills index 0 and
            // the second goes to extra and fills index 1.
            var slot = FindSlot(target, filled, SkeletonLoadout.Random);
            if (slot >= 0)
                filled[slot] = true;
        }

        return filled;
    }

    private static int FindSlot(List<SkeletonLoadout> target, List<bool> filled, SkeletonLoadout type)
    {
        for (var i = 0; i < target.Count; i++)
        {
            if (!filled[i] && target[i] == type)
                return i;
        }

        return -1;
    }

    private static SkeletonLoadout ToLoadout(TeamSlot slot) => slot switch
    {
        TeamSlot.SwordAndShield => SkeletonLoadout.SwordAndShield,
        TeamSlot.Bow => SkeletonLoadout.Bow,
        _ => SkeletonLoadout.Random,
    };

    public static string DescribeTeam(List<Character> skeletons)
    {
        // The limit is read from the first skeleton. With no skeletons it is 0, so all configured
        // slots are shown.
        var maxInstances = skeletons.Count > 0 ? SummonedSkeletons.GetMaxInstances(skeletons[0]) : 0;
        var target = GetTeamTarget(maxInstances);
        var filled = FillSlots(target, skeletons);

        var types = new[] { SkeletonLoadout.SwordAndShield, SkeletonLoadout.Bow, SkeletonLoadout.Random };
        // Types with no slot are left out, giving for example "Team: sword & shield 1/2 · any
        // 0/1".
        var parts = types
            .Select(type => (
                type,
                count: Enumerable.Range(0, target.Count).Count(i => target[i] == type && filled[i]),
                allowed: target.Count(t => t == type)
            ))
            .Where(entry => entry.allowed > 0)
            .Select(entry => $"{DescribeSlot(entry.type)} {entry.count}/{entry.allowed}");

        return "Team: " + string.Join(" · ", parts);
    }

    private static string DescribeSlot(SkeletonLoadout type) => type switch
    {
        SkeletonLoadout.SwordAndShield => "sword & shield",
        SkeletonLoadout.Bow => "bow",
        _ => "any",
    };
}
