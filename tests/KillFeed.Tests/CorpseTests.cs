/*
 * Tests the plugin's corpse feedback for local kills on the GameTest fixture. Each test scripts a
 * simulated game with Play command strings, kills a Striker, advances time with "wait", then
 * inspects three things: plugin Log lines, Trace effects and sounds, and scene state such as
 * renderer.enabled, pelvis position and gib scale. Plugin config entries are set before the kill
 * to choose which parts run. The rule tests call FeedbackPolicy, CorpseFadePolicy,
 * FadeRendererCast, the private DecayFadeTarget adapter and CorpseFadeCoordinator directly.
 * FakeTarget records the order in which the coordinator calls an ICorpseFadeTarget.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using CharacterDestruction;
using Enemies;
using SelroTra.GTFOKillFeed;
using Stubs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace KillFeed.Tests;

/// <summary>Corpse effects of local kills (launch, limbs, gibs, burst) and the corpse fade.</summary>
public sealed class CorpseTests : GameTest
{
    public CorpseTests(GameFixture fixture) : base(fixture) { }

    private EnemyAgent Kill(string id = "a", int x = 0)
    {
        // Health 20 against a 50-damage head shot means the single shot kills. The id and x let
        // several enemies stand apart in one test, and World.Enemies[^1] is the one just spawned.
        Play($"spawn {id} Striker data=20 health=20 at={x},0,10 limb=head:weakspot:Head:1.6 limb=armL:normal:ArmUpperLeft:1.2 limb=armR:normal:ArmUpperRight:1.2");
        var enemy = World.Enemies[^1];
        Play($"aim {id}", $"shoot {id} head 50");
        return enemy;
    }

    /// <summary>
    /// The body renderer is taken to be on the first child of the main model; hide and restore
    /// checks read its enabled flag.
    /// </summary>
    private static Renderer Body(EnemyAgent enemy) => enemy.MainModelGO.transform.GetChild(0).GetComponent<Renderer>()!;

    /// <summary>
    /// The ragdoll's first child serves as the pelvis, and launch distance is measured from it.
    /// </summary>
    private static Transform Pelvis(EnemyAgent enemy) => enemy.m_ragdoll!.transform.GetChild(0);

    /// <summary>
    /// Horizontal distance only, so a body falling or settling does not count as travel.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

    private static int Effects(string text) => Trace.Effects.Count(e => e.Contains(text));

    /// <summary>
    /// Reads the number after ";key=" in a log line. The pattern accepts only digits and dots, so a
    /// negative value or one in exponent form would not parse.
    /// </summary>
    private static float Field(string line, string key) =>
        float.Parse(Regex.Match(line, ";" + key + "=([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Which parts of the corpse feedback one kill got, by what the game shows.</summary>
    private string Outcome(string id)
    {
        // Trace is cleared first so only this kill's effects are counted. Tokens are added in a
        // fixed order, which lets callers compare the joined string exactly.
        Trace.Clear();
        var enemy = Kill(id);
        var start = Pelvis(enemy).position;
        Play("wait 70");
        var parts = new List<string>();
        // Counts as a launch only when the pelvis moved more than 3 m sideways within the 70-tick
        // wait.
        if (Flat(Pelvis(enemy).position, start) > 3f) parts.Add("launch");
        if (Effects("destruction Striker") > 0) parts.Add("limbs");
        if (Effects("gib deactivate") > 0) parts.Add("chunks"); // only gibs the plugin captured are recycled by it
        if (Effects("fx FXC_FlyerDeath") > 0) parts.Add("visual");
        if (Trace.Sounds.Any(s => s.Contains("KillFeed_CorpseBurst"))) parts.Add("sound");
        if (Effects("decay play") > 0) parts.Add("fade");
        if (!Body(enemy).enabled) parts.Add("hidden");
        return string.Join(' ', parts);
    }

    // ---- through the host ----

    [Fact]
    public void LocalKillLaunchesTheBodyByTheConfiguredTravel()
    {
        // Setting min and max to the same value fixes the travel before the size bias and scale
        // are applied.
        Plugin.MinLaunchDistance.Value = Plugin.MaxLaunchDistance.Value = 10f;
        Plugin.CorpseTravelScale.Value = 1.5f;
        Plugin.CorpseExplosionDelay.Value = 1.5f; // the body is hidden 2.25 s after death: time to come to rest
        var enemy = Kill();
        var start = Pelvis(enemy).position;
        Play("wait 150");

        string line = Assert.Single(Log, l => l.Contains("[CORPSE] launch=applied"));
        // The budget is 10 m scaled by TravelBias of the enemy's size factor and by the 1.5 travel
        // scale, printed to two decimals. The measured flat travel must lie within 10% of the
        // distance the log reports.
        float size = FeedbackPolicy.SizeFactor(0.8f * 1.8f * 0.5f);
        Assert.Contains($";budget={10f * FeedbackPolicy.TravelBias(size) * 1.5f:0.00}m;", line);
        Assert.Matches(";appliedTravel=[0-9.]+m;speed=[0-9.]+m/s;distance=", line);
        float distance = Field(line, "distance");
        Assert.InRange(Flat(Pelvis(enemy).position, start), distance * 0.9f, distance * 1.1f);
    }

    [Fact]
    public void DismemberBreaksTheLimbsAndChunksCaptureAndLaunchTheGibs()
    {
        var enemy = Kill();
        Play("wait 14");
        Assert.All(enemy.Damage.DamageLimbs, limb => Assert.True(limb.IsDestroyed));
        // One destruction effect per limb; the spawn gave head, armL and armR.
        Assert.Equal(3, Effects("destruction Striker"));
        var gibs = Object.FindObjectsOfType<CD_Gib>().Where(g => g.gameObject.activeSelf).ToArray();
        Assert.Equal(6, gibs.Length);
        float scale = FeedbackPolicy.GibScale(FeedbackPolicy.SizeFactor(0.72f));
        // Every captured gib must carry the size-based scale and lie more than 0.3 m from every
        // limb, so it was thrown clear of the body.
        Assert.All(gibs, g => Assert.Equal(scale, g.transform.localScale.x, 3));
        Assert.All(gibs, g => Assert.True(enemy.Damage.DamageLimbs.Min(l => Vector3.Distance(l.transform.position, g.transform.position)) > 0.3f));
        Assert.Contains(Log, l => l.Contains("dismemberment=complete") && l.Contains(";gibsCaptured=6;"));

        Play("wait 60"); // at the end the plugin recycles its gibs and gives back their scale
        Assert.All(gibs, g => Assert.False(g.gameObject.activeSelf));
        Assert.All(gibs, g => Assert.Equal(1f, g.transform.localScale.x));
    }

    [Fact]
    public void ExplosionFxPlaysTheBurstAfterTheDelay()
    {
        Plugin.CorpseExplosionFx.Value = true;
        Plugin.CorpseExplosionDelay.Value = 0.5f;
        Kill();
        Play("wait 24");
        // With a 0.5 s delay, nothing has played by tick 24 and everything has played by tick 36.
        // That is four FlyerDeath effects and the plugin's own burst clip, played once.
        Assert.Equal(0, Effects("fx FXC_FlyerDeath"));
        Assert.DoesNotContain(Trace.Sounds, s => s.Contains("KillFeed_CorpseBurst"));
        Play("wait 12");
        Assert.Equal(4, Effects("fx FXC_FlyerDeath"));
        Assert.Single(Trace.Sounds, s => s.StartsWith("clip KillFeed_CorpseBurst"));
        Assert.Contains(Log, l => l.Contains("burst=complete") && l.Contains(";fx=4/4;sound=custom;"));
    }

    [Fact]
    public void TheBodyFadesThroughItsOwnDecayThenIsHidden()
    {
        var enemy = Kill();
        // The enemy's own Decay and its renderer copy are kept so their state can be checked after
        // the kill.
        var own = enemy.Locomotion.Dead.m_decay!;
        var copy = own.m_decayRenderer!;
        Play("wait 30");
        Assert.Contains(Log, l => l.Contains("fade=begun;path=native-decay;seconds=0.50"));
        Assert.True(own.m_playing && copy.enabled && Body(enemy).enabled);
        // Pool has 3 free: the own decay was used, and no pooled instance was borrowed.
        Assert.Equal(3, Decay.pool!.freeInstanceCount);
        Play("wait 30");
        Assert.Equal(1, Effects("decay end Decay"));
        Assert.False(Body(enemy).enabled);
    }

    [Fact]
    public void WithoutAnArmedOwnDecayTheFadeBorrowsAPooledOne()
    {
        // "unarm a" leaves the enemy's own Decay uninitialized, which forces the pooled path. That
        // path borrows exactly one Decay(Clone) and returns it after the fade, leaving 3 free and
        // 0 used.
        Play("spawn a Striker data=20 health=20 at=0,0,10 limb=head:weakspot:Head:1.6", "unarm a", "aim a", "shoot a head 50", "wait 30");
        var enemy = World.Enemies[0];
        Assert.Contains(Log, l => l.Contains("fade=fallback;reason=native-not-initialized"));
        Assert.Contains(Log, l => l.Contains("fade=begun;path=pooled-arm;seconds=0.50"));
        Assert.Equal(1, Effects("decay play Decay(Clone) target=Body"));
        Assert.Equal(1, Decay.pool!.usedInstanceCount);
        Play("wait 30");
        Assert.False(Body(enemy).enabled);
        Assert.Equal((3, 0), (Decay.pool.freeInstanceCount, Decay.pool.usedInstanceCount));
    }

    [Fact]
    public void WithFadeEffectOffTheBodyIsHiddenAtOnceAtTheEnd()
    {
        Plugin.CorpseFade.Value = false;
        var enemy = Kill();
        // With the fade off the body stays visible until the end of the sequence (still on at 45
        // ticks, off by 55), and no decay effect or fade log line appears.
        Play("wait 45");
        Assert.True(Body(enemy).enabled);
        Play("wait 10");
        Assert.False(Body(enemy).enabled);
        Assert.Equal(0, Effects("decay"));
        Assert.DoesNotContain(Log, l => l.Contains("[CORPSE] fade="));
    }

    [Fact]
    public void EachSwitchOffRemovesOnlyItsOwnPart()
    {
        Plugin.CorpseExplosionFx.Value = true;
        Assert.Equal("launch limbs chunks visual sound fade hidden", Outcome("all"));
        var expected = new (BepInEx.Configuration.ConfigEntry<bool> Switch, string Outcome)[]
        {
            (Plugin.CorpseLaunch, "limbs chunks visual sound fade hidden"),
            (Plugin.CorpseDismember, "launch visual sound fade hidden"),
            (Plugin.CorpseChunks, "launch limbs visual sound fade hidden"),
            (Plugin.CorpseExplosionFx, "launch limbs chunks fade hidden"),
            (Plugin.CorpseBurstVisual, "launch limbs chunks sound fade hidden"),
            (Plugin.CorpseBurstSound, "launch limbs chunks visual fade hidden"),
            (Plugin.CorpseFade, "launch limbs chunks visual sound hidden"),
        };
        foreach (var (entry, outcome) in expected)
        {
            // The pair with the key makes a failure name the switch. Each switch is turned back on
            // before the next, so only one is ever off. As expected above, dismember off also
            // loses the chunks, and explosion FX off loses both visual and sound.
            entry.Value = false;
            Assert.Equal((entry.Definition.Key, outcome), (entry.Definition.Key, Outcome(entry.Definition.Key)));
            entry.Value = true;
        }
    }

    [Fact]
    public void WithCorpseEffectsOffTheGameCorpseIsLeftAlone()
    {
        Plugin.CorpseExplosionFx.Value = true;
        Plugin.CorpseEffects.Value = false;
        // With the master switch off, no part runs, not even the final hide, and nothing is
        // scheduled.
        Assert.Equal("", Outcome("a"));
        Assert.DoesNotContain(Log, l => l.Contains("[CORPSE] schedule="));
    }

    [Fact]
    public void AnEnemySetUpAgainOrDespawnedGetsItsBodyBack()
    {
        var a = Body(Kill("a", -3));
        var b = Body(Kill("b", 3));
        Play("wait 60");
        Assert.False(a.enabled || b.enabled);
        // Re-setting one enemy and despawning the other must each re-enable its body. The later
        // level reset then finds nothing left to track.
        Play("setup a", "despawn b");
        Assert.True(a.enabled && b.enabled);
        Play("level leave");
        Assert.Contains(Log, l => l.Contains("queue=reset;reason=state:Lobby;active=0;hidden=0;dedupe=0"));
    }

    [Fact]
    public void LeavingTheLevelClearsEveryCorpse()
    {
        var a = Kill("a", -3);
        Play("wait 60");
        var b = Kill("b", 3);
        // Corpse b is caught mid-sequence, after its burst. The reset removes it and restores both
        // hidden bodies, and no enlarged active gib may remain.
        Play("wait 20", "level leave");
        Assert.Contains(Log, l => l.Contains("queue=reset;reason=state:Lobby;active=1;hidden=2"));
        Assert.Contains(Log, l => l.Contains("queue=removed;") && l.Contains(";reason=state:Lobby;phase=post-burst"));
        Assert.Contains(Log, l => l.Contains("hidden=restored;") && l.Contains(";reason=state:Lobby"));
        Assert.True(Body(a).enabled && Body(b).enabled);
        Assert.DoesNotContain(Object.FindObjectsOfType<CD_Gib>(), g => g.gameObject.activeSelf && g.transform.localScale.x != 1f);
        int lines = Log.Count;
        Play("level enter", "wait 60");
        // Only lines after the re-entry are checked, so a corpse from the earlier level must not
        // clean up or fade later.
        Assert.DoesNotContain(Log.Skip(lines), l => l.Contains("[CORPSE] cleanup=") || l.Contains("[CORPSE] fade="));
    }

    // ---- rules ----

    [Fact]
    public void AModelTheGameDisablesIsRestoredByItsLeaseAndItsCorpsePrunedAsStale()
    {
        var enemy = Kill();
        Play("wait 60");
        Assert.False(Body(enemy).enabled);
        // Deactivating the model must re-enable the body at once. The corpse entry is then dropped
        // as stale within the following 130 ticks.
        enemy.MainModelGO.SetActive(false);
        Assert.True(Body(enemy).enabled);
        Play("wait 130");
        Assert.Contains(Log, l => l.Contains("hidden=pruned;") && l.Contains(";reason=model-lease-stale;"));
    }

    [Fact]
    public void LaunchLeaseAndRestoreRules()
    {
        Assert.True(FeedbackPolicy.IsSameLaunchLease(0x10, 2, 0x10, 2));
        Assert.False(FeedbackPolicy.IsSameLaunchLease(0, 1, 0, 1));       // nothing launched yet
        Assert.False(FeedbackPolicy.IsSameLaunchLease(0x10, 2, 0x20, 2)); // another body
        Assert.False(FeedbackPolicy.IsSameLaunchLease(0x10, 2, 0x10, 3)); // the same body, restored since
        // A despawn keeps only a corpse whose usable lease still waits for its first launch.
        Assert.True(FeedbackPolicy.ShouldKeepCorpseForPendingLaunch(FeedbackPolicy.RagdollLease.Usable, 0, "enemy-despawn"));
        Assert.False(FeedbackPolicy.ShouldKeepCorpseForPendingLaunch(FeedbackPolicy.RagdollLease.Usable, 0, "enemy-setup"));
        Assert.False(FeedbackPolicy.ShouldKeepCorpseForPendingLaunch(FeedbackPolicy.RagdollLease.Usable, 1, "enemy-despawn"));
        Assert.False(FeedbackPolicy.ShouldKeepCorpseForPendingLaunch(FeedbackPolicy.RagdollLease.Missing, 0, "enemy-despawn"));
    }

    [Fact]
    public void SetupBeforeTheLaunchDropsTheCorpseAndLetsTheEnemyDieAgain()
    {
        Kill();
        Play("setup a");
        Assert.Contains(Log, l => l.Contains("queue=removed;") && l.Contains(";reason=enemy-setup;phase=pre-burst;"));
        // Only the second death is launched, because the first corpse was dropped before its
        // launch. The enemy can still die again and be scheduled anew.
        Play("shoot a head 50", "wait 2");
        Assert.Equal(2, Log.Count(l => l.Contains("schedule=accepted")));
        Assert.Single(Log, l => l.Contains("launch=applied"));
    }

    [Fact]
    public void AGameFadeAlreadyRunningIsAdoptedAndShortened()
    {
        // 4 s at progress 0.5 leaves 2 s, so the duration is shortened to 1 s and the rest plays
        // in 0.5 s. 0.8 s at 0.5 leaves 0.4 s, already under 0.5 s, so 0.8 is kept. A NaN duration
        // and a finished fade are refused.
        Assert.True(CorpseFadePolicy.TryGameDuration(4f, 0.5f, out float shortened));
        Assert.Equal(1f, shortened);                       // the last half takes 0.5 s
        Assert.True(CorpseFadePolicy.TryGameDuration(0.8f, 0.5f, out shortened));
        Assert.Equal(0.8f, shortened);                     // 0.4 s left: kept
        Assert.False(CorpseFadePolicy.TryGameDuration(float.NaN, 0f, out _));
        Assert.False(CorpseFadePolicy.TryGameDuration(4f, 1f, out _));

        var enemy = Kill();
        var own = enemy.Locomotion.Dead.m_decay!;
        Play("wait 6");
        own.Play(4f); // the game starts its own slow fade
        Play("wait 24");
        Assert.Contains(Log, l => l.Contains("fade=begun;path=game-reuse;duration=4.00;") && l.Contains(";retimed=True;"));
        // The remaining time, (1 - progress) x duration, must be between 0.3 and 0.5 s, which
        // shows the slow game fade was retimed.
        Assert.InRange((1f - own.m_progress) * own.m_duration, 0.3f, 0.5f);
        Assert.Equal(1, Effects("decay play"));            // adopted, not started twice
    }

    [Fact]
    public void WithThePoolExhaustedTheGameDelayedDecayRuns()
    {
        // Taking all three pooled instances leaves nothing to borrow. The plugin then falls back
        // to the game's coroutine, which plays the body's decay 0.1 s late.
        for (int i = 0; i < 3; i++) Decay.GetInstance();
        Kill();
        Play("wait 22");
        Assert.Contains(Log, l => l.Contains("fade=begun;path=game-coroutine;seconds=0.50;delay=0.10"));
        Assert.Equal(0, Effects("decay play"));
        Play("wait 8");
        Assert.Equal(1, Effects("decay play Decay target=Body duration=0.5"));
    }

    [Fact]
    public void AnUnsafeOwnDecayWithItsCopyBesideTheBodyIsNotDoubled()
    {
        Play("spawn a Striker data=20 health=20 at=0,0,10 limb=head:weakspot:Head:1.6");
        // Stop action Destroy makes the own decay unusable. Its copy already sits beside the body,
        // so a pooled fade is skipped as well, and the body is simply hidden.
        World.Enemies[0].Locomotion.Dead.m_decay!.m_stopAction = DecayStopAction.Destroy;
        Play("aim a", "shoot a head 50", "wait 60");
        Assert.Contains(Log, l => l.Contains("fade=native-unavailable;reason=unsafe-decay-component;stopAction=2"));
        Assert.Contains(Log, l => l.Contains("fade=skipped;reason=hazardous-input;hazard=clone-already-present"));
        Assert.False(Effects("decay play") > 0 || Body(World.Enemies[0]).enabled);
    }

    [Fact]
    public void ADecayOwnerCountsAsArmedOnlyWithABoundTargetOrWhilePlaying()
    {
        var owner = new GameObject("Owner");
        var decay = owner.AddComponent<Decay>();
        var child = new GameObject("Mesh");
        child.transform.SetParent(owner.transform);
        // A mesh with vertices gives the renderer something to fade. Armed follows Initialize and
        // is cleared again by Cleanup.
        var renderer = child.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = new Mesh { vertexCount = 10 };
        Assert.False(FadeRendererCast.HasTarget(decay));
        Assert.False(FadeRendererCast.Observe(renderer).DecayOwnerArmed);
        decay.Initialize(renderer, new Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature>());
        Assert.True(FadeRendererCast.HasTarget(decay));
        Assert.True(FadeRendererCast.Observe(renderer).DecayOwnerArmed);
        decay.Cleanup();
        Assert.False(FadeRendererCast.Observe(renderer).DecayOwnerArmed);
        Object.Destroy(owner);
    }

    [Fact]
    public void ThePoolAdapterArmsTheGameWayAndHandsAnIdleBorrowBackOnce()
    {
        // DecayFadeTarget is a private nested type, so it is created through reflection and used
        // only through ICorpseFadeTarget.
        var target = (ICorpseFadeTarget)Activator.CreateInstance(typeof(CorpseFade).GetNestedType("DecayFadeTarget", BindingFlags.NonPublic)!, true)!;
        Play("spawn a Striker data=20 health=20 at=0,0,10", "unarm a");
        var body = Body(World.Enemies[0]);
        // The steps must run in this order: borrow, bind to the body, play, stop, check ownership,
        // clean up, return. Cleanup must clear the copy renderer, and the pool must end with 3
        // free and 0 used.
        Assert.Equal(CorpseFadeBorrow.Borrowed, target.TryBorrow(out object handle));
        var decay = (Decay)handle;
        Assert.Equal(CorpseFadeArm.Armed, target.Ready(handle, body));
        Assert.Same(body, decay.m_targetRenderer);
        Assert.Contains(Log, l => l.Contains("fade=arm;phase=end;") && l.Contains(";targetBound=True;copy=present;copyLive=True;playing=False;bound=True;"));
        target.Play(handle, 0.5f);
        Assert.False(target.OwnsIdleBorrow(handle));        // playing: the game hands it back itself
        decay.m_playing = false;
        Assert.True(target.OwnsIdleBorrow(handle));
        Assert.True(target.Cleanup(handle));
        Assert.Null(decay.m_decayRenderer);
        Assert.True(target.Return(handle));
        Assert.False(target.OwnsIdleBorrow(handle));        // already free: never returned twice
        Assert.Equal((3, 0), (Decay.pool!.freeInstanceCount, Decay.pool.usedInstanceCount));
        // The handle is already back in the pool here; Ready must still refuse a SpriteRenderer as
        // the target.
        Assert.Equal(CorpseFadeArm.Refused, target.Ready(handle, new GameObject().AddComponent<SpriteRenderer>()));
    }

    /// <summary>A pooled instance as the game's Decay adapter reports it: Ok and Playing, the names it returns.</summary>
    private sealed class FakeTarget(CorpseFadeArm arm) : ICorpseFadeTarget
    {
        /// <summary>
        /// Tests toggle this field to stand for the pooled instance still playing or finished.
        /// </summary>
        public bool Playing;
        /// <summary>
        /// Records the adapter calls in order, so a test can check the exact sequence of cleanup
        /// and return calls.
        /// </summary>
        public readonly List<string> Calls = new();
        public CorpseFadeBorrow TryBorrow(out object handle) { handle = this; return CorpseFadeBorrow.Ok; }
        public CorpseFadeState Probe(object handle) => Playing ? CorpseFadeState.Playing : CorpseFadeState.Idle;
        public CorpseFadeArm Ready(object handle, object? renderer) { Calls.Add("ready"); return arm; }
        public void Play(object handle, float seconds) { Calls.Add("play"); Playing = true; }
        /// <summary>
        /// Always claims ownership and always succeeds at cleanup and return, so the coordinator
        /// alone decides which of these calls happen.
        /// </summary>
        public bool OwnsIdleBorrow(object handle) { Calls.Add("owns"); return true; }
        public bool Cleanup(object handle) { Calls.Add("cleanup"); return true; }
        public bool Return(object handle) { Calls.Add("return"); return true; }
    }

    [Fact]
    public void TheCoordinatorTakesOkAndPlayingAsBorrowedAndActive()
    {
        var coordinator = new CorpseFadeCoordinator();
        var armed = new FakeTarget(CorpseFadeArm.Armed);
        Assert.True(coordinator.TryStart(armed, "renderer", out var outcome));
        Assert.Equal((CorpseFadeOutcome.Started, 1), (outcome, coordinator.Active));
        // A sweep holds a fade while Probe reports Playing, and releases it once it is Idle. That
        // release counts under GameReleases, not ManualReleases.
        coordinator.Sweep(armed);
        Assert.Equal(1, coordinator.Active);               // still playing: held
        armed.Playing = false;
        coordinator.Sweep(armed);
        Assert.Equal((0, 1), (coordinator.Active, coordinator.GameReleases));

        // An arm that did not bind is undone and handed back exactly once.
        var refused = new FakeTarget(CorpseFadeArm.Refused);
        Assert.False(coordinator.TryStart(refused, "renderer", out outcome));
        Assert.Equal(CorpseFadeOutcome.PoolUnverifiable, outcome);
        // Ownership is checked again before each step that undoes the arm.
        Assert.Equal("ready owns cleanup owns return", string.Join(' ', refused.Calls));
        Assert.False(coordinator.TryStart(new FakeTarget(CorpseFadeArm.Failed), "renderer", out outcome));
        // The refused and the failed arm each count as one manual release, giving 2.
        Assert.Equal((CorpseFadeOutcome.PoolArmFailed, 2), (outcome, coordinator.ManualReleases));
    }
}
