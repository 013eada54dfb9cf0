using System;
using System.IO;
using SkeletonCommander;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plugin keeps static state and Harmony patches are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkeletonCommander.Tests;

public class LoadTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("skeletoncommander").FullName;
    private readonly string _oldFolder = Directory.GetCurrentDirectory();
    private readonly StringWriter _output = new();
    private readonly TextWriter _oldOutput = Console.Out;

    public LoadTests()
    {
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_output);
    }

    public void Dispose()
    {
        Engine.DestroyAll();
        Console.SetOut(_oldOutput);
        Directory.SetCurrentDirectory(_oldFolder);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void LoadBindsTheCfgRegistersSkAndPatches()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText($"BepInEx/config/{SkeletonCommanderPlugin.PluginGuid}.cfg",
            "[Summon]\nDismissBeyondDistance = 500\n\n[HUD]\n# a comment\nStyle = Text\n");
        var console = new GameObject("Console").AddComponent<Terminal>();
        ZInput.instance = new ZInput();
        ZInput.instance.AddButton("Hide", Key.H);

        new GameObject("BepInEx").AddComponent<SkeletonCommanderPlugin>();

        Assert.Equal(120f, SkeletonCommanderPlugin.DismissBeyondDistance.Value);
        Assert.Equal(HudStyle.Text, SkeletonCommanderPlugin.Style.Value);
        Assert.True(SkeletonCommanderPlugin.ShowCounter.Value);
        console.TryRunCommand("sk");
        Assert.Contains("[Console] No player in the world.", _output.ToString());
        // LeftAlt+H is the Dismiss hotkey, so the patched ZInput keeps H's button from firing.
        ZInput.instance.SetHeldKeys([KeyCode.LeftAlt, KeyCode.H]);
        Engine.RunFrame(0.1f);
        Assert.False(ZInput.GetButtonDown("Hide"));
    }
}
