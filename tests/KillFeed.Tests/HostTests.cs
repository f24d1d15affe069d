/*
 * Runs the plugin through the host and checks what it draws and logs for the user-facing features:
 * the F9 preview, the F7 hide toggle, config and icon hot reload, migration of the old kill-view
 * key, hit markers in place of the vanilla indicator, and clearing on leaving a level. Tests wait
 * with Until(IconsLoaded) before drawing checks, because icons load after start-up. Markers picks
 * marker textures by tint and size, and AssertMarkerAt projects a world point into GUI space to
 * find a marker centred on it.
 */
using System.Reflection;
using SelroTra.GTFOKillFeed;
using Stubs;
using UnityEngine;
using Xunit;

namespace KillFeed.Tests;

/// <summary>Through the host: preview, toggle, config and icon hot reload, kill-view migration, hit markers, level reset.</summary>
public sealed class HostTests : GameTest
{
    /// <summary>
    /// A 200-health Striker with one limb of each hit kind: chest, head weakspot and armored plate.
    /// </summary>
    private const string Striker = "spawn a Striker health=200 at=0,0,10 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6 limb=plate:armor:Stomach:0.4";
    /// <summary>
    /// Marker tints per hit kind plus the kill tint, matched as colour prefixes.
    /// </summary>
    private const string Normal = "1,1,1", Weakspot = "1,0.549,0", Armor = "0.286,0.678,0.788", Kill = "0.725,0.157,0.157";

    public HostTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void F9PreviewDrawsTwoCardsNineHeadIconsAndThreeNumbers()
    {
        Plugin.KillIconHeadEnabled.Value = true;
        Until(IconsLoaded);
        Play("key F9", "wait 10");
        Assert.Contains(Labels, l => l.Contains("小白"));
        Assert.Contains(Labels, l => l.Contains("大壮"));
        // Head icons at the configured opacity 0.5; the cards' icons are opaque.
        Assert.Equal(9, Drawn.Count(l => l.StartsWith("texture ") && l.Contains(",46,46) color=(1,1,1,0.")));
        // Number labels are matched with their quotes, so each must be a whole label.
        foreach (string number in new[] { "\"[6.75]\"", "\"24.35\"", "\"81.2!\"" }) Assert.Contains(Labels, l => l.Contains(number));
    }

    [Fact]
    public void F7HidesCardsNumbersBarAndCounterButNotHitMarkers()
    {
        Until(IconsLoaded);
        Play(Striker, "aim a", "wait 2");
        Assert.Contains(Labels, l => l.Contains("\"Striker\""));
        try
        {
            // While hidden, a head hit and a kill still leave one weakspot and one kill marker,
            // but no label, bar strip or counter icon at (222, 1014).
            Play("key F7", "wait 1", "shoot a head 20", "shoot a body 500", "wait 1");
            Assert.DoesNotContain(Drawn, l => l.StartsWith("label ") || l.Contains("whiteTexture") || l.Contains("rect=(222,1014"));
            Assert.Single(Markers(Weakspot));
            Assert.Single(Markers(Kill));
        }
        finally { Play("key F7", "wait 1"); }
        // The kill made while hidden is shown again with the rest.
        Assert.Contains(Labels, l => l.Contains("200 HP"));
    }

    [Fact]
    public void ConfigHotReloadAppliesAValueWrittenToTheFile()
    {
        // cfg writes the value into the file; 60 frames leave time for the reload before F9
        // redraws the preview in English.
        Play("cfg General Language en", "wait 60", "key F9", "wait 1");
        Assert.Equal("en", Plugin.Language.Value);
        Assert.Contains(Log, l => l.Contains("[CONFIG] reloaded SelroTra.GTFOKillFeed.cfg from disk."));
        Assert.Contains(Labels, l => l.Contains("WEAKPOINT KILL"));
    }

    [Fact]
    public void LegacyDisplayKeyInAnOldCfgTurnsTheHeadIconOnAndTheCardOff()
    {
        // The file as an install before the split switches wrote it: only KillIcon/Display.
        var old = new List<string>();
        // Tracks the current section header so each key is judged by the section it sits in.
        string section = "";
        foreach (string line in File.ReadAllLines(Host.ConfigPath))
        {
            if (line.StartsWith('[')) section = line;
            string key = line.Split('=')[0].Trim();
            // Drops the keys the split switches added, and the next line rewrites KillIcon/Display
            // as Head.
            if (section == "[KillIcon]" && key is "HeadEnabled" or "ViewMode" || section == "[Card]" && key == "Enabled") continue;
            old.Add(section == "[KillIcon]" && key == "Display" ? "Display = Head" : line);
        }
        File.WriteAllLines(Host.ConfigPath, old);
        Until(IconsLoaded);
        Play("wait 60");
        // The migration log shows the old key turning the head icon on and the card off.
        Assert.Contains(Log, l => l.Contains("[KILLVIEW] head=True;card=False;mode=Legacy;modeToken=Legacy:Head;headSource=Legacy;cardSource=Legacy;legacyKey=True;legacyDisplay=Head"));
        Play(Striker, "shoot a head 500", "wait 10");
        // One head icon at partial opacity and no card label.
        Assert.Single(Drawn, l => l.StartsWith("texture ") && l.Contains(",46,46) color=(1,1,1,0."));
        Assert.DoesNotContain(Labels, l => l.Contains("HP"));
    }

