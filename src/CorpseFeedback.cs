/*
 * Runs the corpse effects that follow an enemy death. Schedule records each accepted death as a
 * Corpse in Active, and Tick advances it every frame: ragdoll lookup and launch, limb breaking
 * with gib capture, a delayed burst of pooled effects and sound, then fade, hiding and physics
 * recycling at its end time. After the burst a corpse is also stored in Hidden under its enemy
 * pointer until Release restores its leased visuals; every two seconds Tick prunes Hidden entries
 * whose enemy or lease no longer fits. A death ledger keyed by that pointer rejects duplicate
 * death callbacks and is unlocked by Restore or when scheduling throws. Reset clears every static
 * collection and counter between levels.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using BepInEx.Core.Logging.Interpolation;
using Enemies;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using CharacterDestruction;
using UnityEngine;
using FX_EffectSystem;

namespace SelroTra.GTFOKillFeed;

internal static partial class CorpseFeedback
{
    /// <summary>
    /// Per-death state for one scheduled corpse. BurstAt and EndAt are seconds measured from At,
    /// because Tick compares them with age (now minus At). Lease fields keep the Generation read
    /// when the lease was taken, and the ladder, source and reject strings only feed log lines.
    /// </summary>
    private sealed class Corpse
    {
        internal Enemies.EnemyAgent Enemy;
        /// <summary>
        /// Native pointer of the enemy wrapper. It is the key into Hidden, and as Int64 the key
        /// into the death ledger.
        /// </summary>
        internal nint Identity;
        /// <summary>
        /// Generations copied from the model and ragdoll leases. Tick and Release compare them with
        /// the lease's current Generation through IsLeaseCurrent, so a lease taken over by
        /// something else is treated as stale and is not restored.
        /// </summary>
        internal int ModelGeneration;
        internal int RagdollGeneration;
        /// <summary>
        /// Size factor from MeasureSize. It scales travel, burst spread, fragment radius and gib
        /// scale; 1 is the default when it has not been measured.
        /// </summary>
        internal float BodySize = 1f;
        /// <summary>
        /// Unscaled time when the corpse was scheduled, the zero point for every age comparison.
        /// </summary>
        internal float At;
        internal float Strength;
        /// <summary>
        /// Burst time, clamped from config. EndAt is BurstAt plus the policy's post-burst hold, so
        /// a 1.0 s delay gives an end at 1.0 s plus that hold.
        /// </summary>
        internal float BurstAt;
        internal float EndAt;
        internal int Sequence;
        internal uint EnemyDataId;
        internal string Source;
        internal Vector3 Direction;
        internal Vector3 Origin;
        internal Vector3 BurstOrigin;
        /// <summary>
        /// Broken and Exploded latch once, so limb breaking and the burst each run at most once per
        /// corpse.
        /// </summary>
        internal bool Broken;
        internal bool Exploded;
        /// <summary>
        /// Set when the body drifted off scene: gibs were released and physics recycled early, and
        /// later steps skip their physics work.
        /// </summary>
        internal bool OffSceneCleanupApplied;
        /// <summary>
        /// Fade retry state. Observe records each attempt's outcome, and CanPrepare, Resolved and
        /// Started decide whether another attempt is made.
        /// </summary>
        internal CorpseFadeRetry Fade;
        internal bool LaunchClosed;
        internal bool LaunchUnavailableLogged;
        /// <summary>
        /// Count of ApplyLaunch calls on this corpse. A count above zero is what lets the fade step
        /// proceed while the launch switch is on.
        /// </summary>
        internal int LaunchApplications;
        /// <summary>
        /// Pointer and generation of the ragdoll lease the last launch used. SameLease compares
        /// them with the current lease to tell a repeat body from a new one.
        /// </summary>
        internal nint LaunchLease;
        internal bool RagdollInactive;
        internal int LaunchLeaseGeneration;
        internal int GibDataCalls;
        internal int GibDataSetupMisses;
        internal float Travel;
        internal float Speed;
        /// <summary>
        /// Age at which an inactive ragdoll wait began; -1 means not waiting. WaitedSeconds
        /// measures from it.
        /// </summary>
        internal float RagdollWaitStart = -1f;
        /// <summary>
        /// Age of the first late ragdoll lookup; -1 is reported as "never".
        /// </summary>
        internal float FirstLookupAge = -1f;
        internal string RagdollSource;
        internal string LastRung;
        internal string LadderTried;
        internal string LadderHit;
        internal int RagdollLookupAttempts;
        internal string Rejected;
        internal bool RejectLogged;
        internal bool FinalProbeDone;
        internal Transform EnemyRoot;
        internal Transform ModelRoot;
        internal CorpseVisualLease Model;
        internal CorpseVisualLease Ragdoll;
        /// <summary>
        /// Gibs attributed to this corpse by CaptureGib, at most 24, and emptied by ReleaseGibs.
        /// </summary>
        internal readonly List<CD_Gib> Gibs = [];
    }

    /// <summary>
    /// Last handed-out schedule id; NextSequence wraps it back to 1.
    /// </summary>
    private static int _nextSequence;
    /// <summary>
    /// Corpses still being advanced. Tick walks this list backwards so RemoveAt inside the loop
    /// keeps the remaining indices valid.
    /// </summary>
    private static readonly List<Corpse> Active = [];
    /// <summary>
    /// Corpses past their burst, keyed by enemy pointer. Entries stay here after leaving Active
    /// until a prune, Restore or Reset releases them.
    /// </summary>
    private static readonly Dictionary<nint, Corpse> Hidden = [];
    /// <summary>
    /// Per-gib maps keyed by gib pointer: owning corpse, rigidbody position at capture (LimitGibs
    /// clamps around it), and original local scale (GibReused puts it back).
    /// </summary>
    private static readonly Dictionary<nint, Corpse> GibOwners = [];
    private static readonly Dictionary<nint, Vector3> GibOrigins = [];
    private static readonly Dictionary<nint, Vector3> GibScales = [];
    /// <summary>
    /// Pool for burst effects, created on first use in Explode and dropped by Reset.
    /// </summary>
    private static FX_Pool _deathPool;
    /// <summary>
    /// Corpse whose limbs are being broken. BreakLimbs sets it and clears it in finally, so
    /// CaptureGib attributes only gibs spawned during that call.
    /// </summary>
    private static Corpse _fragmentOwner;
    /// <summary>
    /// Warn writes only the first six warnings; the counter is never reset here.
    /// </summary>
    private static int _warnings;
    private static readonly CorpseDeathLedger DeathLedger = new();
    /// <summary>
    /// Scratch collections reused by the Hidden prune to avoid allocating every two seconds.
    /// </summary>
    private static readonly HashSet<nint> ActiveIdentities = new();
    private static readonly List<(nint Identity, string Reason)> PruneKeys = new();
    /// <summary>
    /// Time of the next Hidden prune; 0 after Reset, so the first Tick prunes at once.
    /// </summary>
    private static float _pruneAt;
    private static bool _outsideLevelSkipLogged;
    /// <summary>
    /// Throttle that coalesces burst sounds. When a request is refused, the position is parked in
    /// _pendingSoundPosition for FlushExplosionSound.
    /// </summary>
    private static readonly CorpseSoundThrottle ExplosionSound = new();
    private static Vector3 _pendingSoundPosition;
    /// <summary>
    /// Cached custom burst clip. The attempted flag limits loading to one try, which EnterLevel
    /// reopens only while no clip is cached.
    /// </summary>
    private static AudioClip _customExplosionClip;
    private static bool _customExplosionLoadAttempted;
    /// <summary>
    /// Per-reason counters that thin out repeated duplicate-schedule and prune log lines.
    /// </summary>
    private static readonly LogTally _duplicateSkips = new();
    private static readonly LogTally _noisyPrunes = new();
    private static readonly RepeatedLogBudget _corpseLogBudget = new();
    private static bool _gibUnavailableLogged;

    /// <summary>
    /// Writes straight to the plugin log, bypassing the repeat budget; nothing is written when the
    /// plugin instance is null.
    /// </summary>
    private static void WriteLog(string message)
    { Plugin.Instance?.Log.LogInfo("[CORPSE] " + message); }

    /// <summary>
    /// Reset summaries ("queue=reset;") are written whatever the budget says; every other message
    /// has to pass _corpseLogBudget.
    /// </summary>
    private static void Log(string message)
    {
        if (message.StartsWith("queue=reset;", StringComparison.Ordinal) || _corpseLogBudget.TryLog(message)) WriteLog(message);
    }

    /// <summary>
    /// Wraps from int.MaxValue to 1, so schedule ids stay positive and never reach 0.
    /// </summary>
    private static int NextSequence()
    {
        _nextSequence = _nextSequence == int.MaxValue ? 1 : _nextSequence + 1;
        return _nextSequence;
    }

    /// <summary>
    /// Reports an unusable launch at most once: LogUnavailableLaunch sets LaunchUnavailableLogged,
    /// and the policy receives that flag on later calls.
    /// </summary>
    private static void CloseLaunch(Corpse item, float age)
    {
        if (FeedbackPolicy.ShouldReportUnavailableLaunch(item.LaunchApplications,
                item.LaunchUnavailableLogged, Current().LaunchActive))
            LogUnavailableLaunch(item, age);
    }

    /// <summary>
    /// Snapshot of the corpse config switches. A switch whose config entry is null counts as on.
    /// </summary>
    internal static CorpseSwitches Current() => new(
        Plugin.CorpseEffects is null || Plugin.CorpseEffects.Value,
        Plugin.CorpseLaunch is null || Plugin.CorpseLaunch.Value,
        Plugin.CorpseDismember is null || Plugin.CorpseDismember.Value,
        Plugin.CorpseChunks is null || Plugin.CorpseChunks.Value,
        Plugin.CorpseExplosionFx is null || Plugin.CorpseExplosionFx.Value,
        Plugin.CorpseBurstVisual is null || Plugin.CorpseBurstVisual.Value,
        Plugin.CorpseBurstSound is null || Plugin.CorpseBurstSound.Value);

    /// <summary>
    /// Drops a corpse from scheduling: it reports the launch outcome, logs the phase, then releases
    /// gibs and leases and closes the ledger key. Removal from Active is left to the caller.
    /// </summary>
    private static void RemoveQueued(Corpse item, string reason, float now)
    {
        CloseLaunch(item, Mathf.Max(0f, now - item.At));
        Log(
            $"queue=removed;scheduleId={item.Sequence};" +
            $"source={item.Source};identity=0x{item.Identity.ToInt64():X};" +
            $"reason={reason};" +
            $"phase={(item.Exploded ? "post-burst" : "pre-burst")};" +
            $"age={Mathf.Max(0f, now - item.At):0.00}s;launch={LaunchState(item)}");
        Release(item, true);
    }

    /// <summary>
    /// Entry point for a death. It gates on config and level, dedupes by enemy pointer through the
    /// ledger, flattens the push direction, measures the body, computes burst time and travel,
    /// captures the ragdoll if one exists already, and appends the corpse to Active.
    /// </summary>
    internal static void Schedule(EnemyAgent enemy, Vector3 direction, float strength, string source)
    {
        if (!Plugin.Enabled.Value || !Plugin.CorpseEffects.Value) return;
        // Outside a level nothing is scheduled, and the skip is logged once until EnterLevel or
        // Reset clears the flag.
        if (!DeathLedger.InLevel)
        {
            if (!_outsideLevelSkipLogged)
            {
                Log("schedule=skipped;reason=outside-level");
                _outsideLevelSkipLogged = true;
            }
            return;
        }
        if (enemy == null)
        {
            Log("schedule=skipped;reason=enemy-null");
            return;
        }
        // The enemy's native pointer is the corpse identity; a zero pointer cannot key the ledger
        // or Hidden.
        var identity = enemy.Pointer;
        if (identity == IntPtr.Zero)
        {
            Log($"schedule=skipped;" +
                $"enemyId={enemy.EnemyDataID};reason=zero-identity");
            return;
        }
        var key = identity.ToInt64();
        // TrySchedule refuses a pointer that already holds a death. HasCompleted tells a repeat
        // after the corpse closed apart from a second callback for the same death.
        if (!DeathLedger.TrySchedule(key))
        {
            var reason = DeathLedger.HasCompleted(key)
                ? "duplicate-after-close" : "duplicate-death-callback";
            var seen = _duplicateSkips.Add(reason);
            // LogTally decides from the running count which repeats get a line, so a burst of
            // duplicate callbacks does not flood the log.
            if (LogTally.ShouldLog(seen, 3, 50))
                Log(
                    $"schedule=skipped;" +
                    $"enemyId={enemy.EnemyDataID};reason={reason};seen={seen};" +
                    $"note={(reason == "duplicate-after-close" ? "same-wrapper-already-handled-this-death" : "expected-dedupe")}");
            return;
        }
        // From here on the ledger holds the key. Any exception unlocks it in the catch below and
        // rethrows, so a later callback for the same enemy can still schedule.
        try
        {
        // A zero-length push vector has no usable impulse; face the camera
        // instead of launching into the floor.
        var hasLaunchPitch = FeedbackPolicy.TryLaunchPitchDegrees(
            direction.x, direction.y, direction.z, out var launchPitchDegrees);
        // Pitch was read from the raw push before this fallback replaces it. A push shorter than
        // 0.1 m (squared length below 0.01) is swapped for the camera's forward vector, or world
        // forward when there is no camera.
        if (direction.sqrMagnitude < 0.01f)
        {
            var cam = CameraManager.GetCurrentCamera();
            direction = cam != null
                ? cam.transform.forward
                : Vector3.forward;
        }
        // Camera yaw alone gives a flat heading, which LaunchHeading may use in place of the push.
        // A failed camera read leaves hasHeading false.
        var hasHeading = false;
        var heading = Vector3.zero;
        try
        {
            var headingCam = CameraManager.GetCurrentCamera();
            if (headingCam != null)
            {
                heading = Quaternion.Euler(
                    0f, headingCam.transform.eulerAngles.y, 0f) * Vector3.forward;
                hasHeading = true;
            }
        }
        catch (Exception error)
        {
            Warn(error);
        }
        var headingSource = FeedbackPolicy.LaunchHeading(
            direction.x, direction.z, hasHeading, heading.x, heading.z,
            out var dirX, out var dirZ);
        // The vertical part is dropped, so the stored launch direction is horizontal.
        direction = new Vector3(dirX, 0f, dirZ);
        // Config delay is clamped to the policy's min and max; the last argument is the default
        // the clamp falls back to.
        var burstAt = FeedbackPolicy.Clamp(
            Plugin.CorpseExplosionDelay.Value, FeedbackPolicy.MinCorpseBurstDelay, FeedbackPolicy.MaxCorpseBurstDelay, FeedbackPolicy.CorpseBurstDelay);
        var size = MeasureSize(enemy, out var rawVolume);
        var sequence = NextSequence();
        // Unscaled time, so slow motion or pause does not stretch the schedule.
        var scheduledAt = Time.unscaledTime;
        source = string.IsNullOrWhiteSpace(source) ? "unknown" : source;
        // Travel budget from strength, configured distance limits and body size, times a scale
        // clamped to 0.5–1.5 (default 1). Example: a base of 4 m with a configured scale of 2 is
        // clamped to 1.5 and gives 6 m.
        var travel = FeedbackPolicy.Travel(
            FeedbackPolicy.Unit(strength),
            Plugin.MinLaunchDistance.Value,
            Plugin.MaxLaunchDistance.Value,
            size) * FeedbackPolicy.Clamp(
                Plugin.CorpseTravelScale.Value, 0.5f, 1.5f, 1f);
        var item = new Corpse
        {
            Sequence = sequence,
            EnemyDataId = enemy.EnemyDataID,
            Source = source,
            Identity = identity,
            Enemy = enemy,
            At = scheduledAt,
            Strength = FeedbackPolicy.Unit(strength),
            BodySize = size,
            Direction = direction.normalized,
            Origin = enemy.transform.position,
            BurstOrigin = Chest(enemy),
            BurstAt = burstAt,
            EndAt = burstAt + FeedbackPolicy.CorpsePostBurstHold,
            Travel = travel,
            EnemyRoot = SafeTransform(enemy),
        };
        // MainModelGO is optional. A failed read leaves ModelRoot null, and ragdoll search then
        // scans only EnemyRoot.
        try
        {
            var configuredModel = enemy.MainModelGO;
            if (configuredModel != null)
                item.ModelRoot = configuredModel.transform;
        }
        catch (Exception error) { Warn(error); }
        // The ragdoll is looked up before the corpse joins Active, so the acceptance log can say
        // whether it was found at death.
        CaptureRagdoll(item, enemy);
        Active.Add(item);
        var ragdollText = item.Ragdoll == null
            ? $"null@death;reason={item.RagdollSource};ladder={LadderTried(item)}"
            : $"at-death;ladder={LadderTried(item)};ladderHit={LadderHit(item)}";
        Log(
            $"schedule=accepted;" +
            $"scheduleId={sequence};" +
            $"source={source};" +
            $"identity=0x{identity.ToInt64():X};enemyId={enemy.EnemyDataID};" +
            $"strength={FeedbackPolicy.Unit(strength):0.##};" +
            $"delay={burstAt:0.00}s;scheduledAt={scheduledAt:0.00}s;" +
            $"bodyVolume={rawVolume:0.###}m3;sizeFactor={size:0.##};" +
            $"budget={travel:0.00}m;" +
            $"appliedTravel={FeedbackPolicy.AppliedTravel(travel, size):0.00}m;" +
            $"ragdoll={ragdollText};" +
            $"lookupWindow=" +
            $"{FeedbackPolicy.RagdollLookupDeadline(burstAt):0.00}s;" +
            $"heading={FeedbackPolicy.HeadingText(headingSource)};" +
            $"pitch={FeedbackPolicy.PitchText(hasLaunchPitch, launchPitchDegrees)};" +
            $"dir={direction.x:0.##},{direction.z:0.##};active={Active.Count}");
        }
        catch
        {
            // Frees the ledger key claimed above before the exception propagates.
            DeathLedger.Unlock(key);
            throw;
        }
    }

    /// <summary>
    /// Per-frame driver. It sweeps fades, prunes Hidden every two seconds, advances each Active
    /// corpse through lease checks, off-scene cleanup, launch, ragdoll and gib limits,
    /// dismemberment, burst, fade and end-of-life cleanup, then flushes or resets the coalesced
    /// sound.
    /// </summary>
    internal static void Tick(float now)
    {
        // The switches are read once here, so every corpse in this tick sees the same settings.
        CorpseFade.Sweep();
        var switches = Current();

        // Corpses still in Active are skipped because the loop below handles them. Only
        // Hidden-only corpses are checked for a missing or living enemy or a stale lease.
        if (now >= _pruneAt)
        {
            _pruneAt = now + 2f;
            ActiveIdentities.Clear();
            foreach (var item in Active)
                ActiveIdentities.Add(item.Identity);
            PruneKeys.Clear();
            // Keys are gathered before anything is released, because Release removes entries from
            // Hidden and that would break enumeration of Hidden.Values.
            foreach (var hidden in Hidden.Values)
            {
                if (ActiveIdentities.Contains(hidden.Identity)) continue;
                try
                {
                    string pruneReason = null;
                    if (hidden.Enemy == null)
                        pruneReason = "enemy-null";
                    else if (hidden.Enemy.Alive)
                        pruneReason = "enemy-alive";
                    else if (hidden.Model != null &&
                             !FeedbackPolicy.IsLeaseCurrent(
                                 hidden.ModelGeneration,
                                 hidden.Model.Generation))
                        pruneReason = "model-lease-stale";
                    else if (hidden.Ragdoll != null &&
                             !FeedbackPolicy.IsLeaseCurrent(
                                 hidden.RagdollGeneration,
                                 hidden.Ragdoll.Generation))
                        pruneReason = "ragdoll-lease-stale";
                    if (pruneReason != null)
                        PruneKeys.Add((hidden.Identity, pruneReason));
                }
                catch (Exception error)
                {
                    // A check that throws still prunes the corpse, with the exception type in the
                    // reason.
                    Warn(error);
                    PruneKeys.Add((hidden.Identity,
                        "prune-exception:" + error.GetType().Name));
                }
            }
            foreach (var pruneKey in PruneKeys)
            {
                // The TryGetValue guard skips a key that is no longer in Hidden.
                if (Hidden.TryGetValue(pruneKey.Identity, out var hidden))
                {
                    var seen = _noisyPrunes.Add(pruneKey.Reason);
                    if (LogTally.ShouldLog(seen, 3, 25))
                        Log(
                            $"hidden=pruned;" +
                            $"scheduleId={hidden.Sequence};source={hidden.Source};" +
                            $"identity=0x{pruneKey.Identity.ToInt64():X};" +
                            $"reason={pruneKey.Reason};seen={seen}");
                    Release(hidden, true);
                }
            }
        }

        for (var index = Active.Count - 1; index >= 0; index--)
        {
            var item = Active[index];
            try
            {
                // A stale model lease is only forgotten, never restored, because its component now
                // reports a different generation.
                if (item.Model != null &&
                    !FeedbackPolicy.IsLeaseCurrent(
                        item.ModelGeneration,
                        item.Model.Generation))
                {
                    Log(
                        $"queue=model-lease-dropped;" +
                        $"scheduleId={item.Sequence};source={item.Source};" +
                        $"reason=model-lease-stale;" +
                        $"launch={LaunchState(item)};" +
                        $"phase={(item.Exploded ? "post-burst" : "pre-burst")};" +
                        $"age={now - item.At:0.00}s");
                    item.Model = null;
                    item.ModelGeneration = 0;
                }
                // A stale ragdoll lease is forgotten and its wait cleared, so the launch step can
                // look up a fresh ragdoll.
                if (item.Ragdoll != null &&
                    !FeedbackPolicy.IsLeaseCurrent(
                        item.RagdollGeneration,
                        item.Ragdoll.Generation))
                {
                    item.Ragdoll = null;
                    item.RagdollGeneration = 0;
                    item.RagdollSource = "lease-stale";
                    item.RagdollInactive = false;
                    item.RagdollWaitStart = -1f;
                }
                var age = now - item.At;
                // Turning the plugin or corpse effects off mid-flight removes each queued corpse
                // and restores its visuals.
                if (!Plugin.Enabled.Value || !Plugin.CorpseEffects.Value)
                {
                    RemoveQueued(item, "effects-disabled", now);
                    Active.RemoveAt(index);
                    continue;
                }
                // Drift of the enemy root from its death position. With no enemy the drift counts
                // as 0, and so does the off-scene check.
                var distanceSquared = item.Enemy != null
                    ? (item.Enemy.transform.position - item.Origin).sqrMagnitude : 0f;
                // Applied once per corpse. It frees gibs and recycles physics for both leases;
                // later steps then skip their gib and ragdoll limits.
                if (item.Enemy != null &&
                    FeedbackPolicy.IsCorpseOffSceneDistanceSquared(distanceSquared) &&
                    !item.OffSceneCleanupApplied)
                {
                    var releasedGibs = item.Gibs.Count;
                    ReleaseGibs(item);
                    item.Model?.RecyclePhysics();
                    item.Ragdoll?.RecyclePhysics();
                    item.OffSceneCleanupApplied = true;
                    Log(
                        $"cleanup=offscene-recycled;scheduleId={item.Sequence};" +
                        $"enemyId={item.EnemyDataId};" +
                        $"releasedGibs={releasedGibs};" +
                        $"ragdollBodies={item.Ragdoll?.BodyCount ?? 0};" +
                        $"age={age:0.00}s");
                }
                // The launch step runs every tick while the policy allows, so a ragdoll that
                // appears late can still be found and launched.
                if (FeedbackPolicy.ShouldApplyLaunch(
                        switches.LaunchActive, item.LaunchClosed, age))
                    TryLaunchOrAbandon(item, age);
                // Each tick the ragdoll is held within the applied travel and a velocity cap
                // derived from the launch speed.
                if (FeedbackPolicy.ShouldLimitRagdoll(
                        switches.LaunchActive, item.OffSceneCleanupApplied))
                    item.Ragdoll?.Limit(
                        FeedbackPolicy.AppliedTravel(item.Travel, item.BodySize),
                        FeedbackPolicy.LaunchVelocityCap(item.Speed));
                // Gibs are separate rigidbodies from the ragdoll; keep each
                // near its anchor for the same window.
                if (FeedbackPolicy.ShouldTrackChunks(switches.ChunksActive) &&
                    !item.OffSceneCleanupApplied)
                    LimitGibs(item);
                // Limb breaking runs once, at 0.12 s or later, and only while dismemberment is on;
                // Broken latches before the work, so a throw inside does not repeat it.
                if (!item.Broken && age >= 0.12f && switches.DismemberActive)
                {
                    item.Broken = true;
                    // Limb and gib spawn depend on the enemy wrapper; without
                    // it, skip only new limb work.
                    var brokenLimbs = item.Enemy != null &&
                        FeedbackPolicy.ShouldBreakCorpseLimbs(
                            item.OffSceneCleanupApplied, switches.DismemberActive)
                        ? BreakLimbs(item)
                        : 0;
                    var breakReason = item.OffSceneCleanupApplied
                        ? "enemy-offscene-cleanup"
                        : item.Enemy == null ? "enemy-null-fallback" : "attempted";
                    // The short form is logged when no gib data was activated and no gibs were
                    // captured.
                    if (item.GibDataCalls == 0 && item.Gibs.Count == 0)
                        Log(
                            $"dismemberment=complete;scheduleId={item.Sequence};" +
                            $"enemyId={item.EnemyDataId};limbsBroken={brokenLimbs};" +
                            $"reason={breakReason};gibs=none;" +
                            $"attemptBudget={FeedbackPolicy.Fragments(item.Strength)}");
                    else
                        Log(
                            $"dismemberment=complete;scheduleId={item.Sequence};" +
                            $"enemyId={item.EnemyDataId};limbsBroken={brokenLimbs};" +
                            $"reason={breakReason};" +
                            $"gibDataCalls={item.GibDataCalls};" +
                            $"setupIdMisses={item.GibDataSetupMisses};" +
                            $"gibsCaptured={item.Gibs.Count};" +
                            $"attemptBudget={FeedbackPolicy.Fragments(item.Strength)}");
                    // This diagnostic is logged once per level: limbs broke but produced neither
                    // gib data calls nor captured gibs.
                    if (!_gibUnavailableLogged && item.GibDataCalls == 0 &&
                        item.Gibs.Count == 0 && brokenLimbs > 0)
                    {
                        _gibUnavailableLogged = true;
                        Log("gibdata=unavailable;reason=matched-setup-has-no-gibdata;" +
                            $"note=gib-source-unlocated;" +
                            $"gibComponents={CountGibDataComponents(item)};" +
                            "effect=local-mesh-destruction+fx-only;" +
                            "budget=once-per-level");
                    }
                }
                // The burst runs once when age passes BurstAt.
                if (!item.Exploded && age >= item.BurstAt)
                {
                    item.Exploded = true;
                    // Burst anchor: the ragdoll centre if leased, else the live chest, else the
                    // chest position captured at death.
                    var center = item.Ragdoll != null
                        ? item.Ragdoll.Center
                        : item.Enemy != null ? Chest(item.Enemy) : item.BurstOrigin;
                    // The captured anchor is used after off-scene cleanup or when the policy
                    // judges the live drift too large.
                    var useCapturedOrigin = item.OffSceneCleanupApplied ||
                        FeedbackPolicy.ShouldUseCapturedBurstOrigin(
                            distanceSquared,
                            (center - item.Origin).sqrMagnitude);
                    if (useCapturedOrigin) center = item.BurstOrigin;
                    var plan = FeedbackPolicy.BurstPlan(switches, item.BodySize, item.Strength);
                    var bursts = plan.Bursts;
                    var spawned = 0;
                    // Burst radius scales with body size.
                    var ring = FeedbackPolicy.BurstSpread(item.Strength, item.BodySize);
                    // Burst 0 plays at the anchor. Later bursts step around a ring by a fixed
                    // angle (about 137.5°) and rise 0.3 + 0.25 × index: burst 1 sits 0.55 m up and
                    // burst 2 sits 0.8 m up. Each one is counted only if Explode played it.
                    for (var burst = 0; burst < bursts; burst++)
                    {
                        var position = center;
                        if (burst > 0)
                        {
                            var angle = burst * 2.39996f;
                            position += new Vector3(
                                Mathf.Cos(angle) * ring,
                                0.3f + 0.25f * burst,
                                Mathf.Sin(angle) * ring);
                        }
                        if (Explode(position)) spawned++;
                    }
                    // With sound off in the plan, the throttle and pending position are cleared,
                    // so a coalesced sound from an earlier burst is not flushed later.
                    var soundStatus = plan.Sound ? RequestExplosionSound(center) : "disabled";
                    if (!plan.Sound)
                    {
                        ExplosionSound.Reset();
                        _pendingSoundPosition = Vector3.zero;
                    }
                    Log(
                        $"burst=complete;scheduleId={item.Sequence};" +
                        $"enemyId={item.EnemyDataId};burstAge={age:0.00}s;" +
                        $"burstAt={item.BurstAt:0.00}s;" +
                        $"spreadM={ring:0.00};" +
                        $"anchor={(useCapturedOrigin ? "captured" : "live")};" +
                        $"fx={spawned}/{bursts};" +
                        $"sound={soundStatus};" +
                        $"ragdollBodies={item.Ragdoll?.BodyCount ?? 0};" +
                        $"dismembermentStage={(item.Broken ? "attempted" : "not-run")};" +
                        $"gibDataCalls={item.GibDataCalls};" +
                        $"setupIdMisses={item.GibDataSetupMisses};" +
                        $"gibsCaptured={item.Gibs.Count};" +
                        $"sizeFactor={item.BodySize:0.##}");
                    // The model is leased only after the burst. Storing the corpse in Hidden means
                    // Release can still restore it after it leaves Active.
                    TryLeaseModel(item);
                    Hidden[item.Identity] = item;
                }
                // Inside the prepare window before EndAt, a fade is tried once the launch state
                // allows it: launch off, already applied, or closed.
                if (item.Exploded && item.Fade.CanPrepare(age, item.EndAt) &&
                    FeedbackPolicy.ShouldHideCorpse(
                        item.LaunchApplications, item.RagdollInactive))
                {
                    if (!switches.LaunchActive || item.LaunchApplications > 0 ||
                        item.LaunchClosed)
                    {
                        // Fade sources in order: skip when policy rules it out, reuse the game's
                        // Decay, start the game's dead-state coroutine, and only then fall back to
                        // fading a renderer ourselves.
                        if (CorpseFade.SkipBeforeSelection(
                                item.OffSceneCleanupApplied, DeathLedger.InLevel,
                                item.Sequence))
                        {
                            item.Fade.Observe(age, CorpseFadeAttempt.Finished);
                        }
                        else if (TryReuseGameFade(item))
                        {
                            item.Fade.Observe(age, CorpseFadeAttempt.Finished);
                        }
                        else if (TryGameCoroutine(item))
                        {
                            item.Fade.Observe(age, CorpseFadeAttempt.Started);
                        }
                        else
                        {
                            // With no Decay found yet and no fade instances, the attempt waits
                            // until the deadline, since the game may still add its Decay; a failed
                            // check does not wait.
                            var shouldRetry = false;
                            try
                            {
                                shouldRetry = !item.OffSceneCleanupApplied &&
                                    DeathLedger.InLevel &&
                                    CorpseFade.StillWithoutInstances() &&
                                    NativeDecay(item) == null;
                            }
                            catch (Exception error) { Warn(error); }
                            if (shouldRetry) item.Fade.Observe(
                                    age, CorpseFade.WaitAtDeadline());
                            else if (!CorpseFadePrep.Attempt(
                                    () => FadeRenderer(item),
                                    fadeTarget =>
                                    {
                                        item.Fade.Observe(age,
                                            CorpseFade.TryBegin(
                                                fadeTarget as Renderer,
                                                item.OffSceneCleanupApplied,
                                                DeathLedger.InLevel,
                                                item.Sequence,
                                                NativeDecay(item),
                                                true));
                                        return true;
                                    },
                                    Warn))
                                item.Fade.Observe(age, CorpseFadeAttempt.Finished);
                        }
                    }
                }
                // At end of life gibs are released and the launch outcome reported. The corpse is
                // then hidden and recycled, or left as the game presents it, and removed from
                // Active.
                if (age >= item.EndAt)
                {
                    ReleaseGibs(item);
                    CloseLaunch(item, age);
                    if (FeedbackPolicy.ShouldHideCorpse(
                            item.LaunchApplications, item.RagdollInactive) ||
                        item.Fade.Started)
                    {
                        // A last fade attempt with the same source order but no deadline wait. The
                        // TryBegin call differs from the earlier one only in its final argument.
                        if (!item.Fade.Resolved)
                        {
                            if (CorpseFade.SkipBeforeSelection(
                                    item.OffSceneCleanupApplied, DeathLedger.InLevel,
                                    item.Sequence))
                            {
                                item.Fade.Observe(age, CorpseFadeAttempt.Finished);
                            }
                            else if (TryReuseGameFade(item))
                            {
                                item.Fade.Observe(age, CorpseFadeAttempt.Finished);
                            }
                            else if (TryGameCoroutine(item))
                            {
                                item.Fade.Observe(age, CorpseFadeAttempt.Started);
                            }
                            else
                            {
                                CorpseFadePrep.Attempt(
                                    () => FadeRenderer(item),
                                    fadeTarget =>
                                    {
                                        item.Fade.Observe(age,
                                            CorpseFade.TryBegin(
                                                fadeTarget as Renderer,
                                                item.OffSceneCleanupApplied,
                                                DeathLedger.InLevel,
                                                item.Sequence,
                                                NativeDecay(item),
                                                false));
                                        return true;
                                    },
                                    Warn);
                            }
                        }
                        // Visuals are hidden in any case, but physics is recycled here only if
                        // off-scene cleanup did not already do it.
                        item.Model?.Hide();
                        item.Ragdoll?.Hide();
                        var recycledEarly = item.OffSceneCleanupApplied;
                        if (!recycledEarly)
                        {
                            item.Model?.RecyclePhysics();
                            item.Ragdoll?.RecyclePhysics();
                        }
                        Log(
                            $"cleanup=physics-recycled;scheduleId={item.Sequence};" +
                            $"enemyId={item.EnemyDataId};" +
                            $"modelRenderers={item.Model?.RendererCount ?? 0};" +
                            $"ragdollRenderers={item.Ragdoll?.RendererCount ?? 0};" +
                            $"modelColliders={item.Model?.ColliderCount ?? 0};" +
                            $"ragdollColliders={item.Ragdoll?.ColliderCount ?? 0};" +
                            $"early={recycledEarly};visual=hidden;" +
                            $"applications={item.LaunchApplications}");
                    }
                    else
                    {
                        // Corpses the policy keeps visible are neither faded nor hidden nor
                        // recycled here.
                        Log(
                            $"fade=skipped;reason=corpse-kept-inactive;" +
                            $"scheduleId={item.Sequence};enemyId={item.EnemyDataId};" +
                            $"applications={item.LaunchApplications};" +
                            $"age={age:0.00}s;" +
                            "note=game-corpse-presentation-kept");
                        Log(
                            $"cleanup=physics-kept;scheduleId={item.Sequence};" +
                            $"enemyId={item.EnemyDataId};" +
                            $"modelRenderers={item.Model?.RendererCount ?? 0};" +
                            $"ragdollRenderers={item.Ragdoll?.RendererCount ?? 0};" +
                            $"early={item.OffSceneCleanupApplied};" +
                            $"visual=kept-ragdoll-inactive;" +
                            $"applications={item.LaunchApplications}");
                    }
                    // A corpse that burst is still in Hidden after this removal, and the prune or
                    // Restore releases it later.
                    Active.RemoveAt(index);
                }
            }
            catch (Exception error)
            {
                // A tick failure removes only that corpse and restores its visuals; the loop
                // continues with the next index.
                Log($"tick=failed;scheduleId={item.Sequence};error={error.GetType().Name}");
                Warn(error);
                RemoveQueued(item, "tick-exception", now);
                Active.RemoveAt(index);
            }
        }
        // With the plugin or burst sound off, any coalesced sound is dropped; otherwise it may
        // play now.
        if (!Plugin.Enabled.Value ||
            !FeedbackPolicy.ShouldFlushCorpseSound(switches.BurstSoundActive))
        {
            ExplosionSound.Reset();
            _pendingSoundPosition = Vector3.zero;
            return;
        }
        FlushExplosionSound(now);
    }

    /// <summary>
    /// A refused request keeps only the latest position, so several bursts inside the throttle
    /// window play one sound where the last one happened.
    /// </summary>
    private static string RequestExplosionSound(Vector3 position)
    {
        if (!ExplosionSound.Request(Time.unscaledTime))
        {
            _pendingSoundPosition = position;
            return "coalesced";
        }
        return PostExplosionSound(position);
    }

    /// <summary>
    /// Plays the parked sound when the throttle allows, at the last requested position.
    /// </summary>
    private static void FlushExplosionSound(float now)
    {
        if (ExplosionSound.TryFlush(now))
            Log($"sound={PostExplosionSound(_pendingSoundPosition)};coalesced=true");
    }

    /// <summary>
    /// Plays the embedded clip at volume 0.82 when it loaded, else posts the game's enemy-explode
    /// event. The returned status string goes into the burst log.
    /// </summary>
    private static string PostExplosionSound(Vector3 position)
    {
        var custom = LoadExplosionSound();
        if (custom != null)
        {
            try
            {
                AudioSource.PlayClipAtPoint(custom, position, 0.82f);
                return "custom";
            }
            catch (Exception error) { Warn(error); }
        }
        try
        {
            CellSound.Post(AK.EVENTS.ENEMYEXPLODE, position);
            return "game-fallback";
        }
        catch (Exception error)
        {
            Warn(error);
            return "failed";
        }
    }

    /// <summary>
    /// Returns the cached clip, or decodes the embedded WAV once. A failed load leaves the flag set
    /// and returns null, so later calls skip straight to the game sound until EnterLevel allows
    /// another try.
    /// </summary>
    private static AudioClip LoadExplosionSound()
    {
        if (_customExplosionClip != null) return _customExplosionClip;
        if (!CorpseAudioCachePolicy.ShouldAttempt(
                _customExplosionLoadAttempted, _customExplosionClip is not null))
            return null;
        _customExplosionClip = null;
        _customExplosionLoadAttempted = true;
        try
        {
            // Reads the WAV fully into memory from the plugin assembly's manifest resources.
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                "KillFeed.Audio.corpse-burst.wav");
            if (stream is null) throw new InvalidOperationException(
                "Embedded corpse burst WAV is missing.");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var wav = buffer.ToArray();
            // A RIFF file starts with "RIFF", a 4-byte size and "WAVE", so anything under 12 bytes
            // or without those tags is rejected.
            if (wav.Length < 12 ||
                Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new InvalidOperationException(
                    "Embedded corpse burst WAV has an invalid RIFF header.");

            var format = 0;
            var channels = 0;
            var sampleRate = 0;
            var bitsPerSample = 0;
            var dataOffset = -1;
            var dataSize = 0;
            // Walks the chunks after the header. Each chunk has a 4-byte id and a little-endian
            // Int32 size, then its payload. Example: a 16-byte "fmt " chunk at offset 12 has its
            // payload at 20–35, and the next chunk starts at 36.
            var offset = 12;
            while (offset <= wav.Length - 8)
            {
                var id = Encoding.ASCII.GetString(wav, offset, 4);
                var size = BitConverter.ToInt32(wav, offset + 4);
                var chunk = offset + 8;
                // The test is written as chunk > length − size rather than chunk + size > length,
                // so a huge size cannot overflow int and slip past.
                if (size < 0 || chunk > wav.Length - size)
                    throw new InvalidOperationException(
                        "Embedded corpse burst WAV has a malformed chunk.");
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidOperationException(
                        "Embedded corpse burst WAV format chunk is incomplete.");
                    // PCM format fields: format tag at +0, channels at +2, sample rate at +4, bits
                    // per sample at +14.
                    format = BitConverter.ToUInt16(wav, chunk);
                    channels = BitConverter.ToUInt16(wav, chunk + 2);
                    sampleRate = BitConverter.ToInt32(wav, chunk + 4);
                    bitsPerSample = BitConverter.ToUInt16(wav, chunk + 14);
                }
                else if (id == "data")
                {
                    dataOffset = chunk;
                    dataSize = size;
                }
                // Chunks are padded to even length, so an odd size gets one extra byte: size 5 at
                // payload 20 moves to 26. The sum is computed in long before the bounds check.
                var next = (long)chunk + size + (size & 1);
                if (next > wav.Length)
                    throw new InvalidOperationException(
                        "Embedded corpse burst WAV chunk exceeds the file length.");
                offset = (int)next;
            }
            // Only uncompressed (format 1) mono 16-bit audio at 8–192 kHz, with a data size that
            // is a whole number of 2-byte frames, is accepted.
            if (format != 1 || channels != 1 || sampleRate is < 8000 or > 192000 ||
                bitsPerSample != 16 || dataOffset < 0 || dataSize <= 0 ||
                dataSize % (channels * (bitsPerSample / 8)) != 0)
                throw new InvalidOperationException(
                    "Embedded corpse burst WAV must be mono PCM16 with a valid sample rate.");

            // Mono 16-bit means two bytes per frame, so 44100 data bytes give 22050 frames.
            var frames = dataSize / 2;
            var samples = new float[frames];
            for (var frame = 0; frame < frames; frame++)
            {
                var byteOffset = dataOffset + frame * 2;
                // Little-endian signed 16-bit scaled to −1..1: bytes 00 80 give −32768 → −1.0, and
                // FF 7F give 32767 → about 0.99997.
                var sample = unchecked((short)(
                    wav[byteOffset] | (wav[byteOffset + 1] << 8)));
                samples[frame] = sample / 32768f;
            }

            var decoded = AudioClip.Create(
                "KillFeed_CorpseBurst", frames, channels, sampleRate, false);
            try
            {
                // If the sample upload throws, the half-made clip is destroyed and the error
                // rethrown to the outer catch, so no broken clip is cached.
                CorpseEngineBindings.FillBurst(decoded,
                    new Il2CppStructArray<float>(samples), frames,
                    channels, sampleRate);
                _customExplosionClip = decoded;
            }
            catch
            {
                DiscardFailedClip(decoded);
                throw;
            }
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] audio=loaded;frames={frames};channels={channels};" +
                $"hz={sampleRate};upload=explicit-frames");
        }
        catch (Exception error) { Warn(error); }
        return _customExplosionClip;
    }

    /// <summary>
    /// Destroys a clip this loader created; a failure here is only warned, so it does not hide the
    /// original error.
    /// </summary>
    private static void DiscardFailedClip(AudioClip owned)
    {
        try
        {
            if (owned != null)
                UnityEngine.Object.Destroy(owned);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    /// <summary>
    /// Reuses an existing lease component on the object or adds one. Capture runs on every call, so
    /// the lease records the object's current state.
    /// </summary>
    private static CorpseVisualLease Lease(GameObject obj)
    {
        var lease = obj.GetComponent<CorpseVisualLease>();
        if (lease == null) lease = obj.AddComponent<CorpseVisualLease>();
        lease.Capture();
        return lease;
    }

    /// <summary>
    /// Accepts the host only when its lease has rigidbodies. A lease without bodies has its
    /// captured state restored at once, so nothing is left half-modified.
    /// </summary>
    private static bool AcceptRagdoll(Corpse item, GameObject host, bool atDeath)
    {
        // Lease throwing, for example on a destroyed host, leaves the corpse without a ragdoll and
        // marks the source "capture-failed".
        try
        {
            var lease = Lease(host);
            if (lease.BodyCount > 0)
            {
                item.Ragdoll = lease;
                item.RagdollGeneration = lease.Generation;
                // The rung that led here is saved as LadderHit for the launch and unavailable
                // logs.
                item.LadderHit = item.LastRung;
                item.RagdollSource = (atDeath ? "at-death:" : "late-lookup:") + item.LastRung;
                item.RagdollInactive = false;
                item.RagdollWaitStart = -1f;
                return true;
            }
            lease.RestoreState();
            item.RagdollSource = "no-rigidbody";
        }
        catch (Exception error) { Warn(error); item.RagdollSource = "capture-failed"; }
        return false;
    }

    /// <summary>
    /// At death only; later lookups come through TryLateRagdoll.
    /// </summary>
    private static void CaptureRagdoll(Corpse item, EnemyAgent enemy)
    {
        ResolveRagdoll(item, enemy, true);
    }

    private static void TryLateRagdoll(Corpse item, bool retryInactive = false)
    {
        ResolveRagdoll(item, item.Enemy, false, retryInactive);
    }

    /// <summary>
    /// Looks for a ragdoll in order: the enemy's RagdollInstance, then components under EnemyRoot,
    /// then under ModelRoot. It stops as soon as a different lease is accepted; otherwise it leaves
    /// a reason in RagdollSource.
    /// </summary>
    private static void ResolveRagdoll(
        Corpse item, EnemyAgent enemy, bool atDeath, bool retryInactive = false)
    {
        var previous = item.Ragdoll;
        var leaseReady = previous != null && previous.BodyCount > 0;
        // The policy decides from the current lease (has bodies, is live) and the inactive-retry
        // flag whether a new search is worth doing.
        if (!FeedbackPolicy.ShouldResolveRagdoll(leaseReady,
                leaseReady && LeaseLive(item), retryInactive)) return;

        var source = "no-ragdoll-instance";
        var hierarchyScanned = false;
        try
        {
            if (enemy != null)
            {
                NoteRung(item, "ragdoll-instance");
                GameObject instance = null;
                var instanceReadFailed = false;
                try
                {
                    instance = enemy.RagdollInstance;
                    // A wrapper with a zero native pointer counts as a failed read, not as a found
                    // instance.
                    if (instance != null && instance.Pointer == IntPtr.Zero)
                    {
                        instance = null;
                        instanceReadFailed = true;
                    }
                }
                catch (Exception error) { Warn(error); instanceReadFailed = true; source = "capture-failed"; }
                // An instance that is the enemy or model root itself is the living character,
                // which the policy is given as a reason to refuse it.
                var exactRoot = instance != null && IsExactLivingRoot(instance, item);
                var instanceVerdict = FeedbackPolicy.ClassifyRagdollInstance(
                    instance != null, exactRoot, instanceReadFailed);
                if (FeedbackPolicy.AcceptRagdollInstance(instanceVerdict))
                {
                    if (CanCaptureRagdoll(item, instance))
                    {
                        if (AcceptRagdoll(item, instance, atDeath))
                            return;
                        // The verdict is refined with −1 for a failed capture or 0 for no
                        // rigidbodies, so the rejection log names the cause.
                        instanceVerdict = FeedbackPolicy.ClassifyRagdollBodies(
                            instanceVerdict,
                            item.RagdollSource == "capture-failed" ? -1 : 0);
                    }
                }
                if (instance != null && !FeedbackPolicy.AcceptRagdollInstance(instanceVerdict))
                    NoteReject(item, FeedbackPolicy.Reason(instanceVerdict),
                               "ragdoll-instance");
            }
            // EnemyRoot is scanned first. ModelRoot is skipped when it is the same transform, so
            // one hierarchy is not searched twice.
            for (var rootIndex = 0; rootIndex < 2; rootIndex++)
            {
                var root = rootIndex == 0 ? item.EnemyRoot : item.ModelRoot;
                if (root == null || (rootIndex == 1 && item.ModelRoot == item.EnemyRoot))
                    continue;
                hierarchyScanned = true;

                SearchRagdollRoot(item, root, atDeath);
                // SearchRagdollRoot signals success only by replacing item.Ragdoll, so a changed
                // reference means a lease was accepted.
                if (!ReferenceEquals(item.Ragdoll, previous))
                    return;
            }
            if (!hierarchyScanned)
                NoteRung(item, enemy == null
                    ? "enemy-wrapper-and-hierarchy-gone"
                    : "no-hierarchy");
        }
        catch (Exception error) { Warn(error); source = "capture-failed"; }
        // On failure the most specific reason wins: capture-failed over no-rigidbody over the rung
        // outcome. "enemy-destroyed" is used only when no enemy and no hierarchy were available.
        if (item.Ragdoll == null)
        {
            if (item.RagdollSource == "capture-failed") source = "capture-failed";
            else if (item.RagdollSource == "no-rigidbody" && source != "capture-failed") source = "no-rigidbody";
            item.RagdollSource = (hierarchyScanned || enemy != null)
                ? source
                : "enemy-destroyed";
        }
    }

    /// <summary>
    /// Three rungs over one hierarchy: RagdollScript hosts, then EnemyRagdollRef hosts with a
    /// rigidbody lookup, then the parents of raw rigidbodies. The first candidate the policy
    /// accepts and AcceptRagdoll leases wins; refusals are logged once through NoteReject.
    /// </summary>
    private static void SearchRagdollRoot(Corpse item, Transform root, bool atDeath)
    {
        foreach (var script in Components<RagdollScript>(root))
        {
            if (script == null) continue;
            var hasFlag = false;
            var collapsed = false;
            // If the ragdolled flag cannot be read, hasFlag stays false and the policy sees the
            // script as unreadable.
            try { collapsed = script.ragdolled; hasFlag = true; }
            catch (Exception error) { Warn(error); }
            var host = SafeGameObject(script);
            NoteRung(item, "ragdoll-script");
            var ragdollCandidate = new FeedbackPolicy.RagdollCandidate(
                IsLivingModelHost(host, item),
                hasFlag, collapsed, false);
            if (FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.RagdollScript, ragdollCandidate) &&
                AcceptRagdoll(item, host, atDeath))
                return;
            if (!FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.RagdollScript, ragdollCandidate))
                NoteReject(item, hasFlag ? "script-not-ragdolled"
                                         : "script-flag-unreadable",
                           "ragdoll-script");
        }
        foreach (var legacy in Components<EnemyRagdollRef>(root))
        {
            if (legacy == null) continue;
            try
            {
                // Refs without a rigidbody lookup are skipped, and so are refs whose lookup cannot
                // be read.
                if (legacy.m_rigidBodyLookup is null) continue;
            }
            catch (Exception error) { Warn(error); continue; }
            var host = SafeGameObject(legacy);
            NoteRung(item, "enemy-ragdoll-ref");
            var refCandidate = new FeedbackPolicy.RagdollCandidate(
                IsLivingModelHost(host, item),
                false, false, false);
            if (FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.EnemyRagdollRef, refCandidate) &&
                AcceptRagdoll(item, host, atDeath))
                return;
            if (!FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.EnemyRagdollRef, refCandidate))
                NoteReject(item, "ref-held-by-living-host", "enemy-ragdoll-ref");
        }
        foreach (var body in Components<Rigidbody>(root))
        {
            // A raw body is judged by its parent, or by its own object when it has no parent.
            var host = SafeHost(body);
            var movable = false;
            try { movable = body != null && !body.isKinematic; }
            catch (Exception error) { Warn(error); movable = false; }
            NoteRung(item, "raw-rigidbodies");
            var rawCandidate = new FeedbackPolicy.RagdollCandidate(
                IsLivingModelHost(host, item),
                false, false, movable);
            if (FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.RawBodies, rawCandidate) &&
                AcceptRagdoll(item, host, atDeath))
                return;
            if (!FeedbackPolicy.AcceptRagdollCandidate(
                    FeedbackPolicy.RagdollRung.RawBodies, rawCandidate))
                NoteReject(item, movable ? "raw-host-is-living" : "raw-kinematic-only",
                           "raw-rigidbodies");
        }
    }

    /// <summary>
    /// Marked done before probing, so the final probe runs at most once per corpse.
    /// </summary>
    private static void FinalRagdollProbe(Corpse item, float age)
    {
        item.FinalProbeDone = true;
        TryLateRagdoll(item);
        Log(
            $"ragdoll=final-probe;scheduleId={item.Sequence};" +
            $"enemyId={item.EnemyDataId};" +
            $"attempts={item.RagdollLookupAttempts};" +
            $"age={age:0.00}s;" +
            $"window={FeedbackPolicy.RagdollLookupDeadline(item.BurstAt):0.00}s;" +
            $"endAt={FeedbackPolicy.CorpseEndAt(item.BurstAt):0.00}s;" +
            $"haveInstance={(item.Ragdoll != null ? "yes" : "no")};" +
            $"bodies={RagdollBodies(item)};" +
            "note=probe-after-hitch");
    }

    /// <summary>
    /// Only the first rejection per corpse is stored and logged; later ones are dropped.
    /// </summary>
    private static void NoteReject(Corpse item, string reason, string rung)
    {
        if (item.RejectLogged) return;
        item.RejectLogged = true;
        item.Rejected = reason;
        Log(
            $"candidate=rejected;scheduleId={item.Sequence};" +
            $"enemyId={item.EnemyDataId};rung={rung};reason={reason};" +
            "note=fail-closed-no-lease");
    }

    /// <summary>
    /// With no usable lease yet, any non-null host goes to the policy with no relation. Otherwise
    /// the host must be judged together with the lease's transform as exact, ancestor or
    /// descendant, and whether it is active.
    /// </summary>
    private static bool CanCaptureRagdoll(Corpse item, GameObject host)
    {
        if (host == null) return false;
        var lease = item.Ragdoll;
        if (lease == null || lease.BodyCount <= 0)
            return FeedbackPolicy.CanCaptureRagdollCandidate(false, false, false);
        try
        {
            var hostTransform = host.transform;
            var leaseTransform = lease.transform;
            var exactOrDescendant = hostTransform == leaseTransform ||
                hostTransform.IsChildOf(leaseTransform) ||
                leaseTransform.IsChildOf(hostTransform);
            return FeedbackPolicy.CanCaptureRagdollCandidate(
                true, exactOrDescendant, host.activeInHierarchy);
        }
        catch (Exception error) { Warn(error); return false; }
    }

    /// <summary>
    /// Includes inactive children. A null root or a failed read yields an empty array rather than
    /// throwing.
    /// </summary>
    private static T[] Components<T>(Transform root)
        where T : Component
    {
        try
        {
            return root == null
                ? Array.Empty<T>()
                : root.GetComponentsInChildren<T>(true);
        }
        catch (Exception error) { Warn(error); return Array.Empty<T>(); }
    }

    private static GameObject SafeGameObject(Component component)
    {
        try { return component == null ? null : component.gameObject; }
        catch (Exception error) { Warn(error); return null; }
    }

    /// <summary>
    /// The parent usually holds a ragdoll's bodies, so it is taken as the host; a parentless body
    /// is its own host.
    /// </summary>
    private static GameObject SafeHost(Rigidbody body)
    {
        try
        {
            var transform = body == null ? null : body.transform;
            if (transform == null) return null;
            return transform.parent != null
                ? transform.parent.gameObject
                : transform.gameObject;
        }
        catch (Exception error) { Warn(error); return null; }
    }

    /// <summary>
    /// An exception counts as a match, so an unreadable instance is classified as the living root.
    /// </summary>
    private static bool IsExactLivingRoot(GameObject host, Corpse item)
    {
        if (host == null) return false;
        try
        {
            if (item.ModelRoot != null && host == item.ModelRoot.gameObject)
                return true;
            if (item.EnemyRoot != null && host == item.EnemyRoot.gameObject)
                return true;
        }
        catch (Exception error) { Warn(error); return true; }
        return false;
    }

    /// <summary>
    /// A null host counts as living. So does any host that is the enemy or model root, an ancestor
    /// of the model root, or inside the model hierarchy, and any host whose check throws.
    /// </summary>
    private static bool IsLivingModelHost(GameObject host, Corpse item)
    {
        if (host == null) return true;
        try
        {
            if (item.ModelRoot != null && host == item.ModelRoot.gameObject)
                return true;
            if (item.EnemyRoot != null && host == item.EnemyRoot.gameObject)
                return true;
            if (item.ModelRoot != null && item.ModelRoot.IsChildOf(host.transform))
                return true;
            if (item.ModelRoot != null && host.transform.IsChildOf(item.ModelRoot))
                return true;
        }
        catch (Exception error) { Warn(error); return true; }
        return false;
    }

    private static Transform SafeTransform(EnemyAgent enemy)
    {
        try { return enemy == null ? null : enemy.transform; }
        catch (Exception error) { Warn(error); return null; }
    }

    private static string FirstLookupAge(Corpse item)
    {
        return item.FirstLookupAge >= 0f
            ? $"{item.FirstLookupAge:0.00}s"
            : "never";
    }

    private static int RagdollBodies(Corpse item)
    {
        return item.Ragdoll == null
            ? 0
            : item.Ragdoll.BodyCount;
    }

    /// <summary>
    /// "ragdoll-inactive" when the policy sees the launch blocked by an inactive ragdoll; otherwise
    /// the recorded ragdoll source, or "no-ragdoll-instance" when none was recorded.
    /// </summary>
    private static string UnavailableReason(Corpse item)
    {
        return !FeedbackPolicy.IsInactiveRagdollLaunch(
            item.LaunchApplications, item.RagdollInactive, LeaseLive(item))
            ? string.IsNullOrEmpty(item.RagdollSource)
                ? "no-ragdoll-instance"
                : item.RagdollSource
            : "ragdoll-inactive";
    }

    private static string LaunchState(Corpse item)
    {
        return FeedbackPolicy.LaunchState(item.LaunchApplications, item.LaunchClosed);
    }

    /// <summary>
    /// A stale lease counts as zero bodies, so the policy can classify it as empty even though the
    /// reference is still set.
    /// </summary>
    private static FeedbackPolicy.RagdollLease LeaseState(Corpse item)
    {
        var current = item.Ragdoll != null &&
            FeedbackPolicy.IsLeaseCurrent(item.RagdollGeneration, item.Ragdoll.Generation);
        var bodies = current ? item.Ragdoll.BodyCount : 0;
        return FeedbackPolicy.ClassifyRagdoll(item.Ragdoll != null, bodies, current);
    }

    /// <summary>
    /// A live-check that throws is treated as not live.
    /// </summary>
    private static bool LeaseLive(Corpse item)
    {
        try
        {
            return FeedbackPolicy.IsRagdollLive(
                item.Ragdoll != null && item.Ragdoll.Live);
        }
        catch (Exception error)
        {
            Warn(error);
            return false;
        }
    }

    /// <summary>
    /// Seconds spent waiting on an inactive ragdoll: age 3.2 s with the wait begun at 2.5 s gives
    /// 0.7 s. It is 0 when no wait started or age is not finite.
    /// </summary>
    private static float WaitedSeconds(Corpse item, float age)
    {
        return item.RagdollWaitStart < 0f || !KillPolicy.IsFinite(age)
            ? 0f
            : Mathf.Max(0f, age - item.RagdollWaitStart);
    }

    /// <summary>
    /// The launch step: drop an empty lease, retry lookup while the policy allows, launch when
    /// possible, wait on an inactive same lease, and finally run one last probe before closing the
    /// launch as unavailable.
    /// </summary>
    private static void TryLaunchOrAbandon(Corpse item, float age)
    {
        var state = LeaseState(item);
        // An empty lease is discarded so the lookup below can look for another body.
        if (FeedbackPolicy.ShouldReplaceRagdollLease(state))
        {
            Log($"ragdoll=discarded;scheduleId={item.Sequence};enemyId={item.EnemyDataId};reason=lease-empty;attempts={item.RagdollLookupAttempts};ladder={LadderTried(item)};age={age:0.00}s");
            item.Ragdoll = null;
            item.RagdollGeneration = 0;
            item.RagdollSource = "no-bodies";
            item.RagdollInactive = false;
            item.RagdollWaitStart = -1f;
            state = FeedbackPolicy.RagdollLease.Missing;
        }
        // An inactive body at the deadline is not final while this
        // same-lease wait allowance remains open.
        var retryInactive = FeedbackPolicy.ShouldApplyLaunch(state) &&
            !LeaseLive(item) &&
            FeedbackPolicy.ShouldRetryInactiveLease(
                item.RagdollLookupAttempts, item.RagdollWaitStart, age);
        // Lookups retry while there is no usable lease, or while an inactive lease is still within
        // its wait allowance. Each retry is counted for the policy's attempt limit.
        if ((!FeedbackPolicy.ShouldApplyLaunch(state) || retryInactive) &&
            FeedbackPolicy.ShouldRetryRagdollLookup(
                false, item.RagdollLookupAttempts, age, item.BurstAt))
        {
            if (item.FirstLookupAge < 0f)
                item.FirstLookupAge = age;
            item.RagdollLookupAttempts++;
            var before = item.Ragdoll;
            TryLateRagdoll(item, retryInactive);
            if (item.Ragdoll != null && !ReferenceEquals(item.Ragdoll, before))
                Log($"ragdoll=late@attempts={item.RagdollLookupAttempts};" +
                    $"scheduleId={item.Sequence};enemyId={item.EnemyDataId};" +
                    $"firstLookupAge={FirstLookupAge(item)};" +
                    $"ladder={LadderTried(item)};ladderHit={LadderHit(item)};" +
                    $"age={age:0.00}s;note=coroutine-spawned-ragdoll");
            state = LeaseState(item);
            if (item.Ragdoll == null && item.RagdollLookupAttempts > FeedbackPolicy.MaxRagdollLookupAttempts)
                Log(
                    $"ragdoll=final-probe;scheduleId={item.Sequence};enemyId={item.EnemyDataId};" +
                    $"attempts={item.RagdollLookupAttempts};" +
                    $"age={age:0.00}s;" +
                    $"window={FeedbackPolicy.RagdollLookupDeadline(item.BurstAt):0.00}s;" +
                    "note=scheduled-final-point");
        }

        // A launch is applied whenever the policy accepts the lease state, liveness, application
        // count and whether this is the body already launched.
        if (FeedbackPolicy.CanApplyLaunch(
                state, LeaseLive(item), item.LaunchApplications,
                SameLease(item), age, item.BurstAt))
        {
            ApplyLaunch(item, age); return;
        }
        if (FeedbackPolicy.ShouldApplyLaunch(state))
        {
            // The lease is same-body and inactive (or already applied at its
            // deadline). Keep only that lease open.
            if (!LeaseLive(item))
            {
                // The wait clock starts on the first inactive observation only, so WaitedSeconds
                // measures from then.
                item.RagdollInactive = true;
                if (item.RagdollWaitStart < 0f) item.RagdollWaitStart = age;
                return;
            }
            if (FeedbackPolicy.ShouldCloseAppliedLaunch(
                    item.LaunchApplications, age, item.BurstAt))
                item.LaunchClosed = true;
            return;
        }
        // Without a lease, the launch stays open until the policy says to give up.
        if (!FeedbackPolicy.ShouldAbandonRagdollLookup(
                false, item.RagdollLookupAttempts, age, item.BurstAt)) return;
        if (FeedbackPolicy.ShouldRunFinalRagdollProbe(false,
                item.RagdollLookupAttempts, item.FinalProbeDone, age,
                item.BurstAt))
        {
            FinalRagdollProbe(item, age);
            state = LeaseState(item);
            if (FeedbackPolicy.CanApplyLaunch(
                    state, LeaseLive(item), item.LaunchApplications,
                    SameLease(item), age, item.BurstAt))
            {
                ApplyLaunch(item, age);
                return;
            }
        }
        // Closing the launch here also reports it as unavailable once.
        item.LaunchClosed = true; CloseLaunch(item, age);
    }

    /// <summary>
    /// True only when the current ragdoll has the pointer and generation recorded at the last
    /// launch.
    /// </summary>
    private static bool SameLease(Corpse item)
    {
        return item.Ragdoll != null && FeedbackPolicy.IsSameLaunchLease(
            item.LaunchLease,
            item.LaunchLeaseGeneration,
            item.Ragdoll.Pointer,
            item.Ragdoll.Generation);
    }

    /// <summary>
    /// Closes the launch and logs why no body was launched. The note tells apart a body already
    /// launched, a launched body since recycled, and no usable ragdoll.
    /// </summary>
    private static void LogUnavailableLaunch(Corpse item, float age)
    {
        item.LaunchClosed = true;
        item.LaunchUnavailableLogged = true;
        Log(
            $"launch=unavailable;scheduleId={item.Sequence};enemyId={item.EnemyDataId};" +
            $"reason={UnavailableReason(item)};" +
            $"attempts={item.RagdollLookupAttempts};" +
            $"firstLookupAge={FirstLookupAge(item)};" +
            $"haveRagdoll={(item.Ragdoll != null ? "yes" : "no")};" +
            $"bodies={(item.Ragdoll != null ? item.Ragdoll.BodyCount : 0)};" +
            $"ladder={LadderTried(item)};ladderHit={LadderHit(item)};" +
            $"budget={item.Travel:0.00}m;" +
            $"appliedTravel={FeedbackPolicy.AppliedTravel(item.Travel, item.BodySize):0.00}m;" +
            $"speed=0.00m/s;distance=0.00m;" +
            $"age={age:0.00}s;window={FeedbackPolicy.RagdollLookupDeadline(item.BurstAt):0.00}s;" +
            $"wait={WaitedSeconds(item, age):0.00}s;" +
            $"active={LeaseLive(item)};" +
            $"note={(item.LaunchApplications > 0
                    ? item.Ragdoll != null
                        ? "already-launched-this-body"
                        : "launched-body-recycled"
                    : "no-usable-ragdoll")};" +
            "burst-and-dismemberment-unaffected");
    }

    private static string LadderTried(Corpse item)
    {
        return FeedbackPolicy.LadderText(item.LadderTried, item.LastRung);
    }

    private static string LadderHit(Corpse item)
    {
        return string.IsNullOrEmpty(item.LadderHit) ? "none" : item.LadderHit;
    }

    /// <summary>
    /// LastRung holds the latest rung. LadderTried accumulates the rungs reached, "|"-separated,
    /// adding each only if its text is not already present.
    /// </summary>
    private static void NoteRung(Corpse item, string rung)
    {
        item.LastRung = rung;
        if (string.IsNullOrEmpty(item.LadderTried))
            item.LadderTried = rung;
        else if (item.LadderTried.IndexOf(rung, StringComparison.Ordinal) < 0)
            item.LadderTried += "|" + rung;
    }

    /// <summary>
    /// Prefers a renderer that CorpseFade accepts as input: ragdoll, model, the preferred renderer
    /// of each root, then any renderer under each root. If none is accepted, it falls back to the
    /// first drawable renderer seen, or null.
    /// </summary>
    private static object FadeRenderer(Corpse item)
    {
        Renderer firstDrawable = null;
        if (TrySafeRenderer(item.Ragdoll?.PrimaryRenderer(), ref firstDrawable,
                out var safe))
            return safe;
        if (TrySafeRenderer(item.Model?.PrimaryRenderer(), ref firstDrawable,
                out safe))
            return safe;
        if (TrySafeRenderer(HierarchyRenderer(item.ModelRoot), ref firstDrawable,
                out safe))
            return safe;
        if (TrySafeRenderer(HierarchyRenderer(item.EnemyRoot), ref firstDrawable,
                out safe))
            return safe;
        if (TrySafeInHierarchy(item.ModelRoot, ref firstDrawable, out safe))
            return safe;
        if (TrySafeInHierarchy(item.EnemyRoot, ref firstDrawable, out safe))
            return safe;
        return firstDrawable;
    }

    /// <summary>
    /// Remembers the first drawable candidate even when it fails the fade input check, so
    /// FadeRenderer has a fallback.
    /// </summary>
    private static bool TrySafeRenderer(
        Renderer candidate, ref Renderer firstDrawable, out Renderer safe)
    {
        safe = null;
        if (candidate == null || !FadeRendererCast.HasDrawableMesh(candidate)) return false;
        if (firstDrawable == null) firstDrawable = candidate;
        if (!CorpseFade.IsSafeInput(candidate)) return false;
        safe = candidate;
        return true;
    }

    private static bool TrySafeInHierarchy(
        Transform root, ref Renderer firstDrawable, out Renderer safe)
    {
        safe = null;
        if (root == null) return false;
        try
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (TrySafeRenderer(renderer, ref firstDrawable, out safe))
                    return true;
            }
        }
        catch (Exception error) { Warn(error); }
        return false;
    }

    /// <summary>
    /// Among enabled drawable renderers, the first skinned one wins; otherwise the first drawable
    /// one.
    /// </summary>
    private static Renderer HierarchyRenderer(Transform root)
    {
        if (root == null) return null;
        try
        {
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            Renderer firstDrawable = null;
            for (var index = 0; index < renderers.Length; index++)
            {
                var renderer = renderers[index];
                if (renderer == null || !renderer.enabled ||
                    !FadeRendererCast.HasDrawableMesh(renderer))
                    continue;
                if (FadeRendererCast.IsSkinned(renderer)) return renderer;
                if (firstDrawable == null) firstDrawable = renderer;
            }
            return firstDrawable;
        }
        catch (Exception error) { Warn(error); return null; }
    }

    private static bool Within(Transform child, Transform root)
    {
        return root != null && (child == root || child.IsChildOf(root));
    }

    /// <summary>
    /// The game's Decay component, searched under the ragdoll root, then the model root, then the
    /// enemy root; null when none exists.
    /// </summary>
    private static Decay NativeDecay(Corpse item)
    {
        var ragdoll = item.Ragdoll != null ? item.Ragdoll.Root : null;
        var roots = new[] { ragdoll, item.ModelRoot, item.EnemyRoot };
        for (var index = 0; index < roots.Length; index++)
        {
            if (roots[index] == null) continue;
            try
            {
                var decay = roots[index].GetComponentInChildren<Decay>(true);
                if (decay != null) return decay;
            }
            catch (Exception error) { Warn(error); }
        }
        return null;
    }

    private static bool TryReuseGameFade(Corpse item)
    {
        return CorpseFade.ReuseGameFade(NativeDecay(item), item.Sequence);
    }

    /// <summary>
    /// The game's own delayed decay, started on the enemy from its dead state.
    /// </summary>
    private static bool TryGameCoroutine(Corpse item)
    {
        // An enemy with no locomotion or dead state passes null on to StartGameCoroutine.
        ES_Dead dead;
        try { dead = item.Enemy?.Locomotion?.Dead; }
        catch (Exception error) { Warn(error); return false; }
        return CorpseFade.StartGameCoroutine(dead, item.Enemy, item.Sequence);
    }

    /// <summary>
    /// If the model already carries the ragdoll's own lease component, that lease is shared instead
    /// of captured a second time. After off-scene cleanup the model's physics is recycled straight
    /// away.
    /// </summary>
    private static void TryLeaseModel(Corpse item)
    {
        try
        {
            var model = item.Enemy != null ? item.Enemy.MainModelGO : null;
            if (model == null) return;
            var existing = model.GetComponent<CorpseVisualLease>();
            item.Model = existing != null && item.Ragdoll != null &&
                existing.Pointer == item.Ragdoll.Pointer
                ? item.Ragdoll
                : Lease(model);
            item.ModelGeneration = item.Model.Generation;
            if (item.OffSceneCleanupApplied) item.Model.RecyclePhysics();
        }
        catch (Exception error) { Warn(error); }
    }

    /// <summary>
    /// Launch speed comes from travel and strength. The lease's pointer and generation after
    /// launching are recorded, so SameLease can recognise this body on later ticks.
    /// </summary>
    private static void ApplyLaunch(Corpse item, float age)
    {
        var bodies = item.Ragdoll.BodyCount;
        item.Speed = FeedbackPolicy.LaunchSpeedFor(item.Travel, item.Strength);
        item.Ragdoll.Launch(item.Direction, item.Strength, item.Speed);
        item.RagdollGeneration = item.Ragdoll.Generation;
        item.LaunchApplications++;
        item.LaunchLease = item.Ragdoll.Pointer;
        item.LaunchLeaseGeneration = item.RagdollGeneration;
        var path = string.IsNullOrEmpty(item.RagdollSource) ? "late-lookup" : item.RagdollSource;
        Log(
            $"launch=applied;" +
            $"scheduleId={item.Sequence};enemyId={item.EnemyDataId};path={path};" +
            $"application=#{item.LaunchApplications};ragdollBodies={bodies};" +
            $"attempts={item.RagdollLookupAttempts};" +
            $"firstLookupAge={FirstLookupAge(item)};" +
            $"ladder={LadderTried(item)};ladderHit={LadderHit(item)};" +
            $"budget={item.Travel:0.00}m;" +
            $"appliedTravel={FeedbackPolicy.AppliedTravel(item.Travel, item.BodySize):0.00}m;" +
            $"speed={item.Speed:0.00}m/s;" +
            $"distance={FeedbackPolicy.LaunchDistance(item.Speed, item.Strength):0.00}m;" +
            $"capped={(FeedbackPolicy.LaunchSpeedCapped(item.Travel, item.Strength) ? "speed" : "no")};" +
            $"collision={(FeedbackPolicy.NeedsContinuousCollision(item.Speed) ? "continuous" : "discrete")};" +
            $"mode=radial;" +
            $"live={item.Ragdoll.Live};" +
            $"waited={WaitedSeconds(item, age):0.00}s;age={age:0.00}s");
    }

    /// <summary>
    /// Falls back to one metre above the enemy root when no chest bone is set.
    /// </summary>
    private static Vector3 Chest(EnemyAgent enemy)
    {
        var chest = enemy.ModelRef?.m_chestBone;
        return chest != null ? chest.position : enemy.transform.position + Vector3.up;
    }

    /// <summary>
    /// Volume of the skinned mesh bounds, for example 0.5 × 2 × 0.4 = 0.4 m³, turned into a size
    /// factor. Without a mesh, or on error, the volume stays 0.
    /// </summary>
    private static float MeasureSize(EnemyAgent enemy, out float volume)
    {
        volume = 0f;
        try
        {
            var burnable = enemy.GetComponentInChildren<BurnableSkinnedMesh>(true);
            var mesh = burnable != null ? burnable.m_skinnedMesh : null;
            if (mesh != null)
            {
                var size = mesh.bounds.size;
                volume = Math.Abs(size.x * size.y * size.z);
            }
        }
        catch (Exception error) { Warn(error); }
        return FeedbackPolicy.SizeFactor(volume);
    }

    private static string CountGibDataComponents(Corpse item)
    {
        var root = item.ModelRoot != null ? item.ModelRoot : item.EnemyRoot;
        if (root == null) return "unknown-no-root";
        try
        {
            return root.GetComponentsInChildren<CD_GibData>(true).Length
                .ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception error) { Warn(error); return "unknown-read-error"; }
    }

    /// <summary>
    /// Activates gib data on every allowed destruction setup whose id matches, stopping after
    /// maxCalls successful Activate calls. The out values report whether any setup matched, how
    /// many matched, and how many data entries they held.
    /// </summary>
    private static int ActivateGibData(
        CD_CharacterDestructionCollider destruction, byte destructionId,
        Vector3 position, Vector3 force, int maxCalls, out bool setupMatched,
        out int setupMatches, out int dataEntries)
    {
        setupMatched = false; setupMatches = 0; dataEntries = 0;
        if (destruction == null || maxCalls <= 0) return 0;
        var allowed = destruction.m_allowedDestructions;
        if (allowed is null) return 0;
        var called = 0;
        for (var index = 0; index < allowed.Count && called < maxCalls; index++)
        {
            var setup = allowed[index];
            if (setup == null || setup.m_id != destructionId) continue;
            setupMatched = true;
            setupMatches++;
            var datas = setup.m_gibDatas;
            if (datas is null || datas.Length == 0) continue;
            dataEntries += datas.Length;
            for (var entry = 0;
                 entry < datas.Length && called < maxCalls;
                 entry++)
            {
                var data = datas[entry];
                if (data == null || data.m_gibPrefab == null) continue;
                try
                {
                    data.Activate(position, force);
                    called++;
                }
                catch (Exception error) { Warn(error); }
            }
        }
        return called;
    }

    /// <summary>
    /// Breaks limbs from the end of the limb array until the strength-based fragment count is
    /// reached. While it runs, _fragmentOwner names this corpse so gibs spawned by the destruction
    /// calls are attributed to it.
    /// </summary>
    private static int BreakLimbs(Corpse item)
    {
        var limbs = item.Enemy.Damage?.DamageLimbs;
        if (limbs is null) return 0;
        var want = FeedbackPolicy.Fragments(item.Strength);
        var broken = 0;
        _fragmentOwner = item;
        var eventData = default(sDestructionEventData);
        try
        {
            for (var index = limbs.Length - 1; index >= 0 && broken < want; index--)
            {
                var limb = limbs[index];
                var destruction = limb?.m_destruction;
                if (limb == null || limb.IsDestroyed || destruction == null || !destruction.HasDestruction()) continue;
                // Each broken limb takes the next angle on a ring. The position magnitude is 1.8 +
                // 3 × strength, so strength 0.5 gives 3.3. Strength above 0.45 asks for Gib
                // severity, otherwise Tear.
                var angle = (broken + 1) * 2.39996f;
                var outward = new Vector3(Mathf.Cos(angle), 0.65f, Mathf.Sin(angle));
                var position = outward.normalized * (1.8f + 3f * item.Strength);
                if (destruction.TryDoDestruction(ImpactDirection.Front,
                        item.Direction, Vector3.zero, position,
                        item.Strength > 0.45f ? CD_DestructionSeverity.Gib : CD_DestructionSeverity.Tear,
                        false, ref eventData))
                {
                    var limbPosition = limb.transform.position;
                    var setups = 0;
                    try
                    {
                        var allowed = destruction.m_allowedDestructions;
                        setups = allowed is null ? 0 : allowed.Count;
                    }
                    catch (Exception error) { Warn(error); }
                    var characterDestruction = destruction.m_characterDestruction;
                    var localDestructionApplied = false;
                    if (characterDestruction != null)
                    {
                        try
                        {
                            characterDestruction.ApplyDestruction(item.Enemy, eventData);
                            localDestructionApplied = true;
                        }
                        catch (Exception error) { Warn(error); }
                    }
                    // Gib data activations are capped at 24 per corpse; with 20 already done, at
                    // most 4 more are allowed here.
                    if (item.GibDataCalls < 24)
                    {
                        var called = ActivateGibData(destruction,
                            eventData.m_destructionID, limbPosition,
                            outward.normalized * FeedbackPolicy.GibLaunchSpeed(item.Strength),
                            24 - item.GibDataCalls, out var setupMatched,
                            out var setupMatches, out var dataEntries);
                        item.GibDataCalls += called;
                        if (!setupMatched) item.GibDataSetupMisses++;
                        if (_corpseLogBudget.TryLog("gibdata=resolved"))
                            WriteLog(
                                $"gibdata=resolved;enemyId={item.Enemy.EnemyDataID};" +
                                $"destructionId={eventData.m_destructionID};" +
                                $"setupMatched={setupMatched};" +
                                $"setupMatches={setupMatches};" +
                                $"entries={dataEntries};" +
                                $"activateCalls={called}");
                    }
                    limb.DestroyLimb(eventData);
                    FX_Manager.PlayEffect(true, FX_GroupName.enemyDecimate, limbPosition, Quaternion.identity, false);
                    if (_corpseLogBudget.TryLog("destruction=local"))
                        WriteLog(
                            $"destruction=local;enemyId={item.Enemy.EnemyDataID};limb={index};" +
                            $"destructionId={eventData.m_destructionID};" +
                            $"meshDestroyed={localDestructionApplied};" +
                            $"setups={setups};gibs={item.Gibs.Count}");
                    broken++;
                }
            }
        }
        finally { _fragmentOwner = null; }
        return broken;
    }

    /// <summary>
    /// Called when a gib is recycled. It is removed from its owner's list and the origin map, and
    /// its original scale is put back so the enlarged scale does not carry over.
    /// </summary>
    internal static void GibReused(CD_Gib gib)
    {
        if (gib == null) return;
        if (GibOwners.TryGetValue(gib.Pointer, out var owner))
            for (var index = owner.Gibs.Count - 1; index >= 0; index--)
                if (owner.Gibs[index].Pointer == gib.Pointer)
                    owner.Gibs.RemoveAt(index);
        GibOwners.Remove(gib.Pointer);
        GibOrigins.Remove(gib.Pointer);
        if (GibScales.TryGetValue(gib.Pointer, out var restoredScale))
        {
            var body = gib.m_rigidbody;
            if (body != null && body.transform != null)
                body.transform.localScale = restoredScale;
            GibScales.Remove(gib.Pointer);
        }
    }

    /// <summary>
    /// Captures a gib only while BreakLimbs is running, with chunks on and fewer than 24 gibs on
    /// that corpse; a gib already in the list is ignored.
    /// </summary>
    internal static void CaptureGib(CD_Gib gib)
    {
        if (!FeedbackPolicy.ShouldTrackChunks(Current().ChunksActive) ||
            _fragmentOwner is null || gib == null || _fragmentOwner.Gibs.Count >= 24) return;
        foreach (var existing in _fragmentOwner.Gibs)
            if (existing.Pointer == gib.Pointer) return;
        _fragmentOwner.Gibs.Add(gib);
        GibOwners[gib.Pointer] = _fragmentOwner;
        var body = gib.m_rigidbody;
        if (body == null) return;
        GibOrigins[gib.Pointer] = body.position;
        var transform = body.transform;
        // The original scale is stored only once, so capturing the same pointer again never
        // compounds the enlargement.
        if (transform != null && !GibScales.ContainsKey(gib.Pointer))
        {
            GibScales[gib.Pointer] = transform.localScale;
            transform.localScale = transform.localScale *
                FeedbackPolicy.GibScale(_fragmentOwner.BodySize);
        }
        // Spread rather than a shared blast point: pieces launch along their
        // own outward angle with a little vertical pop, bounded by the
        // corpse's drift allowance through LimitGibs.
        var angle = _fragmentOwner.Gibs.Count * 2.39996f;
        var outward = new Vector3(Mathf.Cos(angle), 0.7f, Mathf.Sin(angle)).normalized;
        var fromBody = body.position - _fragmentOwner.Origin;
        // A body more than 0.1 m from the death origin mixes its own outward direction (70%,
        // pushed at least 0.25 upward) with the ring direction (30%).
        if (fromBody.sqrMagnitude > 0.01f)
        {
            fromBody.y = Mathf.Max(fromBody.y, 0.25f);
            outward = (fromBody.normalized * 0.7f + outward * 0.3f).normalized;
        }
        body.velocity = outward * FeedbackPolicy.GibLaunchSpeed(_fragmentOwner.Strength);
    }

    /// <summary>
    /// Keeps each owned gib within the fragment radius of its capture position. Example: radius 2 m
    /// and a drift of 3 m moves the body back to 2 m along the same line and stops it.
    /// </summary>
    private static void LimitGibs(Corpse owner)
    {
        var radius = FeedbackPolicy.FragmentRadius(
            owner.Strength, owner.BodySize);
        foreach (var gib in owner.Gibs)
        {
            if (gib == null || !GibOwners.TryGetValue(gib.Pointer, out var gibOwner) ||
                !ReferenceEquals(gibOwner, owner)) continue;
            var body = gib.m_rigidbody;
            if (body == null || !GibOrigins.TryGetValue(gib.Pointer, out var origin)) continue;
            var offset = body.position - origin;
            if (offset.sqrMagnitude > radius * radius)
            {
                body.position = origin + offset.normalized * radius;
                body.velocity = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Creates the effect pool on first use from the FXC_FlyerDeath resource. Returns false, with a
    /// warning, when the resource, pool or effect is missing.
    /// </summary>
    private static bool Explode(Vector3 position)
    {
        if (_deathPool == null)
        {
            var prefab = Resources.Load<GameObject>("FXC_FlyerDeath");
            if (prefab == null)
            {
                Warn(new InvalidOperationException("FXC_FlyerDeath resource unavailable"));
                return false;
            }
            _deathPool = FX_Manager.CreatePool(prefab);
        }
        if (_deathPool == null)
        {
            Warn(new InvalidOperationException("FXC_FlyerDeath pool unavailable"));
            return false;
        }
        var effect = _deathPool.AquireEffect();
        if (effect == null)
        {
            Warn(new InvalidOperationException("FXC_FlyerDeath pool returned no effect"));
            return false;
        }
        effect.Play(null, position, Quaternion.identity);
        return true;
    }

    /// <summary>
    /// Pops gibs from the end. An owned gib goes through GibReused, which also takes it off this
    /// list, and is then deactivated; a gib owned elsewhere is just dropped from the list.
    /// </summary>
    private static void ReleaseGibs(Corpse item)
    {
        while (item.Gibs.Count > 0)
        {
            var index = item.Gibs.Count - 1;
            var gib = item.Gibs[index];
            if (gib == null) { item.Gibs.RemoveAt(index); continue; }
            try
            {
                var ownsGib = GibOwners.TryGetValue(gib.Pointer, out var gibOwner) &&
                    ReferenceEquals(gibOwner, item);
                if (ownsGib) GibReused(gib);
                else item.Gibs.RemoveAt(index);
                // Recycle the visible gib immediately.
                if (ownsGib) gib.Deactivate();
            }
            catch (Exception error)
            {
                Warn(error);
                // The entry is removed only if it is still last, because GibReused may have
                // removed it before throwing; either way the list shrinks and the loop ends.
                if (item.Gibs.Count == index + 1) item.Gibs.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Each step has its own try, so one failure does not block the rest. Only leases still at
    /// their recorded generation are restored. removeHidden also takes the corpse out of Hidden and
    /// closes its ledger key.
    /// </summary>
    private static void Release(Corpse item, bool removeHidden)
    {
        try { ReleaseGibs(item); }
        catch (Exception error) { Warn(error); }
        try
        {
            if (item.Model != null && FeedbackPolicy.IsLeaseCurrent(
                    item.ModelGeneration, item.Model.Generation))
                item.Model.RestoreState();
        }
        catch (Exception error) { Warn(error); }
        try
        {
            if (item.Ragdoll != null && FeedbackPolicy.IsLeaseCurrent(
                    item.RagdollGeneration, item.Ragdoll.Generation))
                item.Ragdoll.RestoreState();
        }
        catch (Exception error) { Warn(error); }
        if (removeHidden)
        {
            Hidden.Remove(item.Identity);
            DeathLedger.Close(item.Identity.ToInt64());
        }
    }

    /// <summary>
    /// For an enemy restored to life the ledger key is unlocked even when cleanup throws, so its
    /// next death can be scheduled. A despawn leaves the key as cleanup set it.
    /// </summary>
    internal static void Restore(EnemyAgent enemy, string reason)
    {
        if (enemy == null) return;
        var identity = enemy.Pointer;
        var key = identity.ToInt64();
        var dying = reason != "enemy-despawn";
        try
        {
            CleanupRestored(identity, reason);
        }
        finally
        {
            if (dying) DeathLedger.Unlock(key);
        }
    }

    /// <summary>
    /// Drops the corpse of a restored enemy, whether it is still active, hidden, or both. A
    /// despawn keeps an active corpse whose usable lease still waits for its first launch.
    /// </summary>
    private static void CleanupRestored(nint identity, string reason)
    {
        // Walks backwards for safe RemoveAt and removes every Active corpse with this identity
        // unless the policy keeps it for a pending launch.
        var now = Time.unscaledTime;
        for (var index = Active.Count - 1; index >= 0; index--)
        {
            var item = Active[index];
            if (item.Identity != identity || FeedbackPolicy.ShouldKeepCorpseForPendingLaunch(
                    LeaseState(item), item.LaunchApplications, reason)) continue;
            RemoveQueued(item, reason, now);
            Active.RemoveAt(index);
        }
        // RemoveQueued already took a removed corpse out of Hidden, and a kept one is still in
        // Active, so each corpse is released at most once.
        if (Hidden.TryGetValue(identity, out var hidden) && !Active.Contains(hidden))
            Release(hidden, true);
    }

    /// <summary>
    /// Opens the ledger for the level. The custom sound may be tried again if it never loaded, and
    /// the outside-level skip may be logged again.
    /// </summary>
    internal static void EnterLevel()
    {
        DeathLedger.EnterLevel();
        if (_customExplosionClip == null) _customExplosionLoadAttempted = false;
        _outsideLevelSkipLogged = false;
    }

    /// <summary>
    /// Clears all corpse state. Active corpses are released with their Hidden entries and ledger
    /// keys closed; Hidden-only corpses are restored without touching the ledger; then the ledger
    /// itself is reset. The summary of suppressed log lines is written before the budget is reset.
    /// </summary>
    internal static void Reset(string reason)
    {
        var now = Time.unscaledTime;
        Log(
            $"queue=reset;reason={reason};" +
            $"active={Active.Count};hidden={Hidden.Count};dedupe={DeathLedger.Count};inLevel={DeathLedger.InLevel}");
        foreach (var item in Active) RemoveQueued(item, reason, now);
        foreach (var item in Hidden.Values)
        {
            Log(
                $"hidden=restored;scheduleId={item.Sequence};" +
                $"source={item.Source};identity=0x{item.Identity.ToInt64():X};reason={reason}");
            Release(item, false);
        }
        Active.Clear(); Hidden.Clear(); ActiveIdentities.Clear();
        GibOwners.Clear(); GibOrigins.Clear(); GibScales.Clear();
        DeathLedger.Reset(); PruneKeys.Clear(); _deathPool = null; _fragmentOwner = null; _pruneAt = 0f;
        _outsideLevelSkipLogged = false;
        ExplosionSound.Reset();
        _pendingSoundPosition = Vector3.zero;
        if (_corpseLogBudget.Suppressed > 0)
            WriteLog(
                $"diagnostics=summary;seen={_corpseLogBudget.Seen};" +
                $"printed={_corpseLogBudget.Printed};" +
                $"suppressed={_corpseLogBudget.Suppressed};" +
                "policy=first-3-and-every-100-per-event-and-reason");
        _corpseLogBudget.Reset();
        _duplicateSkips.Reset();
        _noisyPrunes.Reset();
        _gibUnavailableLogged = false;
        CorpseFade.Reset();
    }

    /// <summary>
    /// Only the first six warnings of the session are written; later ones are dropped silently.
    /// </summary>
    private static void Warn(Exception error)
    { if (_warnings++ < 6) Plugin.Instance?.Log.LogWarning("[CORPSE] " + error.Message); }
}
