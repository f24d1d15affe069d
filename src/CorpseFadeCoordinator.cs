using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// The retry envelope around the decay sweep.
///
/// This coordinator tracks only instances it armed itself and returns a
/// borrowed instance manually only when it can prove the instance is idle.
/// </summary>
internal sealed class CorpseFadeCoordinator {
    /// <summary>
    /// Counts tracked handles, including those whose last probe read Unknown.
    /// </summary>
    internal int Active => _entries.Count;
    internal int ManualReleases { get; private set; }
    internal int ReleaseUnconfirmed { get; private set; }
    internal int GameReleases { get; private set; }
    internal int DestroyedReleases { get; private set; }
    internal int Skips { get; private set; }
    internal int Failures { get; private set; }
    internal int Recovered { get; private set; }
    internal int UnknownStates { get; private set; }
    internal int BorrowPolls { get; private set; }
    internal int BorrowMisses { get; private set; }
    internal int LastPolls { get; private set; }
    internal CorpseFadeOutcome LastOutcome { get; private set; }
    internal Exception? LastError { get; private set; }

    internal bool TryStart(ICorpseFadeTarget target, object? renderer)
        => TryStart(target, renderer, out _);

    internal bool TryStart(ICorpseFadeTarget target, object? renderer,
        out CorpseFadeOutcome outcome) {
        // Starts as TargetMissing so the null-target exit reports it. LastPolls and LastError are
        // cleared so they describe only this call.
        outcome = CorpseFadeOutcome.TargetMissing;
        LastPolls = 0;
        LastError = null;
        if (target == null) {
            Skips++;
            LastOutcome = outcome;
            return false;
        }
        // A held fade occupies an instance regardless of its own progress.
        if (_entries.Count >= CorpseFadePolicy.MaxConcurrentFades) {
            // Refused before any borrow, so a capped call neither takes an instance nor counts a
            // poll.
            Skips++;
            outcome = CorpseFadeOutcome.ConcurrencyCap;
            LastOutcome = outcome;
            return false;
        }

        // Only NoFreeInstance is retried, up to MaxBorrowPolls times within this call. Any other
        // failure returns at once with its outcome.
        for (var poll = 1; poll <= CorpseFadePolicy.MaxBorrowPolls; poll++) {
            LastPolls = poll;
            if (TryOnce(target, renderer, out outcome)) {
                LastOutcome = outcome;
                return true;
            }
            LastOutcome = outcome;
            if (outcome != CorpseFadeOutcome.NoFreeInstance
                || poll >= CorpseFadePolicy.MaxBorrowPolls) {
                return false;
            }
        }
        return false;
    }

    private bool TryOnce(ICorpseFadeTarget target, object? renderer,
        out CorpseFadeOutcome outcome) {
        outcome = CorpseFadeOutcome.Unexpected;
        object? handle = null;
        try {
            // Counted before the borrow, so a borrow that throws still counts as a poll.
            BorrowPolls++;
            CorpseFadeBorrow borrow;
            try { borrow = target.TryBorrow(out handle); }
            catch (Exception error) {
                LastError = error;
                Skips++;
                outcome = CorpseFadeOutcome.BorrowError;
                return false;
            }

            if (borrow == CorpseFadeBorrow.PoolMissing) {
                Skips++;
                outcome = CorpseFadeOutcome.PoolMissing;
                return false;
            }
            // A Borrowed result with a null handle is treated as no free instance.
            if (borrow == CorpseFadeBorrow.NoFreeInstance || handle == null) {
                Skips++;
                BorrowMisses++;
                outcome = CorpseFadeOutcome.NoFreeInstance;
                return false;
            }
            if (borrow != CorpseFadeBorrow.Borrowed) {
                // An unexpected borrow state has no owner.
                Skips++;
                outcome = CorpseFadeOutcome.BorrowError;
                return false;
            }
            // Tracking the same handle again would count one instance twice against the cap.
            if (Contains(handle)) {
                Skips++;
                outcome = CorpseFadeOutcome.InstanceTracked;
                return false;
            }

            // The instance must read Idle before it is armed. Refusals up to this point call no
            // release, because nothing has been armed yet.
            var state = Probe(target, handle);
            if (state == CorpseFadeState.Unknown) {
                Skips++;
                outcome = CorpseFadeOutcome.ProbeUnknown;
                return false;
            }
            if (state == CorpseFadeState.Gone) {
                Skips++;
                outcome = CorpseFadeOutcome.InstanceGone;
                return false;
            }
            if (state != CorpseFadeState.Idle) {
                Skips++;
                outcome = CorpseFadeOutcome.InstanceBusy;
                return false;
            }

            CorpseFadeArm arm;
            try { arm = target.Ready(handle, renderer); }
            catch (Exception error) {
                LastError = error;
                Failures++;
                // Once Ready has been called the instance may have changed, so every failure from
                // here on attempts a manual release.
                ReleaseManual(target, handle);
                outcome = CorpseFadeOutcome.PoolArmFailed;
                return false;
            }
            if (arm != CorpseFadeArm.Armed) {
                if (arm == CorpseFadeArm.Failed) Failures++;
                else Skips++;
                ReleaseManual(target, handle);
                outcome = arm == CorpseFadeArm.Failed
                    ? CorpseFadeOutcome.PoolArmFailed
                    : CorpseFadeOutcome.PoolUnverifiable;
                return false;
            }

            var playThrew = false;
            // A throw from Play is recorded but does not decide the outcome; the probe below does.
            // An instance seen Active after a throw still counts as started.
            try { target.Play(handle, CorpseFadePolicy.FadeSeconds); }
            catch (Exception error) { playThrew = true; LastError = error; }

            var after = Probe(target, handle);
            if (after == CorpseFadeState.Active) {
                _entries.Add(new Entry { Handle = handle });
                outcome = CorpseFadeOutcome.Started;
                return true;
            }
            // An unreadable state after Play is tracked as started, so it holds a slot until Prune
            // can read it.
            if (after == CorpseFadeState.Unknown) {
                UnknownStates++;
                _entries.Add(new Entry { Handle = handle });
                outcome = CorpseFadeOutcome.StartedProbeUnknown;
                return true;
            }

            Failures++;
            ReleaseManual(target, handle);
            outcome = playThrew
                ? CorpseFadeOutcome.PlayThrew
                : CorpseFadeOutcome.PlayNotObserved;
            return false;
        } catch (Exception error) {
            LastError = error;
            Failures++;
            // The handle may still be null here, in which case the release is counted as
            // unconfirmed.
            ReleaseManual(target, handle);
            outcome = CorpseFadeOutcome.Unexpected;
            return false;
        }
    }

