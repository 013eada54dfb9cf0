using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using BepInEx;
using Xunit;

// The plugin keeps static state and Harmony patches are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkeletonCommander.Tests;

/// <summary>
/// Drives the plugin through the example host, as a run does, in a folder of its own and with the
/// printed output captured.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("skeletoncommander").FullName;
    private readonly string _oldFolder = Directory.GetCurrentDirectory();
    private readonly TextWriter _oldOutput = Console.Out;
    private readonly StringWriter _output = new();
    private ExampleHost? _host;

    protected HostTest()
    {
        Directory.SetCurrentDirectory(_folder);
        Directory.CreateDirectory(Paths.ConfigPath);
        Console.SetOut(_output);
    }

    protected static string CfgPath(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

    /// <summary>Writes the plugin's cfg; only before the first action, as the host loads it then.</summary>
    protected static void Cfg(string text) => File.WriteAllText(CfgPath(SkeletonCommanderPlugin.PluginGuid), text);

    /// <summary>The skeletons alive, in summon order.</summary>
    protected static List<Character> Skeletons => Character.GetAllCharacters().Where(c => c is not Player).ToList();

    /// <summary>Runs the actions and returns what they printed.</summary>
    protected string Run(params string[] lines)
    {
        _host ??= new ExampleHost();
        _output.GetStringBuilder().Clear();
        foreach (string line in lines)
            _host.Run(line);
        return _output.ToString();
    }

    public void Dispose()
    {
        _host?.Dispose();
        Console.SetOut(_oldOutput);
        Directory.SetCurrentDirectory(_oldFolder);
        Directory.Delete(_folder, true);
    }
}
