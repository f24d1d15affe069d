using System.Diagnostics;
using Xunit;

namespace KillFeed.Tests;

/// <summary>
/// A start on an install that already has a .cfg: the built example runs in its own process on a work
/// folder holding an old .cfg, so the plugin's Load reads it as it does when BepInEx keeps the file.
/// </summary>
public sealed class UpgradeStartTests
{
    private const string Striker = "spawn a Striker health=100 at=0,0,10 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6";

    [Fact]
    public void OldHitSoundKeysAreMigratedAtLoadAndAKillPlaysTheirCues()
    {
        string output = RunExample("[HitSound]\nEnabled = true\nVolume = 0.4\nStyle = BF1\n",
            "master on", "level enter", Striker, "aim a", "shoot a body 500", "wait 5", "sounds");
        Assert.Contains("[HITSOUND] config migration: mode=LegacyPresent;fileExisted=True;legacyKeys=True;channelKeys=False", output);
        Assert.Contains("[HITSOUND] effective: master=True;gain=0.5;hit=True@0.4;kill=True@0.4", output);
        // hit-bf1-hit.wav and hit-bf1-kill-minor.wav, named by their lengths.
        Assert.Contains("samples=4900 ", output);
        Assert.Contains("samples=5500 ", output);
    }

    [Fact]
    public void LoadLogsItsReceiptsAndTheLegacyKillView()
    {
        string output = RunExample("[KillIcon]\nDisplay = Head\n", "wait 1");
        Assert.Contains("[INJECT] class-injection summary: KillHud=True;CorpseVisualLease=True;HitMarkerHud=True", output);
        Assert.Contains("KillFeed 1.2.36 loaded;", output);
        Assert.Contains("[DIAG] patch EnemyAgent.OnTakeDamage:", output);
        Assert.Contains("[KILLVIEW] head=True;card=False;mode=Legacy", output);
        Assert.Contains("[HITMARKER] hit=True;kill=True", output);
        Assert.Contains("[CORPSE] switches: effects=True", output);
    }

    /// <summary>Runs the built example on a fresh work folder whose .cfg holds cfg; returns what it printed.</summary>
    private static string RunExample(string cfg, params string[] script)
    {
        string root = Path.Combine(Path.GetTempPath(), "killfeed-upgrade-" + Guid.NewGuid().ToString("N"));
        string configDir = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(configDir);
        File.WriteAllText(Path.Combine(configDir, "SelroTra.GTFOKillFeed.cfg"), cfg);
        string scriptPath = Path.Combine(root, "script.txt");
        File.WriteAllLines(scriptPath, script);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in new[] { "KillFeed.Example.dll", scriptPath, root }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(root, true);
        Assert.True(process.ExitCode == 0, error.Result);
        return output;
    }
}