    private bool Contains(object handle) {
        for (var index = 0; index < _entries.Count; index++) {
            if (_entries[index].Handle == handle) return true;
        }
        return false;
    }

    /// <summary>
    /// A missing target or handle reads as Gone; a probe that throws reads
    /// as Unknown.
    /// </summary>
    private static CorpseFadeState Probe(ICorpseFadeTarget target, object? handle) {
        if (target == null || handle == null) return CorpseFadeState.Gone;
        try { return target.Probe(handle); }
        catch (Exception) { return CorpseFadeState.Unknown; }
    }

    private void ReleaseManual(ICorpseFadeTarget target, object? handle) {
        try {
            // OwnsIdleBorrow is checked again after Cleanup, since Cleanup may change it. Any
            // false result or throw leaves the release unconfirmed.
            if (handle != null
                && target.OwnsIdleBorrow(handle)
                && target.Cleanup(handle)
                && target.OwnsIdleBorrow(handle)
                && target.Return(handle)) {
                ManualReleases++;
                Recovered++;
                return;
            }
        } catch (Exception error) { LastError ??= error; }
        ReleaseUnconfirmed++;
    }

    /// <summary>
    /// Lightweight probes only; never borrows an instance.
    /// Returns the number of entries whose state could not be read.
    /// </summary>
    internal int Sweep(ICorpseFadeTarget target) => Prune(target);

    /// <summary>Drops every tracked entry the game has released.</summary>
    internal int Reset(ICorpseFadeTarget target) => Prune(target);

    private int Prune(ICorpseFadeTarget target) {
        if (_entries.Count == 0) return 0;
        var unknown = 0;
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (var index = _entries.Count - 1; index >= 0; index--) {
            var state = Probe(target, _entries[index].Handle);
            if (state == CorpseFadeState.Active) continue;
            if (state == CorpseFadeState.Unknown) {
                unknown++;
                continue;
            }
            // Idle means the game returned the instance. Every other readable, non-Active state
            // counts as destroyed.
            if (state == CorpseFadeState.Idle) GameReleases++;
            else DestroyedReleases++;
            _entries.RemoveAt(index);
        }
        return unknown;
    }

    internal void ResetCounters() {
        ManualReleases = 0;
        ReleaseUnconfirmed = 0;
        GameReleases = 0;
        DestroyedReleases = 0;
        Skips = 0;
        Failures = 0;
        Recovered = 0;
        UnknownStates = 0;
        BorrowPolls = 0;
        BorrowMisses = 0;
        LastPolls = 0;
        LastOutcome = CorpseFadeOutcome.Started;
        LastError = null;
    }

    private sealed class Entry {
        internal object? Handle;
    }

    private readonly List<Entry> _entries = new();
}

