namespace SelroTra.GTFOKillFeed;

/// <summary>Inputs the sweep reads off the dying mesh's host.</summary>
internal readonly struct CorpseFadeInput {
    /// <summary>The host is a decay copy, which owns its own dissolve.</summary>
    internal readonly bool DecayCopy;
    /// <summary>The initial emitter is a shared shadow mesh.</summary>
    internal readonly bool ShadowRegistered;
    /// <summary>The decay owner is still armed.</summary>
    internal readonly bool DecayOwnerArmed;
    /// <summary>A decayed clone already exists in the subtree.</summary>
    internal readonly bool ClonePresent;
    /// <summary>A descendant's renderer is shared-shadow registered.</summary>
    internal readonly bool ShadowRegisteredSubtree;
    /// <summary>The subtree scan was cut short, so a clean result proves nothing.</summary>
    internal readonly bool Truncated;

    /// <summary>
    /// Truncated defaults to false, so a caller whose scan hit no bound need not pass it.
    /// </summary>
    internal CorpseFadeInput(bool decayCopy, bool shadowRegistered,
        bool decayOwnerArmed, bool clonePresent, bool shadowRegisteredSubtree,
        bool truncated = false) {
        DecayCopy = decayCopy;
        ShadowRegistered = shadowRegistered;
        DecayOwnerArmed = decayOwnerArmed;
        ClonePresent = clonePresent;
        ShadowRegisteredSubtree = shadowRegisteredSubtree;
        Truncated = truncated;
    }

    /// <summary>
    /// Every hazard is false and nothing is truncated, so Hazard returns None for this input.
    /// </summary>
    internal static CorpseFadeInput Safe => new(
        decayCopy: false, shadowRegistered: false,
        decayOwnerArmed: false, clonePresent: false,
        shadowRegisteredSubtree: false);

    /// <summary>Inputs we could not read — every hazard assumed present.</summary>
    internal static CorpseFadeInput Opaque => new(
        decayCopy: true, shadowRegistered: true,
        decayOwnerArmed: true, clonePresent: true,
        shadowRegisteredSubtree: true, truncated: true);
}

/// <summary>Everything <see cref="CorpseFadePolicy.SkipReason"/> needs in one place.</summary>
internal readonly struct CorpseFadePlan {
    internal readonly bool FadeEnabled;
    internal readonly bool CorpseEffects;
    internal readonly bool InLevel;
    internal readonly bool Paused;
    internal readonly bool PlayPatched;
    internal readonly bool PrefabSafe;
    internal readonly CorpseFadePoolState Pool;
    internal readonly bool HaveRenderer;
    internal readonly bool OffScene;
    internal readonly int ActiveFades;
    internal readonly CorpseFadeHazard Hazard;

    /// <summary>
    /// Hazard defaults to None. ActiveFades is weighed against MaxConcurrentFades only after every
    /// other check has passed.
    /// </summary>
    internal CorpseFadePlan(bool fadeEnabled, bool corpseEffects,
        bool inLevel, bool paused, bool playPatched, bool prefabSafe,
        CorpseFadePoolState pool, bool haveRenderer, bool offScene,
        int activeFades, CorpseFadeHazard hazard = CorpseFadeHazard.None) {
        FadeEnabled = fadeEnabled;
        CorpseEffects = corpseEffects;
        InLevel = inLevel;
        Paused = paused;
        PlayPatched = playPatched;
        PrefabSafe = prefabSafe;
        Pool = pool;
        HaveRenderer = haveRenderer;
        OffScene = offScene;
        ActiveFades = activeFades;
        Hazard = hazard;
    }
}

