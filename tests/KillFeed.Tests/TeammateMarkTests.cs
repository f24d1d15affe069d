/*
 * Checks the marks drawn over downed teammates. Scripted Play commands place and down teammates,
 * and Marks collects every drawn texture, which are all marks while the counter is off. The tests
 * cover which teammates get a mark, its icon and custom PNG, distance and EMP hiding, and capped
 * logging. The last tests call TeammateMarkPolicy and TeammateMarkLedger directly for icon
 * parsing, custom path rules, font sizing, the EMP rule and how long an unseen entry is kept.
 */
using EOSExt.EMP.Impl.Handlers;
using SelroTra.GTFOKillFeed;
using Xunit;

namespace KillFeed.Tests;

public sealed class TeammateMarkTests : GameTest
{
    // bob stands 8 m ahead (the reference distance: 30 px), rob the bot 10 m ahead and 2 m right.
    private const string Bob = "rect=(945,492.5,30,30)";
    private const string Rob = "rect=(1134.1,500,26,26)";

    public TeammateMarkTests(GameFixture fixture) : base(fixture)
    {
        // The kill counter's icons are textures too; off, every texture drawn is a mark.
        Plugin.KillCounterEnabled.Value = false;
    }

    private List<string> Marks => Drawn.Where(l => l.StartsWith("texture ")).ToList();

    /// <summary>
    /// Takes the second token of the only drawn mark, for example 64x64#n, which carries size and
    /// texture id; it fails unless exactly one mark is drawn.
    /// </summary>
    private string Texture => Assert.Single(Marks).Split(' ')[1];

    [Fact]
    public void DownedHumanAndBotAreMarkedAndARevivedOneLosesIt()
    {
        Play("teammate bob at=0,0,8", "teammate rob bot at=2,0,10", "down bob", "down rob");
        // Both the human and the bot get a mark.
        Until(() => Marks.Count == 2);
        Assert.Contains(Marks, l => l.Contains(Bob));
        Assert.Contains(Marks, l => l.Contains(Rob));
        // With mark logging left unset, no TEAMMARK line is written.
        Assert.DoesNotContain(Log, l => l.Contains("[TEAMMARK]"));
        Play("revive bob", "wait 45");
        // After the revive, only rob's mark remains.
        Assert.Contains(Rob, Assert.Single(Marks));
    }

    [Fact]
    public void DownedLocalPlayerGetsNoMark()
    {
        // The local head is right over the camera and would not be drawn anyway: the log shows it never enters.
        Plugin.TeammateMarkLogMarks.Value = true;
        // The command down me downs the local player.
        Play("teammate bob at=0,0,8", "down me", "wait 45");
        Assert.Empty(Marks);
        Assert.DoesNotContain(Log, l => l.Contains("[TEAMMARK] roster-downed;"));
    }

    [Fact]
    public void IconSettingChangesTheTexture()
    {
        Play("teammate bob at=0,0,8", "down bob");
        Until(() => Marks.Count == 1);
        string cai = Texture;
        Plugin.TeammateMarkIcon.Value = "Sha";
        // The new icon must give a different texture id at the same 64x64 size.
        Until(() => Marks.Count == 1 && Texture != cai);
        Assert.StartsWith("64x64#", Texture);
        Assert.NotEqual(cai, Texture);
    }

    [Fact]
    public void CustomPngReplacesTheIconAndAMissingOneKeepsTheBundled()
    {
        try
        {
            // Writes a 48 px PNG into Host.IconDirectory; the finally block deletes it so no other
            // test picks it up.
            Play("icon marks-test.png 48", "teammate bob at=0,0,8", "down bob");
            Until(() => Marks.Count == 1);
            string bundled = Texture;
            Plugin.TeammateMarkCustomIcon.Value = "marks-test.png";
            Until(() => Marks.Count == 1 && Texture != bundled);
            Assert.StartsWith("48x48#", Texture);
            // The custom image keeps bob's rect, because the mark's size comes from distance and
            // not from the image.
            Assert.Contains(Bob, Marks[0]);
            Plugin.TeammateMarkCustomIcon.Value = "marks-missing.png";
            Play("wait 45");
            // A missing custom file falls back to the same bundled texture.
            Assert.Equal(bundled, Texture);
        }
        finally { File.Delete(Path.Combine(Host.IconDirectory, "marks-test.png")); }
    }