/// <summary>
/// How a single caller suppresses its own re-attempts while the pool is
/// observed starved, without suppressing anyone else's.
///
/// After StarvedMisses consecutive misses from a pool with no fade active
/// in it, the caller stops for CooldownSeconds of its own clock. A ready
/// observation clears that at once.
/// </summary>
internal struct CorpseFadeBackoff {
    /// <summary>Consecutive misses that declare the pool starved.</summary>
    internal const int StarvedMisses = 2;
    /// <summary>Quiet interval after the pool is declared starved.</summary>
    internal const float CooldownSeconds = 8f;

    internal int Misses;
    internal bool Starved;
    internal float RetryAt;

    internal void Reset() {
        Misses = 0;
        Starved = false;
        RetryAt = 0f;
    }

    /// <summary>
    /// A ready observation always clears the streak, and returns Recovered only when it ends a
    /// starved period.
    /// </summary>
    internal CorpseFadeBackoffStep Observe(bool ready, int activeFades, float now) {
        if (ready) {
            var wasStarved = Starved;
            Reset();
            return wasStarved ? CorpseFadeBackoffStep.Recovered : CorpseFadeBackoffStep.None;
        }

        // For example, misses at now 10 and 10.5 declare starvation with RetryAt 18.5. Non-ready
        // observations before 18.5 return None, the first at or after it returns CooldownExpired,
        // and two more misses are then needed to starve again.
        if (Starved) {
            if (now < RetryAt) return CorpseFadeBackoffStep.None;
            // Cooldown elapsed: clear everything so the streak rebuilds from zero.
            Reset();
            return CorpseFadeBackoffStep.CooldownExpired;
        }

        if (activeFades > 0) {
            // One of our own fades is holding the pool; that clears by itself.
            Misses = 0;
            return CorpseFadeBackoffStep.None;
        }

        // Misses stops at StarvedMisses, so it never grows past the threshold.
        if (Misses < StarvedMisses) Misses++;
        if (Misses < StarvedMisses) return CorpseFadeBackoffStep.None;

        Starved = true;
        RetryAt = now + CooldownSeconds;
        return CorpseFadeBackoffStep.Starved;
    }

    /// <summary>
    /// True when the caller may attempt: the pool is currently usable, or it
    /// is not starved.
    /// </summary>
    internal bool MayAttempt(bool ready) => ready || !Starved;
}

/// <summary>
/// Caches one risk query per frame.
/// </summary>
internal struct CorpseFadeFrameRisk {
    private bool _hasFrame;
    private int _frame;
    private string? _risk;

    internal string Get(int frame, Func<string> query) {
        // _hasFrame keeps frame 0 from matching the default _frame before any query has run. Only
        // the last frame is cached, so alternating frames query every time.
        if (!_hasFrame || _frame != frame) {
            _risk = query();
            _frame = frame;
            _hasFrame = true;
        }
        // Returns whatever the query produced, with no null check.
        return _risk!;
    }
}

/// <summary>
/// Selects a renderer and begins the fade on it, reporting any exception
/// to the caller instead of letting it escape.
/// </summary>
internal static class CorpseFadePrep {
    internal static bool Attempt(Func<object?> selectRenderer,
        Func<object, bool> begin, Action<Exception>? onError) {
        object? renderer;
        // A null selector, or a null begin delegate below, yields false without reporting an
        // error.
        try { renderer = selectRenderer?.Invoke(); }
        catch (Exception error) {
            Report(onError, error);
            return false;
        }
        if (renderer == null) return false;
        try { return begin?.Invoke(renderer) == true; }
        catch (Exception error) {
            Report(onError, error);
            return false;
        }
    }

    private static void Report(Action<Exception>? onError, Exception error) {
        if (onError == null) return;
        // An exception from onError is swallowed, so reporting never becomes a throw of its own.
        try { onError(error); }
        catch (Exception) { }
    }
}
/// <summary>
/// Per-corpse retry state for starting a fade close to the end of its decay.
/// </summary>
internal struct CorpseFadeRetry {
    internal const int MaxAttempts = 3;
    /// <summary>How long before the end of the decay attempts may begin.</summary>
    internal const float LeadSeconds = 0.5f;
    /// <summary>Minimum spacing between attempts.</summary>
    internal const float IntervalSeconds = 0.25f;

    internal int Attempts;
    internal bool Resolved;
    internal bool Started;
    private bool _deadlineOnly;
    private float _nextAge;