    [Fact]
    public void HitMarkersAreDrawnWhereTheGameReportedEachHitInsteadOfTheVanillaIndicator()
    {
        Until(IconsLoaded);
        Play(Striker, "shoot a body 5", "shoot a head 5", "shoot a plate 5", "wait 1");
        var limbs = World.Enemies[0].Damage.DamageLimbs;
        // Each limb's marker is centred on the screen point of that limb.
        AssertMarkerAt(Normal, limbs[0].transform.position);
        AssertMarkerAt(Weakspot, limbs[1].transform.position);
        AssertMarkerAt(Armor, limbs[2].transform.position);
        // No vanilla indicator is drawn while the markers take its place.
        Assert.DoesNotContain(Drawn, l => l.StartsWith("vanilla"));
        Play("shoot a head 500", "wait 1");
        AssertMarkerAt(Kill, limbs[1].transform.position);
        Assert.DoesNotContain(Drawn, l => l.StartsWith("vanilla"));
    }

    [Fact]
    public void VanillaIndicatorStaysForAFriendlyHitAndWhenTheIconIsNotLoaded()
    {
        Until(IconsLoaded);
        Play(Striker, "aim a", "wait 1");
        // A direct indicator call that the trace reports as friendly stays with the vanilla
        // indicator, with no marker drawn.
        GuiManager.CrosshairLayer!.ShowHitIndicator(World.Enemies[0].Damage.DamageLimbs[0].transform.position, false, true, false);
        Play("wait 1");
        Assert.Contains(Drawn, l => l.StartsWith("vanilla hit indicator") && l.Contains("friendly=True"));
        Assert.Empty(Markers(Normal));
        // A HUD whose icons have not landed yet, as in the first frames after Load.
        var loaded = HitMarkerHud.Instance;
        var fresh = new GameObject("fresh");
        // A new HUD has none of its icons yet; finally puts the loaded one back.
        HitMarkerHud.Instance = fresh.AddComponent<HitMarkerHud>();
        try { Play("shoot a body 5", "wait 1"); }
        finally
        {
            HitMarkerHud.Instance = loaded;
            UnityEngine.Object.Destroy(fresh);
        }
        // Without icons the hit falls back to the vanilla indicator.
        Assert.Contains(Drawn, l => l.StartsWith("vanilla hit indicator") && l.Contains("friendly=False"));
    }

    [Fact]
    public void AnIconFileReplacedOnDiskIsDrawnAnew()
    {
        Until(IconsLoaded);
        string path = Path.Combine(Host.IconDirectory, "kill-normal.png");
        byte[] original = File.ReadAllBytes(path);
        // The counter's kill icon is drawn at (222, 1014), and its texture line carries the pixel
        // size.
        Func<string, bool> counterIcon = size => Drawn.Any(l => l.StartsWith("texture " + size + "#") && l.Contains("rect=(222,1014,"));
        Assert.True(counterIcon("64x64"));
        try
        {
            // icon writes a 32 px image over kill-normal.png; Until waits for the new size to be
            // drawn.
            Play("icon kill-normal.png 32");
            Assert.True(Until(() => counterIcon("32x32")));
        }
        finally
        {
            // Writes the saved bytes back and waits for the 64 px icon so later tests see it.
            File.WriteAllBytes(path, original);
            Until(() => counterIcon("64x64"));
        }
    }

    [Fact]
    public void LeavingTheLevelClearsCountsCardsNumbersIconsAndMarkers()
    {
        Plugin.KillIconHeadEnabled.Value = true;
        Until(IconsLoaded);
        // Before leaving: a kill card, a damage number, the counter at 1 and a kill marker.
        Play(Striker, "shoot a head 20", "shoot a body 500", "wait 5");
        Assert.Contains(Labels, l => l.Contains("200 HP"));
        Assert.Contains(Labels, l => l.Contains("label \"40!\""));
        Assert.Contains(Labels, l => l.StartsWith("label \"1\""));
        Assert.Single(Markers(Kill));
        // Leaving and entering again logs the clearing of hit markers, kill icons and the corpse
        // queue.
        Play("level leave", "level enter", "wait 1");
        foreach (string cleared in new[] { "[HITMARKER] cleared (state:Lobby)", "[KILLICON] cleared (state:Lobby)", "[CORPSE] queue=reset;reason=state:Lobby" })
            Assert.Contains(Log, l => l.Contains(cleared));
        // Only the counter is left, back at zero.
        Assert.Equal(3, Labels.Count());
        // All three counter labels read 0, and every draw line sits on the counter's row at y
        // 1014.
        Assert.All(Labels, l => Assert.StartsWith("label \"0\"", l));
        Assert.All(Drawn, l => Assert.Contains(",1014,", l));
    }

    /// <summary>
    /// Width 50 or more keeps hit markers and leaves out the 20 px counter icons and 46 px head
    /// icons.
    /// </summary>
    private IEnumerable<string> Markers(string tint) =>
        Drawn.Where(l => l.StartsWith("texture ") && l.Contains("color=(" + tint + ",") && Rect(l)[2] >= 50f);

    private void AssertMarkerAt(string tint, Vector3 world)
    {
        Vector3 screen = CameraManager.GetCurrentCamera()!.WorldToScreenPoint(world);
        Assert.Contains(Markers(tint), l =>
        {
            float[] r = Rect(l);
            // Compares rect centres; GUI y runs down from the top, so the screen y is flipped
            // against Screen.height.
            return Math.Abs(r[0] + r[2] / 2f - screen.x) < 0.5f && Math.Abs(r[1] + r[3] / 2f - (Screen.height - screen.y)) < 0.5f;
        });
    }

    /// <summary>The icons these tests draw have landed: the kill counter draws its three, the hit markers hold their four.</summary>
    private bool IconsLoaded() => Drawn.Count(l => l.StartsWith("texture ") && l.Contains(",1014,20,20)")) == 3
        && new[] { "_normal", "_weak", "_armor", "_kill" }.All(icon => typeof(HitMarkerHud).GetField(icon, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(HitMarkerHud.Instance) != null);
}