    [Fact]
    public void TeammatePastMaxDistanceGetsNoMark()
    {
        Plugin.TeammateMarkMaxDistance.Value = 20f;
        // far stands at 30 m, past the 20 m cap, so only bob is marked.
        Play("teammate bob at=0,0,8", "teammate far at=0,0,30", "down bob", "down far");
        Until(() => Marks.Count > 0);
        Assert.Contains(Bob, Assert.Single(Marks));
    }

    [Fact]
    public void EmpHidesTheMarksOnlyWithHideDuringEmp()
    {
        // The finally block turns EMP off again, so a failing assertion cannot leave it on for
        // other tests.
        try
        {
            Play("teammate bob at=0,0,8", "down bob", "emp on");
            Until(() => Marks.Count > 0);
            // EMP alone does not hide the mark.
            Assert.Single(Marks);
            Plugin.TeammateMarkHideDuringEmp.Value = true;
            Play("wait 45");
            Assert.Empty(Marks);
            Play("emp off", "wait 45");
            Assert.Contains(Bob, Assert.Single(Marks));
        }
        finally { EMPPlayerHudHandler.SetEMP(false); }
    }

    [Fact]
    public void LogMarksLogsAnchorsAndRosterChangesWithinTheirCap()
    {
        Plugin.TeammateMarkLogMarks.Value = true;
        // Nine teammates are downed here.
        for (int i = 0; i < 9; i++) Play($"teammate t{i} at={i},0,8", $"down t{i}");
        Play("wait 45");
        // t0 stands at x 0, so its head-bone anchor sits 1.75 up, at 0,1.75,8.
        Assert.Contains(Log, l => l.Contains("[TEAMMARK] anchor;") && l.Contains(";bot=False;source=head-bone;point=0.00,1.75,8.00;clearance=0.05"));
        // Only eight roster-downed lines appear for nine downs, so the log stops at its cap.
        Assert.Equal(8, Log.Count(l => l.Contains("[TEAMMARK] roster-downed;")));
        Play("revive t0", "wait 45");
        // Reviving t0 logs it leaving the roster.
        Assert.Contains(Log, l => l.Contains("[TEAMMARK] roster-left;key="));
    }

    [Fact]
    public void ParseIconTakesGlyphsNamesAndExactDigits()
    {
        Assert.Equal(TeammateMarkIcon.Ruo, TeammateMarkPolicy.ParseIcon("鶸"));
        Assert.Equal(TeammateMarkIcon.Sha, TeammateMarkPolicy.ParseIcon("杀"));
        // Names match with case and surrounding spaces ignored.
        Assert.Equal(TeammateMarkIcon.Si, TeammateMarkPolicy.ParseIcon(" DEATH "));
        Assert.Equal(TeammateMarkIcon.Ruo, TeammateMarkPolicy.ParseIcon("Weak"));
        Assert.Equal(TeammateMarkIcon.Sha, TeammateMarkPolicy.ParseIcon("sha1"));
        Assert.Equal(TeammateMarkIcon.Sha, TeammateMarkPolicy.ParseIcon("kill"));
        // 3 gives Si, while 04, blank input and unknown words all give Cai.
        Assert.Equal(TeammateMarkIcon.Si, TeammateMarkPolicy.ParseIcon("3"));
        Assert.Equal(TeammateMarkIcon.Cai, TeammateMarkPolicy.ParseIcon("04"));
        Assert.Equal(TeammateMarkIcon.Cai, TeammateMarkPolicy.ParseIcon("  "));
        Assert.Equal(TeammateMarkIcon.Cai, TeammateMarkPolicy.ParseIcon("skull"));
    }