/// <summary>
/// One pool sample: the three counts plus the pool's settings.
/// </summary>
internal readonly struct CorpseFadePoolFacts {
    internal readonly CorpseFadePoolState State;
    /// <summary>Unused instances the pool has parked.</summary>
    internal readonly int Free;
    /// <summary>Instances currently held.</summary>
    internal readonly int Used;
    /// <summary>Total instances.</summary>
    internal readonly int Count;
    internal readonly int MinCount;
    internal readonly bool Dynamic;
    internal readonly bool AllowStealing;

    internal CorpseFadePoolFacts(CorpseFadePoolState state, int free, int used,
        int count, int minCount, bool dynamic, bool allowStealing) {
        State = state;
        Free = free;
        Used = used;
        Count = count;
        MinCount = minCount;
        Dynamic = dynamic;
        AllowStealing = allowStealing;
    }

    /// <summary>
    /// Every count is -1, so Describe prints each as "unreadable" and Classify gives Missing for
    /// these counts.
    /// </summary>
    internal static CorpseFadePoolFacts Missing =>
        new(CorpseFadePoolState.Missing, -1, -1, -1, -1, dynamic: false, allowStealing: false);

    internal bool IsReady => State == CorpseFadePoolState.Ready;

    /// <summary>Negative counts are unreadable, so they refuse to classify.</summary>
    internal static CorpseFadePoolState Classify(int free, int used, int count) {
        // Order matters: unreadable first, then the all-zero pool, then an empty free list. For
        // example, free 0, used 2, count 2 gives Exhausted, while free 0, used 0, count 0 gives
        // ZeroInstances.
        if (free < 0 || used < 0 || count < 0) return CorpseFadePoolState.Missing;
        if (free == 0 && used == 0 && count == 0) return CorpseFadePoolState.ZeroInstances;
        if (free <= 0) return CorpseFadePoolState.Exhausted;
        return CorpseFadePoolState.Ready;
    }

    /// <summary>The terminal line's copy of the reading; safe on null.</summary>
    internal static string DescribeLast(CorpseFadePoolFacts? last) =>
        last?.Describe() ?? "pool=not-sampled";

    internal string Describe() {
        var state = State == CorpseFadePoolState.Missing ? "missing"
            : State == CorpseFadePoolState.ZeroInstances ? "zero-instances"
            : State == CorpseFadePoolState.Exhausted ? "exhausted" : "ready";
        return $"pool={state};free={Token(Free)};used={Token(Used)}" +
               $";count={Token(Count)};min={Token(MinCount)}" +
               $";dynamic={Dynamic};steal={AllowStealing}";
    }

    /// <summary>
    /// Any negative count prints as "unreadable" rather than as a number.
    /// </summary>
    private static string Token(int value) =>
        value < 0 ? "unreadable" : value.ToString();
}


/// <summary>
/// Whether we fade the corpse ourselves, and the tokens that explain why not.
/// </summary>
internal static class CorpseFadePolicy {
    /// <summary>Length of the fade we start.</summary>
    internal const float FadeSeconds = 0.5f;
    /// <summary>Active instances we will hold across corpses at once.</summary>
    internal const int MaxConcurrentFades = 2;
    /// <summary>Stop actions: 0 none / 1 deactivate / 2 destroy.</summary>
    internal const int StopActionDeactivate = 1;
    /// <summary>Borrow polls per start attempt.</summary>
    internal const int MaxBorrowPolls = 3;
    internal const int StopActionNone = 0;
    internal const int StopActionDestroy = 2;
    /// <summary>
    /// Reaching either bound makes SubtreeVerdict return Truncated rather than Visit.
    /// </summary>
    internal const int ScanMaxDepth = 6;
    internal const int ScanMaxNodes = 64;
    internal const int AncestorMaxDepth = 8;
    internal const int SiblingMaxScan = 32;

    internal enum SubtreeStep {
        /// <summary>Inspect this host.</summary>
        Visit,
        /// <summary>No children, so there is nothing deeper to inspect.</summary>
        Leaf,
        /// <summary>A bound cut the walk short; the answer is unproven.</summary>
        Truncated,
    }

    /// <summary>
    /// Shortens a <paramref name="duration"/> so that the remaining part of
    /// the fade, from the current <paramref name="progress"/>, takes no more
    /// than <see cref="FadeSeconds"/>.
    ///
    /// The isFinite guards matter: asset floats can be NaN, and NaN fails
    /// every ordered comparison.
    /// </summary>
    internal static bool TryGameDuration(float duration, float progress, out float shortened) {
        // shortened starts as duration, so a false return leaves it unchanged.
        shortened = duration;
        if (!KillPolicy.IsFinite(duration) || duration <= 0f) return false;
        // progress must lie in [0, 1). At 1 nothing remains, and the division below would be by
        // zero.
        if (!KillPolicy.IsFinite(progress) || progress < 0f || progress >= 1f) return false;
        // For example, duration 4 at progress 0.5 leaves 2 s, so shortened becomes 0.5 / 0.5 = 1
        // and the remaining half takes 0.5 s. A remainder of 0.5 s or less keeps the duration as
        // it is.
        if ((1f - progress) * duration > FadeSeconds) shortened = FadeSeconds / (1f - progress);
        return true;
    }

