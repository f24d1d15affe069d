using System.Text.RegularExpressions;
using SelroTra.GTFOKillFeed;
using Xunit;

namespace KillFeed.Tests;

public sealed class ShotgunAndIconPlacementTests : GameTest
{
    private const string Target = "spawn a Striker data=1 health=500 at=0,0,10 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6";
    private const string Victim = "spawn a Striker data=1 health=60 at=0,0,10 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6";

    public ShotgunAndIconPlacementTests(GameFixture fixture) : base(fixture) { }

    /// <summary>The body pass of every damage number drawn this frame (outline passes and HUD counters left out).</summary>
    private IEnumerable<string> Numbers => Labels
        .Where(l => Regex.IsMatch(Text(l), "^[0-9]+!?$") && !Inside(l, "color").StartsWith("0.035,0.04,0.045") && Size(l) >= 20)
        .Select(Text);

    /// <summary>Top edges of the head kill icons drawn this frame (cards are off in those tests, counters are 20 px).</summary>
    private IEnumerable<float> IconTops => Drawn
        .Where(l => l.StartsWith("texture ")).Select(Rect)
        .Where(r => r[2] == 46f && r[3] == 46f)
        .Select(r => r[1]);

    /// <summary>
    /// Head icons on, cards off. The tier icons load on a worker thread the first time, so the F9 preview
    /// is drawn until they show, then left to fade out.
    /// </summary>
    private void HeadIconsReady()
    {
        Plugin.KillIconHeadEnabled.Value = true;
        Plugin.KillCardEnabled.Value = false;
        Play("key F9");
        Until(() => IconTops.Any());
        Play("wait 200");
        Assert.Empty(IconTops);
    }

    // ---- through the host ----

    [Fact]
    public void PelletsOfOneShotMergeIntoOneNumberAndTwoShotsDrawTwo()
    {
        Play(Target, "aim a", "wait 2", "shotgun a 6 3", "wait 1", "shotgun a 4 2", "wait 10");
        Assert.Equal(new[] { "18", "8" }, Numbers.OrderByDescending(n => n.Length));
    }

    [Fact]
    public void MergeOffDrawsOneNumberPerPellet()
    {
        Plugin.MergeShotgunPellets.Value = false;
        Play(Target, "aim a", "wait 2", "shotgun a 5 2", "wait 2");
        Assert.Equal(Enumerable.Repeat("2", 5), Numbers);
    }

    [Fact]
    public void ShotgunNumbersOffHidesTheShotgunAndKeepsEveryRifleShot()
    {
        Plugin.ShowShotgunDamageNumbers.Value = false;
        Play(Target, "aim a", "wait 2", "shotgun a 5 2", "wait 10");
        Assert.Empty(Numbers);
        Play("rifle a 7", "wait 2");
        Assert.Equal(new[] { "7" }, Numbers);
        // A rifle that has fired once must not have become a shotgun category.
        Play("wait 60", "rifle a 9", "wait 2");
        Assert.Equal(new[] { "9" }, Numbers);
    }

    [Fact]
    public void HeadIconIsLiftedAboveALivingEnemyAndDropsBackWhenItDies()
    {
        HeadIconsReady();
        Play(Victim, "spawn b Shooter data=2 health=60 at=0,0,5 limb=body:normal:Chest:1 limb=head:weakspot:Head:2.2",
            "wait 2", "shoot a head 100", "wait 2");
        float lifted = Assert.Single(IconTops);
        Assert.Contains(Log, l => l.Contains("[KILLICON] placement=Lifted;") && l.EndsWith(";occluders=1"));
        // b dies without an icon of its own; only its death takes it out of the occluders.
        Plugin.KillIconHeadEnabled.Value = false;
        Play("shoot b body 100", "aim 0,1.6,10", "wait 1");
        Plugin.KillIconHeadEnabled.Value = true;
        Play("wait 2");
        float clear = Assert.Single(IconTops);
        Assert.True(lifted < clear - 46, $"lifted={lifted} clear={clear}");
    }

    [Fact]
    public void HeadIconWithNoRoomAboveAnEnemyIsHidden()
    {
        HeadIconsReady();
        Play(Victim, "spawn b Shooter data=2 health=60 at=0,0,1 limb=body:normal:Chest:1 limb=head:weakspot:Head:2.2",
            "wait 2", "shoot a head 100", "wait 2");
        Assert.Empty(IconTops);
        Assert.Equal(1, KillIconHud.ActiveCount);
        Assert.Contains(Log, l => l.Contains("[KILLICON] placement=HiddenNoRoom;"));
        Play("despawn b", "wait 2");
        Assert.Single(IconTops);
    }

    // ---- rules ----