    [Fact]
    public void CustomProbePathRefusesNetworkPathsAndResolvesRelativeOnes()
    {
        // UNC paths and, after trimming, paths starting with // are refused. Absolute paths are
        // kept after trimming, and relative ones are resolved against the icon folder, so ../pics
        // from /icons gives /pics.
        Assert.Null(TeammateMarkPolicy.CustomProbePath(@"\\server\share\mark.png", "/icons"));
        Assert.Null(TeammateMarkPolicy.CustomProbePath("  //server/mark.png", "/icons"));
        Assert.Equal("/pics/mark.png", TeammateMarkPolicy.CustomProbePath(" /pics/mark.png ", "/icons"));
        Assert.Equal("/pics/mark.png", TeammateMarkPolicy.CustomProbePath("../pics/mark.png", "/icons"));
        // A relative path with no folder to resolve against gives null, and so does a blank path.
        Assert.Null(TeammateMarkPolicy.CustomProbePath("mark.png", null));
        Assert.Null(TeammateMarkPolicy.CustomProbePath(" ", "/icons"));
    }

    [Fact]
    public void FontPixelsClampsToMinMaxAndTheScreenCap()
    {
        // Reference 30 px at the 8 m reference, 1.35x nearer, the min further, min over a low max.
        Assert.Equal(30, TeammateMarkPolicy.FontPixels(30f, 8f, 8f, 1080, 26f, 42f));
        Assert.Equal(41, TeammateMarkPolicy.FontPixels(30f, 1f, 8f, 1080, 26f, 42f));
        Assert.Equal(26, TeammateMarkPolicy.FontPixels(30f, 100f, 8f, 1080, 26f, 42f));
        Assert.Equal(26, TeammateMarkPolicy.FontPixels(30f, 1f, 8f, 1080, 26f, 13f));
        // A min below 13 is raised to 13, so 16.5 stands; 2160 rows scale by 1.6.
        Assert.Equal(17, TeammateMarkPolicy.FontPixels(30f, 100f, 8f, 1080, 1f, 42f));
        Assert.Equal(48, TeammateMarkPolicy.FontPixels(30f, 8f, 8f, 2160, 26f, 42f));
        // 5% of 400 rows caps below the min; 5% of 100 rows is under the floor of 8.
        Assert.Equal(20, TeammateMarkPolicy.FontPixels(30f, 8f, 8f, 400, 96f, 96f));
        Assert.Equal(8, TeammateMarkPolicy.FontPixels(30f, 8f, 8f, 100, 26f, 42f));
    }

    [Fact]
    public void EmpHidesOnlyWhenAskedBoundAndEmped()
    {
        // Hides only when all three conditions are true.
        Assert.True(TeammateMarkPolicy.ShouldHideForEmp(true, true, true));
        Assert.False(TeammateMarkPolicy.ShouldHideForEmp(false, true, true));
        Assert.False(TeammateMarkPolicy.ShouldHideForEmp(true, false, true));
        Assert.False(TeammateMarkPolicy.ShouldHideForEmp(true, true, false));
    }

    [Fact]
    public void ForgetUnseenDropsOnlyEntriesPastTheGrace()
    {
        var ledger = new TeammateMarkLedger();
        // Starts with a stale 99 in the list to show that ForgetUnseen clears the list before
        // filling it.
        var removed = new List<long> { 99 };
        ledger.MarkSeen(1, true, false, 10f);
        ledger.MarkSeen(2, true, false, 10.25f);
        // At 10.5, entry 1 was seen 0.5 earlier and is kept. At 10.6 it was seen 0.6 earlier and
        // is dropped, while entry 2, seen 0.35 earlier, stays. So the grace lies above 0.5 and at
        // most 0.6.
        Assert.Equal(0, ledger.ForgetUnseen(10.5f, removed));
        Assert.Empty(removed);
        Assert.Equal(1, ledger.ForgetUnseen(10.6f, removed));
        Assert.Equal(new long[] { 1 }, removed);
        // A time earlier than the last sighting drops nothing.
        Assert.Equal(0, ledger.ForgetUnseen(5f, removed));
        // NaN drops the remaining entry, and a null list is accepted.
        Assert.Equal(1, ledger.ForgetUnseen(float.NaN, null!));
        Assert.Equal(0, ledger.Count);
    }
}