    /// <summary>
    /// The most specific unavailable fact. The caller's settings tell it
    /// apart from a failed attempt, which outcomes cannot.
    /// </summary>
    internal static CorpseFadeSkip SkipReason(in CorpseFadePlan plan) {
        // The first failure wins. Settings come first, then level state, then the pool, then the
        // target, then hazards, with the concurrency cap last.
        if (!plan.FadeEnabled) return CorpseFadeSkip.Disabled;
        if (!plan.CorpseEffects) return CorpseFadeSkip.CorpseEffectsOff;
        if (!plan.InLevel) return CorpseFadeSkip.OffLevel;
        if (plan.Paused) return CorpseFadeSkip.Paused;
        if (plan.PlayPatched) return CorpseFadeSkip.PatchedByThirdParty;
        if (!plan.PrefabSafe) return CorpseFadeSkip.PrefabUnsafe;
        if (plan.Pool == CorpseFadePoolState.Missing) return CorpseFadeSkip.PoolMissing;
        // At zero instances there is nothing to borrow.
        if (plan.Pool == CorpseFadePoolState.ZeroInstances) return CorpseFadeSkip.ZeroInstances;
        // Any other pool state that is not Ready reads as no free instance.
        if (plan.Pool != CorpseFadePoolState.Ready) return CorpseFadeSkip.NoFreeInstance;
        if (!plan.HaveRenderer) return CorpseFadeSkip.NoRenderer;
        if (plan.OffScene) return CorpseFadeSkip.OffScene;
        if (plan.Hazard != CorpseFadeHazard.None) return CorpseFadeSkip.HazardousInput;
        // Checked last, so a plan at the cap still reports a more specific reason when one
        // applies.
        if (plan.ActiveFades >= MaxConcurrentFades) return CorpseFadeSkip.ConcurrencyCap;
        return CorpseFadeSkip.None;
    }

    /// <summary>True when nothing stands in the way of a fade.</summary>
    internal static bool ShouldAttempt(in CorpseFadePlan plan) =>
        SkipReason(plan) == CorpseFadeSkip.None;

    /// <summary>Refusals worth reporting rather than noise on every skipped kill.</summary>
    internal static bool IsReportable(CorpseFadeSkip skip) => skip switch {
        CorpseFadeSkip.Paused or CorpseFadeSkip.PatchedByThirdParty
            or CorpseFadeSkip.PrefabUnsafe or CorpseFadeSkip.PoolMissing
            or CorpseFadeSkip.NoFreeInstance or CorpseFadeSkip.PoolStarved
            or CorpseFadeSkip.ZeroInstances
            or CorpseFadeSkip.HazardousInput
            or CorpseFadeSkip.ConcurrencyCap => true,
        _ => false,
    };

    /// <summary>Receipt token for a skip.</summary>
    internal static string Reason(CorpseFadeSkip skip) => skip switch {
        CorpseFadeSkip.Disabled => "disabled",
        CorpseFadeSkip.CorpseEffectsOff => "corpse-effects-off",
        CorpseFadeSkip.OffLevel => "off-level",
        CorpseFadeSkip.Paused => "paused",
        CorpseFadeSkip.PatchedByThirdParty => "patched-by-third-party",
        CorpseFadeSkip.PrefabUnsafe => "prefab-unsafe",
        CorpseFadeSkip.PoolMissing => "pool-missing",
        CorpseFadeSkip.NoFreeInstance => "no-free-instance",
        CorpseFadeSkip.PoolStarved => "pool-starved",
        CorpseFadeSkip.ZeroInstances => "pool-zero-instances",
        CorpseFadeSkip.HazardousInput => "hazardous-input",
        CorpseFadeSkip.NoRenderer => "no-renderer",
        CorpseFadeSkip.OffScene => "off-scene",
        CorpseFadeSkip.ConcurrencyCap => "concurrency-cap",
        _ => "none",
    };

