using BepInEx.Configuration;
using KillFeed.Example;
using Stubs;
using UnityEngine;
using Xunit;

// The plugin's state is static and its Harmony patches are process-wide, as in the game: one host
// loads it once, and the tests run one after another against it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KillFeed.Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>The host of the example, loaded once; each test starts from a fresh level with default settings.</summary>
public sealed class GameFixture
{
    public Host Host { get; }

    public GameFixture()
    {
        Host = new Host(Path.Combine(Path.GetTempPath(), "killfeed-tests-" + Environment.ProcessId));
        Host.Load();
        Host.Frame();
    }
}

[Collection("game")]
public abstract class GameTest
{
    protected readonly Host Host;
    protected readonly Script Script;

    protected GameTest(GameFixture fixture)
    {
        Host = fixture.Host;
        Script = new Script(Host, TextWriter.Null);
        World.LeaveLevel();
        foreach (ConfigEntryBase entry in Host.Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
        SNetwork.SNet.IsMaster = true;
        World.Reset();
        Host.Frames(2);
        Trace.Clear();
        BepInEx.Logging.ManualLogSource.Lines.Clear();
        World.EnterLevel();
    }

    /// <summary>Runs script lines, as the example's script does.</summary>
    protected void Play(params string[] lines) => Script.Run(lines);

    protected IReadOnlyList<string> Log => BepInEx.Logging.ManualLogSource.Lines;

    protected IEnumerable<string> Drawn => Host.LastDraws;

    protected IEnumerable<string> Labels => Host.LastDraws.Where(l => l.StartsWith("label "));
}