    /// <summary>
    /// Attempts fit only in [endAt - LeadSeconds, endAt), at least IntervalSeconds apart. For
    /// example, endAt 10 opens the window at 9.5; attempts at 9.5 and 9.75 fit, and 10 falls
    /// outside. A NaN age or endAt fails the finiteness checks.
    /// </summary>
    internal bool CanPrepare(float age, float endAt) =>
        !Resolved && !_deadlineOnly
        && Attempts < MaxAttempts
        && KillPolicy.IsFinite(age) && KillPolicy.IsFinite(endAt)
        && age >= endAt - LeadSeconds
        && age < endAt
        && age >= _nextAge;

    internal void Observe(float age, CorpseFadeAttempt result) {
        Attempts++;
        _nextAge = age + IntervalSeconds;
        if (result == CorpseFadeAttempt.Started) Started = true;
        // AtDeadline blocks further preparation without marking the retry resolved or started.
        if (result == CorpseFadeAttempt.AtDeadline) _deadlineOnly = true;
        // Only Started or Finished resolves; any other result leaves room for a later attempt.
        if (result is CorpseFadeAttempt.Started or CorpseFadeAttempt.Finished) {
            Resolved = true;
        }
    }

    /// <summary>
    /// True when the cause can be absent in one sweep and present in the
    /// next, so a retry might observe something new.
    /// </summary>
    internal static bool IsTransient(CorpseFadeSkip reason) =>
        reason == CorpseFadeSkip.ConcurrencyCap
        || reason == CorpseFadeSkip.NoFreeInstance;

    internal static bool IsTransient(CorpseFadeOutcome reason) =>
        reason == CorpseFadeOutcome.ConcurrencyCap
        || reason == CorpseFadeOutcome.NoFreeInstance;
}
/// <summary>
/// Per-level diagnostic budget.
///
/// Lines pass a per-reason cap and an overall cap; terminal lines and
/// warnings have caps of their own.
/// </summary>
internal sealed class CorpseFadeDiagnostics {
    internal const int MaxLinesPerLevel = 24;
    internal const int MaxWarningsPerLevel = 4;
    internal const int MaxTerminalPerLevel = 8;
    internal const int MaxPerReason = 3;

    private int _lines;
    private int _terminal;
    private int _warnings;
    private int _terminalSuppressed;
    private readonly Dictionary<string, int> _reasons = new();
    private readonly HashSet<int> _terminalIds = new();

    internal int Lines => _lines;
    internal int TerminalLines => _terminal;
    internal int Warnings => _warnings;
    internal int TerminalSuppressed => _terminalSuppressed;

    internal int Count(string? reason) =>
        reason != null && _reasons.TryGetValue(reason, out var count) ? count : 0;

    internal bool AllowLine(string? reason) {
        // The overall cap is checked first, so a line refused there does not use up its reason's
        // quota. Null and empty reasons share the "unknown" quota.
        if (_lines >= MaxLinesPerLevel) return false;
        var key = string.IsNullOrEmpty(reason) ? "unknown" : reason!;
        var used = Count(key);
        if (used >= MaxPerReason) return false;
        _reasons[key] = used + 1;
        _lines++;
        return true;
    }

    /// <summary>
    /// Deduplicates by schedule id; 0 is the "unidentified" sentinel, and
    /// unidentified callers still share the cap.
    /// </summary>
    internal bool ClaimTerminal(int scheduleId) {
        // A repeated id is refused without counting as suppressed; only the cap counts
        // suppressions. Id 0 is never recorded, so each unidentified call takes a slot.
        if (scheduleId != 0 && _terminalIds.Contains(scheduleId)) return false;
        if (_terminal >= MaxTerminalPerLevel) {
            _terminalSuppressed++;
            return false;
        }
        // Ids are recorded only when claimed, so an id refused at the cap is not remembered.
        if (scheduleId != 0) _terminalIds.Add(scheduleId);
        _terminal++;
        return true;
    }

    internal bool AllowWarning() {
        if (_warnings >= MaxWarningsPerLevel) return false;
        _warnings++;
        return true;
    }

    /// <summary>
    /// Clears counts and remembered ids together, so every budget starts full again.
    /// </summary>
    internal void Reset() {
        _reasons.Clear();
        _terminalIds.Clear();
        _lines = 0;
        _terminal = 0;
        _terminalSuppressed = 0;
        _warnings = 0;
    }
}

/// <summary>
/// A pooled fade instance as the coordinator drives it. Any member may throw; the coordinator
/// catches, and a Probe that throws reads as Unknown.
/// </summary>
internal interface ICorpseFadeTarget {
    CorpseFadeBorrow TryBorrow(out object handle);
    CorpseFadeState Probe(object handle);
    CorpseFadeArm Ready(object handle, object? renderer);
    void Play(object handle, float seconds);
    bool OwnsIdleBorrow(object handle);
    bool Cleanup(object handle);
    bool Return(object handle);
}
