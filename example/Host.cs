using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SelroTra.GTFOKillFeed;
using UnityEngine;

namespace KillFeed.Example;

/// <summary>
/// Does the host's part and no more: the folders BepInEx gives a plugin, the plugin's creation and
/// Load, and the engine's frame loop (time, Update, then OnGUI with a Repaint event).
/// </summary>
public sealed class Host
{
    public const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// The least wall-clock time a frame takes. An engine frame takes real time, and the plugin's
    /// icon files are read on worker threads between frames.
    /// </summary>
    public static readonly TimeSpan RealFrameTime = TimeSpan.FromMilliseconds(2);
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public string ConfigPath { get; }
    public string IconDirectory { get; }
    public Plugin Plugin { get; }
    /// <summary>What IMGUI drew in the last frame, with the game's own indicators since the frame before.</summary>
    public List<string> LastDraws { get; private set; } = new();

    public Host(string root)
    {
        string configDir = Path.Combine(Path.GetFullPath(root), "BepInEx", "config");
        Directory.CreateDirectory(configDir);
        ConfigPath = Path.Combine(configDir, "SelroTra.GTFOKillFeed.cfg");
        // The plugin assembly sits in the plugin folder with Assets/icons next to it.
        IconDirectory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Assets", "icons");
        BasePlugin.ConfigDirectory = configDir;
        // BepInEx loads every plugin in the folder, the optional EMP mod among them.
        Assembly.Load("Inas07.EOSExt.EMP");
        Plugin = new Plugin();
        Plugin.Attach(new ConfigFile(ConfigPath, false), new ManualLogSource("KillFeed"));
    }

    public void Load() => Plugin.Load();

    public void Unload() => Plugin.Unload();

    /// <summary>One engine frame: the clocks advance, the game moves, then Update and OnGUI run on every component.</summary>
    public void Frame()
    {
        while (_clock.Elapsed < RealFrameTime) Thread.Sleep(1);
        _clock.Restart();
        Time.Advance(FrameSeconds);
        Stubs.World.Step(FrameSeconds);
        var components = BasePlugin.Components.ToArray();
        foreach (var component in components) Call(component, "Update");
        Event.current = new Event { type = EventType.Repaint };
        foreach (var component in components) Call(component, "OnGUI");
        Input.EndFrame();
        lock (Stubs.Trace.Draws)
        {
            LastDraws = Stubs.Trace.Draws.ToList();
            Stubs.Trace.Draws.Clear();
        }
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    private static void Call(MonoBehaviour component, string message)
    {
        if (component == null || !component.enabled) return;
        component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}