    /// <summary>Token for the underlying borrow/arm/probe/play path.</summary>
    internal static string Reason(CorpseFadeOutcome outcome) => outcome switch {
        CorpseFadeOutcome.Started => "started",
        CorpseFadeOutcome.StartedProbeUnknown => "probe-unknown",
        CorpseFadeOutcome.TargetMissing => "target-missing",
        CorpseFadeOutcome.ConcurrencyCap => "concurrency-cap",
        CorpseFadeOutcome.InstanceBusy => "instance-busy",
        CorpseFadeOutcome.InstanceTracked => "instance-tracked",
        CorpseFadeOutcome.InstanceGone => "instance-gone",
        CorpseFadeOutcome.PoolMissing => "pool-missing",
        CorpseFadeOutcome.NoFreeInstance => "no-free-instance",
        CorpseFadeOutcome.BorrowError => "borrow-error",
        CorpseFadeOutcome.ProbeUnknown => "probe-unknown",
        CorpseFadeOutcome.PoolUnverifiable => "pool-unverifiable",
        CorpseFadeOutcome.PoolArmFailed => "pool-arm-failed",
        CorpseFadeOutcome.PlayThrew => "play-threw",
        CorpseFadeOutcome.PlayNotObserved => "play-not-observed",
        _ => "unexpected",
    };

    /// <summary>Start is the single success both skip and retry logic read.</summary>
    internal static bool IsStarted(CorpseFadeOutcome outcome) =>
        outcome == CorpseFadeOutcome.Started;

    /// <summary>
    /// A native component is only safe to adopt when it asks for no stop
    /// action of its own.
    /// </summary>
    internal static bool NativeStopActionSafe(int stopAction) =>
        stopAction == StopActionNone;

    /// <summary>
    /// Decides the composed native route. Every game-owned refusal outranks
    /// the component being unavailable, so a disabled feature or a hidden
    /// corpse is reported as a skip rather than as a missing component.
    /// </summary>
    internal static CorpseFadeNativePath NativePath(in CorpseFadePlan plan,
        bool haveComponent, int stopAction, bool autoCleanup, bool playing) {
        // Unlike SkipReason, the renderer and scene checks come before the third-party patch
        // check, and pool state plays no part.
        if (!plan.FadeEnabled) return CorpseFadeNativePath.Disabled;
        if (!plan.CorpseEffects) return CorpseFadeNativePath.CorpseEffectsOff;
        if (!plan.InLevel) return CorpseFadeNativePath.OffLevel;
        if (plan.Paused) return CorpseFadeNativePath.Paused;
        if (!plan.HaveRenderer) return CorpseFadeNativePath.NoRenderer;
        if (plan.OffScene) return CorpseFadeNativePath.OffScene;
        if (plan.PlayPatched) return CorpseFadeNativePath.PatchedByThirdParty;
        if (!haveComponent) return CorpseFadeNativePath.NoComponent;
        // A stop action other than none, or auto cleanup turned off, makes the component unsafe.
        if (!NativeStopActionSafe(stopAction) || !autoCleanup) {
            return CorpseFadeNativePath.UnsafeComponent;
        }
        // Reached only once the component passed the safety check, so AlreadyPlaying always
        // implies a safe component.
        if (playing) return CorpseFadeNativePath.AlreadyPlaying;
        return CorpseFadeNativePath.Started;
    }

    internal static CorpseFadeArm ArmVerdict(bool threw, bool targetBound) {
        // A throw reports Failed even if the target ended up bound.
        if (threw) return CorpseFadeArm.Failed;
        if (!targetBound) return CorpseFadeArm.Refused;
        return CorpseFadeArm.Armed;
    }

    /// <summary>
    /// Every condition must hold. A copy or source of 0 counts as absent, and the copy must differ
    /// from both the source and the previous value. Nothing may be playing yet.
    /// </summary>
    internal static bool ArmComplete(
        bool targetBound,
        bool liveMesh,
        long copy,
        long source,
        long previous,
        bool playing) =>
        targetBound
        && liveMesh
        && copy != 0L
        && source != 0L
        && copy != source
        && copy != previous
        && !playing;

