/*
 * Adds an "sk" console command that lists the local player's owned summoned skeletons or sets them
 * to follow, stay or be dismissed. Run picks a verb from the first argument. Follow, Stay and
 * Dismiss share Targets, which either wraps one given character or gathers every skeleton
 * FindOwned reports for the player, so the same methods serve both the whole group and a single
 * chosen skeleton.
 */
using System.Collections.Generic;

namespace SkeletonCommander;

internal static class SkeletonCommands
{
    private static readonly List<string> Subcommands = new() { "list", "follow", "stay", "dismiss" };

    public static void Register()
    {
        // The created command object is not stored; the four verbs in Subcommands are passed to it
        // as its options.
        new Terminal.ConsoleCommand(
            "sk",
            "[list|follow|stay|dismiss] - manage your Dead Raiser skeletons",
            Run,
            optionsFetcher: () => Subcommands
        );
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            args.Context.AddString("No player in the world.");
            return;
        }

        // args[1] is the first word after "sk". With no word the command lists, and lowercasing
        // lets "FOLLOW" match "follow".
        var verb = args.Length > 1 ? args[1].ToLowerInvariant() : "list";
        switch (verb)
        {
            case "list":
                List(args.Context, player);
                break;
            case "follow":
                args.Context.AddString(Follow(player));
                break;
            case "stay":
                args.Context.AddString(Stay(player));
                break;
            case "dismiss":
                args.Context.AddString(Dismiss(player));
                break;
            default:
                args.Context.AddString("Usage: sk [list|follow|stay|dismiss]");
                break;
        }
    }

    /// <summary>
    /// With only set, just that character is changed and the reply names it; otherwise every owned
    /// skeleton is changed and the reply gives the count, e.g. "Skeletons following you: 3".
    /// </summary>
    public static string Follow(Player player, Character? only = null)
    {
        var targets = Targets(player, only);
        foreach (var skeleton in targets)
            SummonedSkeletons.SetFollowing(skeleton, player, true);

        return only == null ? $"Skeletons following you: {targets.Count}" : $"{SummonedSkeletons.GetName(only)} is following you";
    }

    public static string Stay(Player player, Character? only = null)
    {
        var targets = Targets(player, only);
        foreach (var skeleton in targets)
            SummonedSkeletons.SetFollowing(skeleton, player, false);

        return only == null ? $"Skeletons staying: {targets.Count}" : $"{SummonedSkeletons.GetName(only)} is staying";
    }

    public static string Dismiss(Player player, Character? only = null)
    {
        var targets = Targets(player, only);
        foreach (var skeleton in targets)
            SummonedSkeletons.Dismiss(skeleton);

        return only == null ? $"Skeletons dismissed: {targets.Count}" : $"Dismissed: {SummonedSkeletons.GetName(only)}";
    }

    /// <summary>
    /// Entries are numbered from 1, so the skeleton at index 0 prints as "#1".
    /// </summary>
    public static void List(Terminal terminal, Player player)
    {
        var skeletons = Targets(player, null);
        terminal.AddString($"Your skeletons: {skeletons.Count}");
        for (var i = 0; i < skeletons.Count; i++)
            terminal.AddString($"  #{i + 1}  {SummonedSkeletons.Describe(skeletons[i], player, true, true, true, true, true, true, true)}");
    }

    private static List<Character> Targets(Player player, Character? only)
    {
        // A given character is returned on its own, without calling FindOwned.
        if (only != null)
            return new List<Character> { only };

        var skeletons = new List<Character>();
        SummonedSkeletons.FindOwned(player, skeletons);
        return skeletons;
    }
}
