// ============================================================================
// CorpseFade.cs - corpse dissolve through the game's own Decay effect.
//
// This module (off unless the feature flag is set):
//   1. reads public m_playing, m_stopAction, m_autoCleanup, m_decayRenderer, pool counters, and prefab defaults;
//   2. calls public Play(float) on the corpse's own component or on a pooled component;
//   3. can start the game's own DecayDelayed coroutine on the enemy;
//   4. steps aside when other Harmony patches touch Decay.Play or the delayed callback.
// ============================================================================
using System;
using System.Reflection;
using Enemies;
using HarmonyLib;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Decides, for each delayed corpse-fade attempt, whether to dissolve the corpse with the
    /// game's Decay effect and which route to use, and keeps counters and rate-limited log lines
    /// about it. TryBegin is the main entry: it gathers the settings, pause state, prefab defaults
    /// and a fresh pool sample, skips when Harmony patches on Decay.Play or postfixes on the
    /// skinned Decay.Initialize look risky, tries the corpse's own Decay first, and otherwise hands
    /// the pooled route to the coordinator with the nested DecayFadeTarget. StartGameCoroutine and
    /// ReuseGameFade are separate routes that start or adopt the game's own fade. The patch-scan
    /// result, the last pool sample, the backoff and all counters are static state shared by these
    /// calls, and Reset logs the totals and then clears them.
    /// </summary>
    internal static class CorpseFade
    {
        /// <summary>
        /// Shared by every attempt: TryStart runs the pooled path against Target, Sweep and Reset
        /// settle what it holds, and Active and the totals line read its counts.
        /// </summary>
        private static readonly CorpseFadeCoordinator Coordinator = new CorpseFadeCoordinator();
        /// <summary>
        /// One target object serves every pooled attempt, so its per-attempt fields always belong
        /// to whichever attempt last called BeginAttempt.
        /// </summary>
        private static readonly DecayFadeTarget Target = new DecayFadeTarget();
        /// <summary>
        /// Every log line in this class is written only when this object grants the key, the
        /// warning or the schedule id asked for; counters are updated whether or not the line is
        /// written.
        /// </summary>
        private static readonly CorpseFadeDiagnostics Diagnostics = new CorpseFadeDiagnostics();

        /// <summary>
        /// Adapter the coordinator drives: borrow a pooled Decay, arm it with the corpse renderer,
        /// play and probe it, then undo the arm and return it. Handles travel as plain objects and
        /// are cast back to Decay here.
        /// </summary>
        private sealed class DecayFadeTarget : ICorpseFadeTarget
        {
            /// <summary>
            /// TryBorrow records the handle, the pool pointer and the used-list node pointer;
            /// OwnsIdleBorrow compares all three later, so a handle from another borrow or a
            /// replaced pool does not match.
            /// </summary>
            private object _borrowedHandle;
            private IntPtr _borrowedPool;
            private IntPtr _usedNode;
            /// <summary>
            /// Ready fills this before Initialize and passes it to CorpseFadePolicy.ArmComplete
            /// next to the new copy's pointer; _previousKnown records whether that read succeeded,
            /// and without it no arm counts as bound.
            /// </summary>
            private IntPtr _previousCopy;                 // never stored as a typed native reference
            private bool _previousKnown;
            private Renderer _source;
            /// <summary>
            /// Only labels the arm log lines, so they can be matched to the attempt that TryBegin
            /// started.
            /// </summary>
            private int _scheduleId;

            // Session counters, reset on level cleanup.
            internal int ArmsAttempted;
            /// <summary>
            /// Each EndArm call adds one to ArmsAttempted; an exception adds to ArmsThrew, and an
            /// arm that neither threw nor bound adds to ArmsIncomplete.
            /// </summary>
            internal int ArmsThrew;
            internal int ArmsIncomplete;
            internal int ArmsBound;
            internal int SkinnedCalls;
            internal int MeshCalls;
            /// <summary>
            /// Static and left alone by ResetCounters, so arm numbers keep rising across levels and
            /// pair each begin line with its end line.
            /// </summary>
            private static int ArmSerial;
            /// <summary>
            /// Holds the note chosen by EndArm; LogFailure prints it when a pooled instance could
            /// not be verified.
            /// </summary>
            internal string LastArmDetail = "unset";

            /// <summary>
            /// Called by TryBegin just before Coordinator.TryStart. It clears the last attempt's
            /// borrow record so OwnsIdleBorrow cannot match a stale handle, but keeps the counters.
            /// </summary>
            internal void BeginAttempt(int scheduleId)
            {
                _scheduleId = scheduleId;
                _borrowedHandle = null;
                _borrowedPool = IntPtr.Zero;
                _usedNode = IntPtr.Zero;
                _previousCopy = IntPtr.Zero;
                _source = null;
                _previousKnown = false;
                LastArmDetail = "unset";
            }

            /// <summary>
            /// Does the same clearing as BeginAttempt and also zeroes the counters; ArmSerial is
            /// not reset.
            /// </summary>
            internal void ResetCounters()
            {
                SkinnedCalls = 0;
                MeshCalls = 0;
                ArmsAttempted = 0;
                ArmsThrew = 0;
                ArmsIncomplete = 0;
                ArmsBound = 0;
                _borrowedHandle = null;
                _borrowedPool = IntPtr.Zero;
                _usedNode = IntPtr.Zero;
                _previousCopy = IntPtr.Zero;
                _source = null;
                _previousKnown = false;
                LastArmDetail = "unset";
            }

            /// <summary>
            /// The free count is checked before GetInstance, so an empty pool reports
            /// NoFreeInstance without asking the pool for an instance; an exception or a null
            /// instance maps to the same result.
            /// </summary>
            public CorpseFadeBorrow TryBorrow(out object handle)
            {
                handle = null;
                var pool = Decay.pool;
                if (pool == null) return CorpseFadeBorrow.PoolMissing;
                if (pool.freeInstanceCount <= 0) return CorpseFadeBorrow.NoFreeInstance;

                Decay borrowed;
                try { borrowed = Decay.GetInstance(); }
                catch (Exception) { return CorpseFadeBorrow.NoFreeInstance; }
                if (borrowed == null) return CorpseFadeBorrow.NoFreeInstance;

                handle = borrowed;
                _borrowedHandle = borrowed;
                _borrowedPool = pool.Pointer;
                // Stores IntPtr.Zero when the used list has no node for the borrowed object.
                _usedNode = pool.m_usedInstances.Find(borrowed.gameObject)?.Pointer ?? IntPtr.Zero;
                return CorpseFadeBorrow.Ok;
            }

            public CorpseFadeState Probe(object handle)
            {
                // Both checks are needed: the type test rejects objects that are not a Decay, and
                // Unity's == null catches a destroyed Decay whose managed wrapper still exists.
                if (!(handle is Decay component)) return CorpseFadeState.Gone;
                if (component == null) return CorpseFadeState.Gone;
                return component.m_playing ? CorpseFadeState.Playing : CorpseFadeState.Idle;
            }

            /// <summary>
            /// A handle that is not a Decay is ignored without error.
            /// </summary>
            public void Play(object handle, float seconds)
            {
                if (!(handle is Decay component)) return;
                component.Play(seconds);
            }

            /// <summary>
            /// Arms the borrowed instance the game's way: Initialize with the corpse renderer, then
            /// m_targetRenderer is read back. Nothing is destroyed here; the coordinator releases a
            /// refused or failed arm.
            /// </summary>
            public CorpseFadeArm Ready(object handle, object? renderer)
            {
                // The direct cast assumes the handle came from TryBorrow; any other object throws
                // here before any counter moves.
                var component = (Decay)handle;
                _source = renderer as Renderer;
                // A renderer that cannot be resolved returns Refused before the arm counters, the
                // serial or the log lines change.
                if (!FadeRendererCast.TryResolve(_source, out var skinned, out var mesh))
                    return CorpseFadeArm.Refused;
                // The copy held before arming is kept as a pointer. If it cannot be read, a new
                // copy is never proven distinct from it.
                try
                {
                    var previous = component.m_decayRenderer;
                    _previousCopy = previous == null ? IntPtr.Zero : previous.Pointer;
                    _previousKnown = true;
                }
                catch (Exception error) { Warn(error); }
                // Used only in log lines to say which Initialize overload ran.
                string overload = skinned != null ? "skinned" : "mesh";
                int serial = ++ArmSerial;
                BeginArm(_source, overload, serial);
                // All facts start false, so a throw part-way leaves the facts not yet read as
                // false in the end log and in the verdict.
                bool threw = false, targetBound = false, copyPresent = false, copyLive = false, playing = false;
                long copyPointer = 0L;
                try
                {
                    // Initialize receives an empty feature list.
                    var features = new Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature>();
                    // The overload counter moves before the call, so a call that throws is still
                    // counted in the totals.
                    if (skinned != null) { SkinnedCalls++; component.Initialize(skinned, features); }
                    else { MeshCalls++; component.Initialize(mesh, features); }
                    // Pointers are compared, so a wrapper of the other renderer type still counts
                    // as the same native renderer.
                    var target = component.m_targetRenderer;
                    targetBound = target != null && target.Pointer == _source.Pointer;
                    var copy = component.m_decayRenderer;
                    // A copy counts as present only when it is non-null and has a non-zero native
                    // pointer; copyPointer stays 0 otherwise.
                    copyPresent = copy != null && copy.Pointer != IntPtr.Zero;
                    copyPointer = copyPresent ? copy.Pointer.ToInt64() : 0L;
                    copyLive = FadeRendererCast.HasLiveCopy(copy);
                    playing = component.m_playing;
                }
                catch (Exception error) { threw = true; Warn(error); }
                // The verdict reads threw and bound only; a failed arm is left for the coordinator
                // to undo, as the summary says.
                bool bound = _previousKnown && CorpseFadePolicy.ArmComplete(targetBound, copyLive,
                    copyPointer, _source.Pointer.ToInt64(), _previousCopy.ToInt64(), playing);
                EndArm(_source, overload, serial, threw, targetBound, copyPresent, copyLive, playing, bound);
                return CorpseFadePolicy.ArmVerdict(threw, bound);
            }

            /// <summary>
            /// True only for this attempt's borrow, still alive and idle, on the used-list node
            /// TryBorrow recorded in the same pool, and not yet in the free list.
            /// </summary>
            public bool OwnsIdleBorrow(object handle)
            {
                // The as-cast gives null for a handle of any other type.
                var component = handle as Decay;
                // Unity's overloaded == treats a destroyed instance as absent.
                bool alive = component != null;
                var pool = Decay.pool;
                var go = alive ? component.gameObject : null;
                // Passes five facts to MayReturn: same handle reference as the borrow, alive,
                // probe state, same pool pointer with the same used-list node, and whether the
                // object already sits in the free list.
                return CorpseFadePolicy.MayReturn(
                    ReferenceEquals(handle, _borrowedHandle),
                    alive,
                    Probe(handle),
                    go != null && pool != null && pool.Pointer == _borrowedPool
                        && (pool.m_usedInstances.Find(go)?.Pointer ?? IntPtr.Zero) == _usedNode,
                    go != null && pool != null && pool.m_freeInstances.Contains(go));
            }

            /// <summary>
            /// Undoes the arm with the game's own Decay.Cleanup. True once the instance is idle and
            /// holds no copy.
            /// </summary>
            public bool Cleanup(object handle)
            {
                // Reports success only when, after Cleanup, the instance is not playing and
                // m_decayRenderer reads null.
                var component = (Decay)handle;
                component.Cleanup();
                return !component.m_playing && component.m_decayRenderer == null;
            }

            /// <summary>
            /// _borrowedHandle is cleared before pool.Return, so OwnsIdleBorrow refuses this handle
            /// from now on even if Return throws.
            /// </summary>
            public bool Return(object handle)
            {
                var component = (Decay)handle;
                var pool = Decay.pool;
                var go = component.gameObject;
                _borrowedHandle = null;
                pool.Return(go);
                // Decay.pool is read again: the result is true only when the same pool is still
                // installed, the object has left the used list and it now sits in the free list.
                var current = Decay.pool;
                return current != null
                    && current.Pointer == pool.Pointer
                    && !pool.m_usedInstances.Contains(go)
                    && pool.m_freeInstances.Contains(go);
            }

            /// <summary>
            /// The pool facts here come from PoolFacts, which does not overwrite _lastPoolFacts.
            /// </summary>
            private void BeginArm(Renderer target, string overload, int serial)
            {
                if (!Diagnostics.AllowLine("arm-begin")) return;
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=arm;phase=begin;arm={serial};scheduleId={_scheduleId};overload={overload};renderer={Pointer(target)};{CorpseFade.PoolFacts().Describe()};note=attempt-context-not-native-caller-proof");
            }

            /// <summary>
            /// Counters and LastArmDetail are updated before the log gate, so the totals stay
            /// complete when the line is dropped.
            /// </summary>
            private void EndArm(Renderer target, string overload, int serial, bool threw, bool targetBound,
                bool copyPresent, bool copyLive, bool playing, bool bound)
            {
                ArmsAttempted++;
                if (threw) ArmsThrew++;
                if (!threw && !bound) ArmsIncomplete++;
                if (bound) ArmsBound++;
                // The first failing check wins, in this order: exception, target mismatch, no
                // copy, dead copy, still playing, copy not distinct. For example, a bound target
                // with a live copy and m_playing true reads "still-playing".
                LastArmDetail = threw ? "exception"
                    : !targetBound ? "target-mismatch"
                    : !copyPresent ? "incomplete-no-copy"
                    : !copyLive ? "incomplete-no-mesh"
                    : playing ? "still-playing"
                    : !bound ? "copy-not-distinct"
                    : "complete";
                // Successful and failed arms are gated under separate keys, "arm-end" and
                // "arm-anomaly".
                if (!CorpseFade.Diagnostics.AllowLine(bound ? "arm-end" : "arm-anomaly")) return;
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=arm;phase=end;arm={serial};scheduleId={_scheduleId};overload={overload};renderer={Pointer(target)};threw={threw};targetBound={targetBound};copy={(copyPresent ? "present" : "missing")};copyLive={copyLive};playing={playing};bound={bound};{CorpseFade.PoolFacts().Describe()};arms={ArmsAttempted};incomplete={ArmsIncomplete};note={LastArmDetail}");
            }

            /// <summary>
            /// Formats the native pointer in hex, e.g. a pointer of 6699 prints as "0x1A2B"; null
            /// gives "none" and a read error gives "unreadable".
            /// </summary>
            private static string Pointer(Renderer renderer)
            {
                try { return renderer == null ? "none" : "0x" + renderer.Pointer.ToInt64().ToString("X"); }
                catch (Exception) { return "unreadable"; }
            }
        }

        // Patch-scan cache. A reset forces one fresh scan.
        private static bool _patchChecked;
        /// <summary>
        /// Meaningful only once _patchChecked is true; Reset clears both so the next attempt scans
        /// again.
        /// </summary>
        private static bool _playPatched;
        /// <summary>
        /// Cached lookup of the skinned Initialize overload used by ReadDelayedCallbackRisk.
        /// </summary>
        private static MethodInfo _skinnedInitialize;
        /// <summary>
        /// Held in a field so _frameRisk.Get is handed the same delegate on every call.
        /// </summary>
        private static readonly Func<string> ReadCallbackRisk = ReadDelayedCallbackRisk;
        /// <summary>
        /// Returned as a risk reason whenever the postfix scan cannot be read, so an unreadable
        /// scan blocks the fade.
        /// </summary>
        private const string PatchReadFailed = "init-patches-unreadable";
        /// <summary>
        /// Risk result kept against Time.frameCount; Reset replaces it with default.
        /// </summary>
        private static CorpseFadeFrameRisk _frameRisk;

        // Internal counters for end-of-level receipts
        private static int _compatBeforeScan;
        /// <summary>
        /// _compatBeforeScan counts only SkipBeforeSelection's compatibility skips, while
        /// _compatSkipped counts those and TryBegin's.
        /// </summary>
        private static int _compatSkipped;
        private static int _started;
        private static int _deferred;
        private static int _skipped;
        private static int _failed;
        /// <summary>
        /// Counters for the game-owned routes; Reset logs them on their own line and zeroes them
        /// separately.
        /// </summary>
        private static int _gameReused;
        private static int _gameRetimed;
        private static int _gameCoroutines;

        // Game-owned path: ES_Dead.DecayDelayed, resolved by reflection.
        private static MethodInfo _decayDelayed;
        /// <summary>
        /// First argument passed to DecayDelayed; the second is CorpseFadePolicy.FadeSeconds.
        /// </summary>
        private const float GameCoroutineDelay = 0.1f;

        // Pool-starvation backoff.
        private static CorpseFadeBackoff _backoff;
        /// <summary>
        /// Counts attempts skipped as PoolStarved, whether by the early backoff check or by the
        /// policy.
        /// </summary>
        private static int _backedOff;
        /// <summary>
        /// Set by every SamplePool call; StillWithoutInstances reads it and the totals line
        /// describes it.
        /// </summary>
        private static CorpseFadePoolFacts? _lastPoolFacts;
        /// <summary>
        /// Zero-instance skips that were not deferred; deferred ones go to _deadlineWaits instead.
        /// </summary>
        private static int _zeroSkipped;
        private static int _deadlineWaits;

        /// <summary>
        /// True while the last sampled pool had zero instances and a fresh
        /// sample still reports zero instances, with the feature enabled.
        /// </summary>
        internal static bool StillWithoutInstances()
        {
            // The cached pool state is checked first; a fresh sample is taken only
            // when the cache already reports zero instances.
            bool lastSampleZero = _lastPoolFacts.HasValue
                && _lastPoolFacts.Value.State == CorpseFadePoolState.ZeroInstances;
            if (!lastSampleZero) return false;
            // Before a patch scan has run, _playPatched means nothing, so no wait is reported.
            if (!_patchChecked) return false;
            if (_playPatched) return false;
            if (Plugin.CorpseFade?.Value != true) return false;       // the corpse fade is opt-in
            if (Plugin.CorpseEffects?.Value == false) return false;
            if (Paused()) return false;
            // SamplePool also overwrites _lastPoolFacts with this new sample.
            return SamplePool().State == CorpseFadePoolState.ZeroInstances;
        }

        /// <summary>
        /// Counts a wait at the deadline and asks the caller to wait.
        /// </summary>
        internal static CorpseFadeAttempt WaitAtDeadline()
        {
            // Only counts; TryBegin returns this result for a zero-instance skip when the caller
            // allows deferral.
            _deadlineWaits++;
            return CorpseFadeAttempt.AtDeadline;
        }

        /// <summary>Concurrently fading corpses.</summary>
        internal static int Active => Coordinator.Active;

        /// <summary>
        /// Compatibility with third-party Harmony patches is a public-metadata
        /// fact known before either delayed callback runs. Skips when Harmony
        /// reports patches on Decay.Play or a delayed decay callback.
        /// </summary>
        internal static bool SkipBeforeSelection(bool offScene, bool inLevel, int scheduleId)
        {
            // Returning false here means "not skipped now": out-of-scene, disabled or paused cases
            // are left to TryBegin's own checks.
            try
            {
                if (offScene || !inLevel) return false;
                if (Plugin.CorpseFade?.Value != true) return false;
                if (Plugin.CorpseEffects?.Value == false) return false;
                if (Paused()) return false;

                // Scans Decay.Play at most once between Resets.
                CheckPlayPatches();
                // Decay.Play patches take precedence; otherwise the delayed-callback risk string
                // is used, which is null when no risk was found.
                string compatReason = _playPatched
                    ? CorpseFadePolicy.Reason(CorpseFadeSkip.PatchedByThirdParty)
                    : DelayedCallbackRisk();
                if (compatReason == null) return false;

                _compatBeforeScan++;
                _compatSkipped++;
                // The specific compatibility reason is logged in place of the generic skip reason.
                LogSkip(CorpseFadeSkip.PatchedByThirdParty, CorpseFadeHazard.None, scheduleId, compatReason);
                return true;
            }
            catch (Exception)
            {
                // On any error, skip rather than run the fade.
                return true;
            }
        }

        /// <summary>Read-only renderer guard.</summary>
        internal static bool IsSafeInput(object renderer)
        {
            var unityRenderer = renderer as Renderer;
            // The first test catches a reference null or another type, the second a destroyed
            // Unity object.
            if ((object)unityRenderer == null || unityRenderer == null) return false;
            CorpseFadeInput input = FadeRendererCast.Observe(unityRenderer);
            return !CorpseFadePolicy.IsHazardous(in input);
        }

        /// <summary>Entry point for every delayed Decay.Play attempt.</summary>
        internal static CorpseFadeAttempt TryBegin(Renderer renderer, bool offScene, bool inLevel,
            int scheduleId, Decay native = null, bool deferTransient = false)
        {
            try
            {
                // The patch scan runs first so _playPatched is settled for every check below.
                CheckPlayPatches();
                // The fade needs CorpseFade explicitly on, while CorpseEffects counts as on when
                // the setting is missing.
                bool enabled = Plugin.CorpseFade != null && Plugin.CorpseFade.Value;
                bool effects = Plugin.CorpseEffects == null || Plugin.CorpseEffects.Value;
                bool paused = Paused();
                bool prefabSafe = PrefabIsSafe();
                // Sampling on every attempt keeps _lastPoolFacts current for
                // StillWithoutInstances.
                CorpseFadePoolFacts pool = SamplePool();
                // The callback risk is only consulted when everything else would let a fade run
                // and there is a native component or a pool with instances; otherwise compatReason
                // is null and the normal skip logic decides.
                string compatReason = enabled && effects && inLevel && !paused && !_playPatched
                    && !offScene && renderer != null
                    && (native != null || pool.State != CorpseFadePoolState.ZeroInstances)
                    ? DelayedCallbackRisk() : null;
                if (compatReason != null)
                {
                    _compatSkipped++;
                    LogSkip(CorpseFadeSkip.PatchedByThirdParty, CorpseFadeHazard.None,
                        scheduleId, compatReason);
                    return CorpseFadeAttempt.Finished;
                }
                // & binds tighter than &&, so this reads (enabled & effects & inLevel) && !paused
                // && (!_playPatched & prefabSafe); all six must hold.
                bool planReady = enabled & effects & inLevel && !paused && !_playPatched
                    & prefabSafe;
                // A missing or empty pool clears the backoff; otherwise the backoff gets an
                // observation only when the plan is ready, and LogBackoff writes nothing for a
                // None step.
                if (pool.State == CorpseFadePoolState.Missing
                    || pool.State == CorpseFadePoolState.ZeroInstances)
                    _backoff.Reset();
                else if (planReady)
                    LogBackoff(_backoff.Observe(pool.IsReady, Coordinator.Active, Now()), in pool);
                // Bodies without their own component are skipped while the
                // exhausted pool is backed off.
                if (planReady && native == null && !pool.IsReady
                    && pool.State == CorpseFadePoolState.Exhausted
                    && !_backoff.MayAttempt(false))
                {
                    // This skip happens before the renderer is examined, so no hazard is reported
                    // with it.
                    _backedOff++;
                    LogSkip(CorpseFadeSkip.PoolStarved, CorpseFadeHazard.None,
                        scheduleId);
                    return CorpseFadeAttempt.Finished;
                }
                // The observation is read-only; its hazard also goes into the plan.
                CorpseFadeInput input = FadeRendererCast.Observe(renderer);
                CorpseFadeHazard hazard = CorpseFadePolicy.Hazard(in input);
                // Renderer presence is tested with both Unity's == and a reference check.
                var plan = new CorpseFadePlan(enabled, effects, inLevel, paused,
                    _playPatched, prefabSafe, pool.State,
                    renderer != null && (object)renderer != null,
                    offScene, Coordinator.Active, hazard);

                // The corpse's own component is tried first; success there bypasses the pooled
                // path and the coordinator.
                if (TryNative(in plan, native, renderer, scheduleId))
                {
                    _started++;
                    return CorpseFadeAttempt.Started;
                }

                // When the policy refuses the pooled path, the skip reason decides between
                // waiting, retrying and finishing.
                if (!CorpseFadePolicy.ShouldAttempt(in plan))
                {
                    CorpseFadeSkip skip = CorpseFadePolicy.SkipReason(in plan);
                    if (skip == CorpseFadeSkip.ZeroInstances) // delayed callback fired after pool cleanup
                    {
                        // With deferral allowed, an empty pool at the deadline waits instead of
                        // being counted as a skip.
                        if (deferTransient) return WaitAtDeadline();
                        _zeroSkipped++;
                    }
                    // Hazard skips never enter the backoff.
                    if (skip == CorpseFadeSkip.NoFreeInstance && !_backoff.MayAttempt(pool.IsReady))
                        skip = CorpseFadeSkip.PoolStarved;
                    // Counts PoolStarved whether the policy gave it or the backoff check just
                    // above turned NoFreeInstance into it.
                    if (skip == CorpseFadeSkip.PoolStarved)
                        _backedOff++;
                    // Transient skips become Retry only when the caller allows deferral; others
                    // are logged and finished.
                    if (deferTransient && CorpseFadeRetry.IsTransient(skip))
                        return Defer(CorpseFadePolicy.Reason(skip));
                    LogSkip(skip, hazard, scheduleId);
                    return CorpseFadeAttempt.Finished;
                }

                // Must come right before TryStart so the target's borrow record belongs to this
                // attempt.
                Target.BeginAttempt(scheduleId);
                if (!Coordinator.TryStart(Target, renderer, out CorpseFadeOutcome result))
                {
                    // Transient failures are retried under the same rule as transient skips; the
                    // rest are logged and finished.
                    if (deferTransient && CorpseFadeRetry.IsTransient(result))
                        return Defer(CorpseFadePolicy.Reason(result));
                    LogFailure(result, scheduleId);
                    return CorpseFadeAttempt.Finished;
                }

                // A start whose play state could not be confirmed is not counted in _started and
                // returns Finished.
                if (result == CorpseFadeOutcome.StartedProbeUnknown)
                {
                    LogStartedUnknown(scheduleId, renderer);
                    return CorpseFadeAttempt.Finished;
                }
                _started++;
                LogStarted(scheduleId, renderer);
                return CorpseFadeAttempt.Started;
            }
            catch (Exception error)
            {
                // Any exception counts as a failure and returns Finished.
                _failed++;
                Warn(error);
                return CorpseFadeAttempt.Finished;
            }
        }

        /// <summary>
        /// Every deferral is counted, but the waiting line is gated per reason.
        /// </summary>
        private static CorpseFadeAttempt Defer(string reason)
        {
            _deferred++;
            if (Diagnostics.AllowLine("waiting:" + reason))
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=waiting;reason={reason};note=bounded-pre-cleanup-retry");
            return CorpseFadeAttempt.Retry;
        }

        /// <summary>
        /// Game-owned delayed fade: starts ES_Dead.DecayDelayed(0.1f, 0.5f)
        /// as a coroutine on the enemy when the pooled path is not ready and
        /// the corpse's own component is not already playing.
        /// </summary>
        internal static bool StartGameCoroutine(ES_Dead dead, EnemyAgent enemy, int scheduleId)
        {
            // Same gate as the other routes: the fade setting on, effects not off, not paused, no
            // Decay.Play patches.
            if (Plugin.CorpseFade?.Value != true) return false;
            if (Plugin.CorpseEffects?.Value == false) return false;
            if (Paused()) return false;
            CheckPlayPatches();
            if (_playPatched) return false;
            if (DelayedCallbackRisk() != null) return false;       // fail closed
            try
            {
                // A ready pool leaves the fade to the pooled path.
                if (SamplePool().IsReady) return false;
                // Null arguments are checked only after the pool sample, so a ready pool returns
                // false first.
                if (dead == null || enemy == null) return false;
                var existing = dead.m_decay;
                if (existing != null && existing.m_playing) return false;      // native already running
                MethodInfo decayDelayed = ResolveDecayDelayed();
                if (decayDelayed == null)
                {
                    LogFallback("game-coroutine-unavailable", scheduleId);
                    return false;
                }
                // Invoke only builds the game's enumerator; nothing fades until StartCoroutine
                // drives it on the enemy.
                Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase ienumerator =
                    decayDelayed.Invoke(dead, new object[] { GameCoroutineDelay, CorpseFadePolicy.FadeSeconds })
                        as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (ienumerator == null || ienumerator.Pointer == IntPtr.Zero)
                {
                    LogFallback("game-coroutine-unavailable", scheduleId);
                    return false;
                }
                // The native enumerator pointer is wrapped as an Il2CppSystem IEnumerator so
                // Unity's StartCoroutine accepts it.
                enemy.StartCoroutine(new Il2CppSystem.Collections.IEnumerator(ienumerator.Pointer));
            }
            catch (Exception error)
            {
                Warn(error);
                LogFallback("game-coroutine-threw", scheduleId);
                return false;
            }
            // Kept apart from the start so an error while counting or logging still returns true
            // once the coroutine runs.
            try
            {
                _gameCoroutines++;
                if (Diagnostics.ClaimTerminal(scheduleId))
                    Plugin.Instance?.Log.LogInfo(
                        $"[CORPSE] fade=begun;path=game-coroutine;seconds={CorpseFadePolicy.FadeSeconds:0.00};delay={GameCoroutineDelay:0.00};scheduleId={scheduleId};note=game-owned-decaydelayed-no-patch");
            }
            catch (Exception error) { Warn(error); }
            return true;
        }

        /// <summary>
        /// Game-owned fade already running: adopts the corpse's own playing Decay instead of
        /// starting a second fade. A fade with more than 0.5 s left is shortened to end in 0.5 s.
        /// </summary>
        internal static bool ReuseGameFade(Decay native, int scheduleId)
        {
            // Same gate as StartGameCoroutine except the patch checks, since no new Play call is
            // made here.
            if (Plugin.CorpseFade?.Value != true) return false;
            if (Plugin.CorpseEffects?.Value == false) return false;
            if (Paused()) return false;
            float duration, shortened;
            bool retimed;
            try
            {
                // Only a component that is already playing is adopted; anything else returns false
                // so another route can run.
                if (native == null || !native.m_playing) return false;
                duration = native.m_duration;
                // A non-finite or out-of-range duration or progress keeps the fade as it is.
                retimed = CorpseFadePolicy.TryGameDuration(duration, native.m_progress, out shortened)
                    && shortened != duration;
                // Writing m_duration changes the fade already running; nothing is restarted.
                if (retimed) native.m_duration = shortened;
            }
            catch (Exception error)
            {
                Warn(error);
                return false;
            }
            // Counting and logging sit in their own try, as in StartGameCoroutine.
            try
            {
                // A reuse is counted even when the duration was left as it is.
                _gameReused++;
                if (retimed) _gameRetimed++;
                if (Diagnostics.ClaimTerminal(scheduleId))
                    Plugin.Instance?.Log.LogInfo(
                        $"[CORPSE] fade=begun;path=game-reuse;duration={duration:0.00};applied={shortened:0.00};retimed={retimed};scheduleId={scheduleId};note=game-own-decay-already-playing");
            }
            catch (Exception error) { Warn(error); }
            return true;
        }

        /// <summary>
        /// Resolves DecayDelayed(float, float) on ES_Dead, walking the base chain.
        /// The result is cached once found.
        /// </summary>
        private static MethodInfo ResolveDecayDelayed()
        {
            // Only a found method is cached; a failed lookup is tried again on the next call.
            if (_decayDelayed != null) return _decayDelayed;
            try
            {
                // Searches one declared level at a time up to object, so the most derived
                // DecayDelayed(float, float) wins.
                for (Type t = typeof(ES_Dead); t != null && t != typeof(object); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod("DecayDelayed",
                        BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(float), typeof(float) }, null);
                    if (m != null) { _decayDelayed = m; return m; }
                }
            }
            catch (Exception error) { Warn(error); }
            return null;
        }

        private static bool TryNative(in CorpseFadePlan plan, Decay native,
            Renderer renderer, int scheduleId)
        {
            // Without a native component these defaults reach the policy together with native !=
            // null being false.
            int stopAction = -1;
            bool autoCleanup = false;
            bool playing = true;
            if (native != null)
            {
                try
                {
                    // An unreadable native state ends this route with a fallback line, so TryBegin
                    // moves on to the pooled path.
                    stopAction = (int)native.m_stopAction;
                    autoCleanup = native.m_autoCleanup;
                    playing = native.m_playing;
                }
                catch (Exception error)
                {
                    Warn(error);
                    LogFallback("native-state-unreadable", scheduleId);
                    return false;
                }
            }
            // The policy chooses the native path from the plan and the native state; the refusal
            // is logged only where the policy asks for it.
            CorpseFadeNativePath path = CorpseFadePolicy.NativePath(
                in plan, native != null, stopAction, autoCleanup, playing);
            if (!CorpseFadePolicy.ShouldAttemptNative(path))
            {
                LogNativeUnavailable(path, stopAction, autoCleanup, playing, scheduleId);
                return false;
            }
            try
            {
                // A target, a readable copy with a non-zero pointer and a live copy are checked in
                // that order, each failure with its own fallback reason.
                if (!FadeRendererCast.HasTarget(native))
                {
                    LogFallback("native-not-initialized", scheduleId);
                    return false;
                }
                Renderer copy;
                try { copy = native.m_decayRenderer; }
                catch (Exception readError) { Warn(readError); LogFallback("native-clone-unreadable", scheduleId); return false; }
                if (copy == null || copy.Pointer == IntPtr.Zero)
                {
                    LogFallback("native-no-clone", scheduleId);
                    return false;
                }
                if (!FadeRendererCast.HasLiveCopy(copy))
                {
                    LogFallback("native-bad-clone", scheduleId);
                    return false;
                }
                // Plays for the same FadeSeconds the pooled and coroutine routes use.
                native.Play(CorpseFadePolicy.FadeSeconds);
            }
            catch (Exception error)
            {
                Warn(error);
                LogFallback("native-threw", scheduleId);
                return false;
            }
            bool playingNow = false;
            // An unreadable play state counts as not playing.
            try { playingNow = native.m_playing; } catch (Exception error) { Warn(error); }
            // A Play that did not start playing falls back, so TryBegin may still try the pooled
            // path.
            if (!playingNow)
            {
                LogFallback("native-not-playing", scheduleId);
                return false;
            }
            // Only the log line depends on ClaimTerminal; the native start returns true either
            // way.
            if (Diagnostics.ClaimTerminal(scheduleId))
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=begun;path=native-decay;seconds={CorpseFadePolicy.FadeSeconds:0.00};renderer={FadeRendererCast.Describe(renderer)};stopAction={stopAction};autoCleanup={autoCleanup};scheduleId={scheduleId};note=corpse-own-component-no-borrow");
            return true;
        }

        private static void LogFallback(string reason, int scheduleId)
        {
            // Gated per reason, so repeats of the same fallback reason can be dropped.
            if (!Diagnostics.AllowLine(reason)) return;
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] fade=fallback;reason={reason};scheduleId={scheduleId};note=pooled-path-or-hide");
        }

        private static void LogNativeUnavailable(CorpseFadeNativePath path, int stopAction,
            bool autoCleanup, bool playing, int scheduleId)
        {
            // Some native refusals are not logged; ShouldLogNativeRefusal decides which.
            if (!CorpseFadePolicy.ShouldLogNativeRefusal(path)) return;
            if (!Diagnostics.AllowLine(CorpseFadePolicy.Reason(path))) return;
            string state = CorpseFadePolicy.NativeStateReceipt(path, stopAction, autoCleanup, playing);
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] fade=native-unavailable;reason={CorpseFadePolicy.Reason(path)};{state};scheduleId={scheduleId}");
        }

        /// <summary>Periodic sweep: settle held (probe-unknown) fades.</summary>
        internal static void Sweep()
        {
            try
            {
                // Coordinator.Sweep returns a count; a warning is written only when it is above
                // zero and a warning is allowed.
                if (Coordinator.Sweep(Target) > 0 && Diagnostics.AllowWarning())
                    Plugin.Instance?.Log.LogWarning(
                        $"[CORPSE] fade=held;reason=probe-unknown;active={Coordinator.Active}");
            }
            catch (Exception error) { Warn(error); }
        }

        internal static void Reset()
        {
            try
            {
                // Fades still held are settled before the counters below are logged and cleared.
                if (Coordinator.Reset(Target) > 0 && Diagnostics.AllowWarning())
                    Plugin.Instance?.Log.LogWarning(
                        $"[CORPSE] fade=reset-held;reason=probe-unknown;active={Coordinator.Active}");
            }
            catch (Exception error) { Warn(error); }
            // Clearing the cache makes the next attempt rescan Decay.Play.
            _patchChecked = false;
            _playPatched = false;
            // Read before Diagnostics.Reset, which clears it.
            int suppressed = Diagnostics.TerminalSuppressed;
            if (suppressed > 0)
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=summary;terminal-suppressed={suppressed};cap={CorpseFadeDiagnostics.MaxTerminalPerLevel};note=more-corpuses-than-the-terminal-allowance-this-level");
            Diagnostics.Reset();
            // Game-route totals are logged only when any game route started.
            if (_gameReused + _gameCoroutines > 0)
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=game-reuse-totals;reused={_gameReused};retimed={_gameRetimed};coroutines={_gameCoroutines};note=starts-only-not-completions-or-pool-returns");
            _gameCoroutines = _gameRetimed = _gameReused = 0;
            // Totals are written before the counters are zeroed, and only when one of the summed
            // counters is above zero.
            if (_started + _deferred + _skipped + _failed + _backedOff + _deadlineWaits + Coordinator.UnknownStates > 0)
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=totals;started={_started};deferredAttempts={_deferred};skipped={_skipped};failed={_failed};"
                    + $"backedOff={_backedOff};zeroAtDeadline={_zeroSkipped};deadlineWaits={_deadlineWaits};compatSkipped={_compatSkipped};compatBeforeScan={_compatBeforeScan};active={Coordinator.Active};idleObserved={Coordinator.GameReleases};playUnconfirmed={Coordinator.UnknownStates};manualReleases={Coordinator.ManualReleases};returnUnconfirmed={Coordinator.ReleaseUnconfirmed};arms={Target.ArmsAttempted};initSkinned={Target.SkinnedCalls};initMesh={Target.MeshCalls};armThrew={Target.ArmsThrew};armIncomplete={Target.ArmsIncomplete};{CorpseFadePoolFacts.DescribeLast(_lastPoolFacts)};note=full-counts-not-log-samples");
            _started = _deferred = _skipped = _failed = 0;
            // The backoff and the pool sample start empty for the next level.
            _backoff.Reset();
            _backedOff = 0;
            _lastPoolFacts = null;
            _deadlineWaits = _zeroSkipped = _compatSkipped = 0;
            _compatBeforeScan = 0;
            _frameRisk = default(CorpseFadeFrameRisk);
            // Target and coordinator counters are cleared last, after the totals line has read
            // them.
            Target.ResetCounters();
            Coordinator.ResetCounters();
        }

        private static bool Paused()
        {
            // A time scale at or below 0.0001 or a non-positive frame delta counts as paused; a
            // read error also counts as paused, which blocks fades.
            try { return Time.timeScale <= 0.0001f || Time.deltaTime <= 0f; }
            catch { return true; }
        }

        private static void CheckPlayPatches()
        {
            // The scan result is cached until Reset, so patches added later in a level are not
            // seen.
            if (_patchChecked) return;
            _playPatched = PlayIsPatched();
            _patchChecked = true;
            // The disabled line is gated under the same key as the compatibility reason.
            if (_playPatched && Diagnostics.AllowLine(CorpseFadePolicy.Reason(CorpseFadeSkip.PatchedByThirdParty)))
                Plugin.Instance?.Log.LogInfo(
                    $"[CORPSE] fade=disabled;reason={CorpseFadePolicy.Reason(CorpseFadeSkip.PatchedByThirdParty)};detail=Decay.Play has third-party patches");
        }

        private static bool PlayIsPatched()
        {
            try
            {
                // Both Play overloads are checked; a missing overload yields null, which
                // HasPatches treats as patched.
                var playWithSeconds = typeof(Decay).GetMethod("Play", new[] { typeof(float) });
                var playWithoutArgs = typeof(Decay).GetMethod("Play", Type.EmptyTypes);
                return HasPatches(playWithSeconds) || HasPatches(playWithoutArgs);
            }
            catch
            {
                // A patch snapshot must fail closed.
                return true;
            }
        }

        private static string DelayedCallbackRisk()
        {
            // A failure reading the frame count or the cached risk yields the unreadable reason.
            try { return _frameRisk.Get(Time.frameCount, ReadCallbackRisk); }
            catch { return PatchReadFailed; }
        }

        private static string ReadDelayedCallbackRisk()
        {
            try
            {
                // Only postfixes on the skinned Initialize overload are scanned.
                MethodInfo method = _skinnedInitialize ?? (_skinnedInitialize = typeof(Decay).GetMethod(
                    "Initialize", new[] { typeof(SkinnedMeshRenderer), typeof(Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature>) }));
                if (method == null) return PatchReadFailed;
                Patches patches = Harmony.GetPatchInfo(method);
                if (patches != null)
                    foreach (var patch in patches.Postfixes)
                    {
                        MethodInfo callback = patch.PatchMethod;
                        if (callback == null) return PatchReadFailed;   // metadata proof failed: no native call
                        Type declaringType = callback.DeclaringType;
                        // The policy judges each postfix by assembly name, type name and method
                        // name; the first match returns the risk.
                        if (CorpseFadePolicy.IsDelayedDecayCallback(
                            declaringType?.Assembly.GetName().Name,
                            declaringType?.FullName,
                            callback.Name))
                            return "external-delayed-decay";
                    }
                // No patch info, or no matching postfix, means no risk.
                return null;
            }
            catch { return PatchReadFailed; }
        }

        private static bool HasPatches(MethodBase method)
        {
            // A method that could not be found counts as patched.
            if (method == null) return true;
            Patches patches;
            try { patches = Harmony.GetPatchInfo(method); }
            catch { return true; }
            // Null patch info means the method has no Harmony patches.
            if (patches == null) return false;
            // Prefixes, postfixes, transpilers and finalizers all count.
            try
            {
                return patches.Prefixes.Count > 0
                    || patches.Postfixes.Count > 0
                    || patches.Transpilers.Count > 0
                    || patches.Finalizers.Count > 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Checks the public prefab defaults. Absence or disagreement means the
        /// prefab is not treated as safe.
        /// </summary>
        private static bool PrefabIsSafe()
        {
            try
            {
                // Reads the defaults from the Decay on the pool prefab; a missing prefab or
                // component means not safe.
                var prefab = Decay.prefab;
                if (prefab == null) return false;
                var template = prefab.GetComponent<Decay>();
                if (template == null) return false;
                return CorpseFadePolicy.PrefabIsSafe((int)template.m_stopAction, template.m_autoCleanup);
            }
            catch
            {
                return false;
            }
        }

        private static float Now()
        {
            // Unscaled time keeps the backoff clock moving while the time scale is changed; a read
            // error gives 0.
            try { return Time.unscaledTime; }
            catch { return 0f; }
        }

        /// <summary>
        /// Unlike PoolFacts, this also overwrites _lastPoolFacts.
        /// </summary>
        private static CorpseFadePoolFacts SamplePool()
        {
            CorpseFadePoolFacts facts = PoolFacts();
            _lastPoolFacts = facts;
            return facts;
        }

        private static CorpseFadePoolFacts PoolFacts()
        {
            try
            {
                var pool = Decay.pool;
                if (pool == null) return CorpseFadePoolFacts.Missing;
                // The free, used and total counts decide the pool state; the other fields are for
                // logging.
                int free = pool.freeInstanceCount, used = pool.usedInstanceCount, count = pool.count;
                return new CorpseFadePoolFacts(
                    CorpseFadePoolFacts.Classify(free, used, count), free, used, count,
                    pool.m_minCount, pool.dynamic, pool.allowStealing);
            }
            catch
            {
                // Any read error is reported as a missing pool.
                return CorpseFadePoolFacts.Missing;
            }
        }

        private static void LogBackoff(CorpseFadeBackoffStep step, in CorpseFadePoolFacts facts)
        {
            if (step == CorpseFadeBackoffStep.None) return;
            // Any step other than Starved or Recovered is reported as cooldown-expired.
            string state = step == CorpseFadeBackoffStep.Starved ? "starved"
                : step == CorpseFadeBackoffStep.Recovered ? "recovered" : "cooldown-expired";
            if (!Diagnostics.AllowLine("backoff:" + state)) return;
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] fade=backoff;state={state};reason={CorpseFadePolicy.Reason(CorpseFadeSkip.PoolStarved)};"
                + $"{facts.Describe()};active={Coordinator.Active};misses={_backoff.Misses};cooldown={CorpseFadeBackoff.CooldownSeconds:0.0};note=pooled-path-not-asked-per-corpse");
        }

        private static void LogSkip(CorpseFadeSkip skip, CorpseFadeHazard hazard, int scheduleId,
            string specificReason = null)
        {
            // Every skip is counted, including ones that are not reportable or whose line is
            // dropped.
            _skipped++;
            if (!CorpseFadePolicy.IsReportable(skip)) return;
            string reason = specificReason ?? CorpseFadePolicy.Reason(skip);
            if (!Diagnostics.ClaimTerminal(scheduleId)) return;
            string detail = hazard == CorpseFadeHazard.None
                ? string.Empty
                : ";hazard=" + CorpseFadePolicy.Reason(hazard);
            Plugin.Instance?.Log.LogInfo($"[CORPSE] fade=skipped;reason={reason}{detail};scheduleId={scheduleId};active={Coordinator.Active}");
        }

        private static void LogFailure(CorpseFadeOutcome outcome, int scheduleId)
        {
            // An unverifiable pool counts as a skip; every other outcome counts as a failure.
            if (outcome == CorpseFadeOutcome.PoolUnverifiable) _skipped++; else _failed++;
            string reason = CorpseFadePolicy.Reason(outcome);
            if (outcome == CorpseFadeOutcome.PoolUnverifiable)
            {
                if (!Diagnostics.ClaimTerminal(scheduleId)) return; // summary owns the rest
                // Capacity-class, not an error.
                Plugin.Instance?.Log.LogInfo($"[CORPSE] fade=skipped;reason={reason};scheduleId={scheduleId};polls={Coordinator.LastPolls};note=pooled-instance-unverifiable;arm={Target.LastArmDetail};active={Coordinator.Active}");
                return;
            }
            if (Diagnostics.ClaimTerminal(scheduleId))
                Plugin.Instance?.Log.LogInfo($"[CORPSE] fade=failed;reason={reason};scheduleId={scheduleId};polls={Coordinator.LastPolls};failures={Coordinator.Failures};manualReleases={Coordinator.ManualReleases};active={Coordinator.Active}");
            // The last coordinator error is written as a warning, gated separately from the
            // failure line.
            var error = Coordinator.LastError; if (error == null || !Diagnostics.AllowWarning()) return;
            Plugin.Instance?.Log.LogWarning($"[CORPSE] fade=error;reason={reason};type={error.GetType().Name};message={Short(error.Message)}");
        }

        private static void LogStarted(int scheduleId, Renderer renderer)
        {
            if (!Diagnostics.ClaimTerminal(scheduleId)) return;
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] fade=begun;path=pooled-arm;seconds={CorpseFadePolicy.FadeSeconds:0.00};renderer={FadeRendererCast.Describe(renderer)};concurrent={Coordinator.Active};scheduleId={scheduleId}");
        }

        private static void LogStartedUnknown(int scheduleId, Renderer renderer)
        {
            string reason = CorpseFadePolicy.Reason(CorpseFadeOutcome.StartedProbeUnknown);
            if (!Diagnostics.ClaimTerminal(scheduleId)) return;
            Plugin.Instance?.Log.LogInfo(
                $"[CORPSE] fade=held;path=pooled-arm;reason={reason};renderer={FadeRendererCast.Describe(renderer)};active={Coordinator.Active};scheduleId={scheduleId};note=play-unconfirmed");
        }

        private static string Short(string text)
        {
            // Null or empty text gives "-"; line breaks become spaces, and a 200-character message
            // is cut to its first 140 characters.
            if (string.IsNullOrEmpty(text)) return "-";
            string oneLine = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return oneLine.Length <= 140 ? oneLine : oneLine.Substring(0, 140);
        }

        internal static void Warn(Exception error)
        {
            // All unexpected errors share the warning allowance; once it is spent they are dropped
            // without a trace.
            if (!Diagnostics.AllowWarning()) return;
            Plugin.Instance?.Log.LogWarning(
                $"[CORPSE] fade=error;reason=unexpected;type={error.GetType().Name};message={Short(error.Message)}");
        }
    }
}
