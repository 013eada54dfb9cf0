/*
 * Scripts the example host through summons, shields, hits and typed sk commands, hover and Alt
 * hotkeys, and checks the console, centre and chat lines it prints, which ZInput buttons the
 * hotkeys block, and the hover hints on owned skeletons.
 */
using UnityEngine;
using Xunit;

namespace SkeletonCommander.Tests;

public class CommandTests : HostTest
{
    [Fact]
    public void SkListsEachSkeletonAndUnknownVerbsGetTheUsage()
    {
        // Only the second summon gets the 50-point shield for 20 s, so after wait 1 the list shows
        // 19 s left on that one line.
        string output = Run("summon 2", "shield 2 50 20", "wait 1", "type sk", "type sk bogus");

        Assert.Contains("[Console] Your skeletons: 2", output);
        // Newest first: #2's bow comes before #1's sword & shield, and only #2 has a shield.
        Assert.Contains("[Console]   #1  Skeleton · bow · <color=#4CE64C>HP <mspace=0.55em>100/100</mspace></color> · <mspace=0.55em>  2</mspace> m · <color=#73BFFF>shield 50/50 (19 s)</color> · following", output);
        Assert.Contains("[Console]   #2  Skeleton · sword & shield · <color=#4CE64C>HP <mspace=0.55em>100/100</mspace></color> · <mspace=0.55em>  2</mspace> m · following", output);
        // A verb sk does not know prints this usage line.
        Assert.Contains("[Console] Usage: sk [list|follow|stay|dismiss]", output);
    }

    [Fact]
    public void SkOrdersEveryOwnedSkeletonAndTogglesOnlyThoseInTheOtherState()
    {
        // This leaves one skeleton staying and one following again, so sk follow meets both
        // states.
        Run("summon 2", "wait 1", "type sk stay", "wait 1", "hover 1", "press LeftAlt+F", "hover none");

        string output = Run("type sk follow", "wait 1", "type sk list", "type sk dismiss", "wait 1", "type sk list");

        Assert.Contains("[Console] Skeletons following you: 2", output);
        // Splitting on the marker gives one more piece than there are matches, so this checks that
        // exactly two list lines read following.
        Assert.Equal(2, output.Split("· following").Length - 1);
        Assert.Contains("[Console] Skeletons dismissed: 2", output);
        Assert.Contains("[Console] Your skeletons: 0", output);
    }

    [Fact]
    public void HotkeysActOnTheHoveredSkeletonOrAllAndNotWhileChatIsOpen()
    {
        Run("summon 2", "wait 1");

        Assert.Contains("[Center] Skeletons staying: 2", Run("press LeftAlt+G"));
        Assert.Contains("[Center] Skeleton is following you", Run("hover 1", "press LeftAlt+F"));
        Assert.Contains("[Center] Dismissed: Skeleton", Run("hover 2", "press LeftAlt+H"));
        // The whole run must print nothing, so the open chat swallows LeftAlt+G and the wait adds
        // no output of its own.
        Assert.Empty(Run("hover none", "chat open", "press LeftAlt+G", "chat close", "wait 11"));
        // Only one skeleton is left after LeftAlt+H dismissed one, and LeftAlt+J prints the list
        // to chat and shows it.
        string list = Run("press LeftAlt+J", "show");
        Assert.Contains("[Chat] Your skeletons: 1", list);
        Assert.Contains("Chat: shown", list);
    }

    [Fact]
    public void HeldHotkeysBlockOnlyTheGameButtonsOnTheirMainKey()
    {
        // LeftAlt+F suppresses the game's GPower on F, plain F still fires it, and LeftAlt+E,
        // bound to no hotkey by default, leaves Use alone.
        Assert.DoesNotContain("button GPower", Run("press LeftAlt+F"));
        Assert.Contains("button GPower", Run("press F"));
        Assert.Contains("button Use", Run("press LeftAlt+E"));

        // Holding the keys across whole frames checks the held and released reads, not just a
        // single press.
        ZInput.instance.SetHeldKeys([KeyCode.LeftAlt, KeyCode.F]);
        Engine.RunFrame(0.1f);
        Assert.False(ZInput.GetButton("GPower"));
        // The key itself still reads as held.
        Assert.True(ZInput.GetKey(KeyCode.F));
        Assert.False(HotkeyInputBlocker.IsBlocked("NoSuchButton"));
        ZInput.instance.SetHeldKeys([KeyCode.LeftAlt]);
        Engine.RunFrame(0.1f);
        // Letting go of F while the chord was blocked reports no button release either.
        Assert.False(ZInput.GetButtonUp("GPower"));
    }

    [Fact]
    public void HoverHintsListTheSetHotkeysOnOwnedSkeletonsOnly()
    {
        // Unbinding Dismiss drops its line, so the hint lists only Follow and Stay.
        Cfg("[Hotkeys]\nDismiss = None\n");
        Run("summon 2");
        // #2 follows another player and carries their owner key, so it is not ours.
        ZDO zdo = Skeletons[1].GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_follow, "Player2");
        zdo.Set("SkeletonTracker_owner", 2L);

        string owned = Run("wait 1", "hover 1", "show");
        string other = Run("hover 2", "show");

        Assert.Contains("Hover: Skeleton\n[LeftAlt + F] Follow\n[LeftAlt + G] Stay\nChat:", owned);
        Assert.Contains("Hover: Skeleton\nChat:", other);
    }
}