    /// <summary>
    /// All five must hold: same borrow, still alive, Idle, the same used node, and not already in
    /// the free list. An instance already parked as free is therefore not returned again.
    /// </summary>
    internal static bool MayReturn(bool sameBorrow, bool alive,
        CorpseFadeState state, bool sameUsedNode, bool inFree) =>
        sameBorrow && alive && state == CorpseFadeState.Idle
        && sameUsedNode && !inFree;

    /// <summary>The only native state that starts the corpse's normal fade.</summary>
    internal static bool ShouldAttemptNative(CorpseFadeNativePath path) =>
        path == CorpseFadeNativePath.Started;

    /// <summary>Refusals worth reporting rather than noise on every skipped kill.</summary>
    internal static bool IsReportableNative(CorpseFadeNativePath path) => path switch {
        CorpseFadeNativePath.NoComponent
            or CorpseFadeNativePath.UnsafeComponent
            or CorpseFadeNativePath.AlreadyPlaying => true,
        _ => false,
    };

    /// <summary>
    /// Uses the same set as IsReportableNative.
    /// </summary>
    internal static bool ShouldLogNativeRefusal(CorpseFadeNativePath path) =>
        IsReportableNative(path);

    /// <summary>
    /// All three names must match exactly. String equality here is ordinal and case-sensitive.
    /// </summary>
    internal static bool IsDelayedDecayCallback(
        string assembly, string type, string method) =>
        assembly == "MemoryLeakFix"
        && type == "MemoryLeakFix.Patches.DecayPatches"
        && method == "AddEndCallback";

    /// <summary>
    /// Machine-readable component state for activation receipts.
    /// </summary>
    internal static string NativeStateReceipt(CorpseFadeNativePath path,
        int stopAction, bool autoCleanup, bool playing) =>
        path == CorpseFadeNativePath.NoComponent
            ? "component=not-found;stopAction=n/a;autoCleanup=n/a;playing=n/a"
            : $"stopAction={stopAction};autoCleanup={autoCleanup};playing={playing}";

    /// <summary>
    /// Any path not listed, including a value outside the enum, maps to "unexpected".
    /// </summary>
    internal static string Reason(CorpseFadeNativePath path) => path switch {
        CorpseFadeNativePath.Started => "started",
        CorpseFadeNativePath.Disabled => "disabled",
        CorpseFadeNativePath.CorpseEffectsOff => "corpse-effects-off",
        CorpseFadeNativePath.OffLevel => "off-level",
        CorpseFadeNativePath.Paused => "paused",
        CorpseFadeNativePath.OffScene => "off-scene",
        CorpseFadeNativePath.NoRenderer => "no-renderer",
        CorpseFadeNativePath.NoComponent => "no-decay-component",
        CorpseFadeNativePath.UnsafeComponent => "unsafe-decay-component",
        CorpseFadeNativePath.AlreadyPlaying => "decay-already-playing",
        CorpseFadeNativePath.PatchedByThirdParty => "patched-by-third-party",
        _ => "unexpected",
    };

    /// <summary>
    /// The prefab contract the plan rests on: Deactivate at the end, with
    /// automatic cleanup enabled.
    /// </summary>
    internal static bool PrefabIsSafe(int stopAction, bool autoCleanup) =>
        stopAction == StopActionDeactivate && autoCleanup;

    /// <summary>
    /// The most specific reason this input is hazardous, worst first.
    /// An unread input arrives as <see cref="CorpseFadeInput.Opaque"/>,
    /// whose every flag is set true.
    /// </summary>
    internal static CorpseFadeHazard Hazard(in CorpseFadeInput input) {
        // The first match wins, so Opaque input, with every flag set, reports DecayCopy. Truncated
        // is checked last and is reported only when no concrete hazard was seen.
        if (input.DecayCopy) return CorpseFadeHazard.DecayCopy;
        if (input.ClonePresent) return CorpseFadeHazard.ClonePresent;
        if (input.ShadowRegistered) return CorpseFadeHazard.ShadowRegistered;
        if (input.ShadowRegisteredSubtree) return CorpseFadeHazard.ShadowRegisteredSubtree;
        if (input.DecayOwnerArmed) return CorpseFadeHazard.DecayOwnerArmed;
        if (input.Truncated) return CorpseFadeHazard.HierarchyUnproven;
        return CorpseFadeHazard.None;
    }

