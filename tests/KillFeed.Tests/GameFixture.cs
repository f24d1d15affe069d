using System.Globalization;
using System.Text.RegularExpressions;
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
        // The plugin reads its icon files on the thread pool. The pool starts with one thread a core and
        // the test runner keeps some busy: without more, a load can wait most of a second for a thread.
        ThreadPool.SetMinThreads(8, 8);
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
        Play("level leave", "defaults", "master on", "reset", "wait 2");
        Trace.Clear();
        BepInEx.Logging.ManualLogSource.Lines.Clear();
        Play("level enter");
    }

    /// <summary>Runs script lines, as the example's script does.</summary>
    protected void Play(params string[] lines) => Script.Run(lines);

    protected IReadOnlyList<string> Log => BepInEx.Logging.ManualLogSource.Lines;

    protected IEnumerable<string> Drawn => Host.LastDraws;

    protected IEnumerable<string> Labels => Host.LastDraws.Where(l => l.StartsWith("label "));

    /// <summary>
    /// Runs frames until ready holds, at most maxFrames of them; says whether it holds. Each frame takes
    /// Host.RealFrameTime of wall-clock time at least, so the icon files the plugin reads on the thread pool land.
    /// </summary>
    protected bool Until(Func<bool> ready, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !ready(); i++) Host.Frame();
        return ready();
    }

    /// <summary>The labels drawn with exactly this text.</summary>
    protected IEnumerable<string> LabelsOf(string text) => Labels.Where(l => Text(l) == text);

    /// <summary>The text of a drawn label line.</summary>
    protected static string Text(string line) => Regex.Match(line, "^label \"([^\"]*)\"").Groups[1].Value;

    /// <summary>What a drawn line holds in key=(...), e.g. "860,436.4,200,5" for its rect.</summary>
    protected static string Inside(string line, string key)
    {
        int at = line.IndexOf(key + "=(") + key.Length + 2;
        return line[at..line.IndexOf(')', at)];
    }

    /// <summary>A drawn line's rect: x, y, width, height.</summary>
    protected static float[] Rect(string line) => Floats(Inside(line, "rect"));

    /// <summary>A drawn line's colour: r, g, b, a.</summary>
    protected static float[] Color(string line) => Floats(Inside(line, "color"));

    /// <summary>A drawn label's font size.</summary>
    protected static float Size(string line) => float.Parse(Regex.Match(line, @"size=(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);

    private static float[] Floats(string list) => list.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
}
