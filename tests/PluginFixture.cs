using System;
using System.IO;
using BepInEx;
using Example;
using NightmareFredbear;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NightmareFredbear.Tests;

/// <summary>The loader loads a plugin once, so every test shares this one load.</summary>
public sealed class PluginFixture
{
    public readonly string LoadLog;

    public PluginFixture()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"),
            "[Spawn]\nSpawnDelaySeconds = 3\n\n[Effects]\n# Out of range: clamped to 2.\nVolume = 5\n");
        // The sounds load over the frames after Awake.
        LoadLog = Capture(() => { Host.LoadPlugin(); Host.Run(1f); });
    }

    public static string Capture(Action action)
    {
        TextWriter was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(was); }
        return log.ToString();
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