    internal static bool IsHazardous(in CorpseFadeInput input) =>
        Hazard(input) != CorpseFadeHazard.None;

    internal static string Reason(CorpseFadeHazard hazard) => hazard switch {
        CorpseFadeHazard.DecayCopy => "decay-copy",
        CorpseFadeHazard.ClonePresent => "clone-already-present",
        CorpseFadeHazard.ShadowRegistered => "shadow-registered",
        CorpseFadeHazard.ShadowRegisteredSubtree => "shadow-registered-subtree",
        CorpseFadeHazard.DecayOwnerArmed => "decay-owner-armed",
        CorpseFadeHazard.HierarchyUnproven => "hierarchy-unproven",
        _ => "none",
    };

    /// <summary>
    /// One step of the subtree walk. <see cref="SubtreeStep.Visit"/> means
    /// inspect this host and expand its children.
    /// </summary>
    internal static SubtreeStep SubtreeVerdict(int depth, int children, int visited) {
        // Leaf is checked before the bounds, so a childless host at a limit is still a Leaf. For
        // example, depth 6 with 0 children gives Leaf, and depth 6 with 3 children gives
        // Truncated. Depth 2 with 3 children after 64 visits also gives Truncated.
        if (children <= 0) return SubtreeStep.Leaf;
        if (depth >= ScanMaxDepth || visited >= ScanMaxNodes) return SubtreeStep.Truncated;
        return SubtreeStep.Visit;
    }

    /// <summary>
    /// An ancestry scan is truncated when it did not conclude while a parent
    /// was still left to walk.
    /// </summary>
    internal static bool AncestryTruncated(bool concluded, bool parentRemaining) =>
        !concluded && parentRemaining;

    /// <summary>
    /// True when some siblings were left unscanned.
    /// </summary>
    internal static bool SiblingScanTruncated(int children, int scanned) =>
        children > scanned;
}

internal enum CorpseFadeAttempt { Started, Finished, Retry, AtDeadline }

internal enum CorpseFadeBackoffStep { None, Starved, Recovered, CooldownExpired }

internal enum CorpseFadeArm { Armed, Refused, Failed }

/// <summary>Ok is the name DecayFadeTarget returns; the coordinator tests Borrowed.</summary>
internal enum CorpseFadeBorrow { PoolMissing, NoFreeInstance, Borrowed, Ok = Borrowed }

/// <summary>Playing is the name DecayFadeTarget returns; the coordinator tests Active.</summary>
internal enum CorpseFadeState { Unknown, Gone, Idle, Active, Playing = Active }

internal enum CorpseFadePoolState { Missing, ZeroInstances, Exhausted, Ready }

internal enum CorpseFadeHazard { None, DecayCopy, ClonePresent, ShadowRegistered, ShadowRegisteredSubtree, DecayOwnerArmed, HierarchyUnproven }

internal enum CorpseFadeSkip { None, Disabled, CorpseEffectsOff, OffLevel, Paused, PatchedByThirdParty, PrefabUnsafe, PoolMissing, ZeroInstances, NoFreeInstance, PoolStarved, NoRenderer, OffScene, HazardousInput, ConcurrencyCap }

internal enum CorpseFadeNativePath { Started, Disabled, CorpseEffectsOff, OffLevel, Paused, NoRenderer, OffScene, PatchedByThirdParty, NoComponent, UnsafeComponent, AlreadyPlaying }

internal enum CorpseFadeOutcome { Started, StartedProbeUnknown, TargetMissing, ConcurrencyCap, InstanceBusy, InstanceTracked, InstanceGone, PoolMissing, NoFreeInstance, BorrowError, ProbeUnknown, PoolUnverifiable, PoolArmFailed, PlayThrew, PlayNotObserved, Unexpected }