    [Fact]
    public void OccluderRegistryMatchesEqualKeysAndFallsBackToTheWrapperOnlyForKeyZero()
    {
        var registry = new KillOccluderRegistry<object>(new KillOccluderRecovery(), 8);
        object first = new(), second = new();
        Assert.Equal(OccluderRegisterResult.Added, registry.Register(first, first, 10, 0f));
        // Another wrapper of the same native enemy (rescan) is the same enemy.
        Assert.Equal(OccluderRegisterResult.Duplicate, registry.Register(second, second, 10, 0f));
        // The same wrapper with another non-zero key is not.
        Assert.Equal(OccluderRegisterResult.Added, registry.Register(first, first, 11, 0f));
        // An unreadable key falls back to the wrapper reference, against keyed entries too.
        Assert.Equal(OccluderRegisterResult.Added, registry.Register(second, second, 0, 0f));
        Assert.Equal(OccluderRegisterResult.Duplicate, registry.Register(second, second, 0, 0f));
        Assert.Equal(OccluderRegisterResult.Duplicate, registry.Register(first, first, 0, 0f));
        Assert.True(registry.Unregister(new object(), 10));
        Assert.False(registry.Unregister(new object(), 0));
        Assert.Equal(2, registry.Count);
    }

    [Fact]
    public void FullOccluderRegistryStillAnswersDuplicateAndOnlyANewEnemyIsRejected()
    {
        var recovery = new KillOccluderRecovery();
        var registry = new KillOccluderRegistry<object>(recovery, 1);
        object known = new();
        registry.Register(known, known, 10, 0f);
        Assert.Equal(OccluderRegisterResult.Duplicate, registry.Register(new object(), new object(), 10, 0f));
        Assert.True(recovery.RegistryComplete);
        Assert.Equal(OccluderRegisterResult.Rejected, registry.Register(new object(), new object(), 12, 0f));
        Assert.False(recovery.RegistryComplete);
    }

    private static ShotgunVolleyState Volley(bool show, bool merge, out ShotgunDamageNumberScope scope)
    {
        var state = new ShotgunVolleyState();
        Assert.Equal(ShotOpenResult.Opened, state.BeginShot(7, 1, 0f, 102, 6, show, merge, VolleyEntry.Shotgun, true, 5,
            new ShotgunDamageNumberScopeStack(), out var opened, out _, out _));
        scope = opened!;
        return state;
    }

    private static PelletCaptureDecision Pellet(ShotgunVolleyState state, long target = 66, float damage = 3f,
        uint category = 102, DamageOrigin origin = DamageOrigin.Bullet, ulong shooter = 5, bool nested = false, float now = 0.1f)
        => state.Capture(target, 0f, 1f, 10f, damage, HitKind.Normal, category, origin, shooter, nested, now, 2);

    [Fact]
    public void PelletCaptureNamesTheFirstCheckThatFails()
    {
        Assert.Equal(PelletRefusal.NoVolley, Pellet(new ShotgunVolleyState()).Refusal);
        var state = Volley(true, true, out var scope);
        // Origin is named before a foreign shooter, a foreign shooter before the category.
        Assert.Equal(PelletRefusal.Origin, Pellet(state, origin: DamageOrigin.Melee, shooter: 9, category: 101).Refusal);
        Assert.Equal(PelletRefusal.Shooter, Pellet(state, shooter: 9, category: 101).Refusal);
        Assert.Equal(PelletRefusal.Category, Pellet(state, category: 101).Refusal);
        Assert.Equal(PelletRefusal.Target, Pellet(state, target: 0).Refusal);
        Assert.Equal(PelletRefusal.Value, Pellet(state, damage: float.NaN).Refusal);
        Assert.Equal(PelletRefusal.Window, Pellet(state, now: 0.31f).Refusal);
        // None of the refusals is taken or counted; a nested pellet of an unknown category is merged and teaches it.
        Assert.Equal(0, scope.PelletHits);
        var merged = Pellet(state, category: 101, nested: true);
        Assert.Equal((PelletDecision.Merged, PelletRefusal.None, 101u), (merged.Decision, merged.Refusal, scope.PelletCategoryId));
        Assert.Equal(PelletRefusal.None, Pellet(state, category: 101).Refusal);
    }

    [Fact]
    public void HiddenShotgunNumbersAreSuppressedBeforeMergeIsAskedAndDroppedHitsCarryNoReport()
    {
        var hidden = Pellet(Volley(false, false, out var scope));
        Assert.Equal((PelletDecision.Suppressed, PelletRefusal.Hidden, true), (hidden.Decision, hidden.Refusal, hidden.Taken));
        Assert.Equal(0, scope.PelletHits);
        var unmerged = Pellet(Volley(true, false, out _));
        Assert.Equal((PelletDecision.Immediate, PelletRefusal.NotMerging, false), (unmerged.Decision, unmerged.Refusal, unmerged.Taken));
        // The router's Dropped route hands back default capture data: not taken, nothing to report.
        var dropped = DamageNumberRouter.Decide(true, false, false, DamageOrigin.Bullet, 102, true, false, 5, false,
            Volley(true, true, out _), 66, 0f, 1f, 10f, 3f, HitKind.Normal, 0.1f, 2);
        Assert.Equal((DamageNumberRoute.Dropped, false, false), (dropped.Route, dropped.Capture.Taken, dropped.NeedsReport));
    }
}
