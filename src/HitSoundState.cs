/*
 * Keeps the hit-sound state that several threads share, behind two separate locks, so resolving
 * indicator ids never waits on a cue that is playing. TryBeginResolve lets one caller claim
 * resolution, and that caller later stores the muted ids and the failure count through
 * PublishResolved. TryPlay throttles hits and kills on separate timestamps. It runs the play
 * callback inside the throttle lock and records the time and the play count only when the callback
 * reports success.
 */
using System;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Thread-safe state for the hit sounds: the one-time indicator id resolution
/// and the separate hit and kill throttles.
/// </summary>
internal sealed class HitSoundState
{
    private static readonly uint[] NoIds = Array.Empty<uint>();

    private readonly object _resolveGate = new object();
    private readonly object _throttleGate = new object();
    private bool _resolveStarted;
    private bool _resolveFinished;
    private uint[] _mutedIds = NoIds;
    /// <summary>
    /// -1 until PublishResolved runs; a published count is clamped so it is never below zero.
    /// </summary>
    private int _resolveFailures = -1;
    private int _played;
    /// <summary>
    /// A negative time means never played, and IntervalAllows always lets that play; Reset restores
    /// this value.
    /// </summary>
    private double _lastHit = -1d;
    private double _lastKill = -1d;

    internal uint[] MutedIds => _mutedIds;
    internal int MutedIdCount => _mutedIds.Length;
    internal int ResolveFailures => _resolveFailures;
    internal int Played => _played;

    internal bool ResolveStarted
    {
        get { lock (_resolveGate) return _resolveStarted; }
    }

    internal bool ResolveFinished
    {
        get { lock (_resolveGate) return _resolveFinished; }
    }

    internal bool TryBeginResolve()
    {
        lock (_resolveGate)
        {
            if (_resolveStarted) return false;
            _resolveStarted = true;
            return true;
        }
    }

    internal void PublishResolved(uint[] ids, int failures)
    {
        lock (_resolveGate)
        {
            _mutedIds = ids ?? NoIds;
            _resolveFailures = failures < 0 ? 0 : failures;
            _resolveFinished = true;
        }
    }

    /// <summary>Plays only when the interval allows; a failed play does not consume the slot.</summary>
    internal bool TryPlay(bool kill, double now, double interval, Func<bool> play)
    {
        if (play == null) return false;
        lock (_throttleGate)
        {
            double last = kill ? _lastKill : _lastHit;
            if (!IntervalAllows(now, last, interval)) return false;
            // The callback runs while the lock is held, so a play on either channel waits for it.
            // A false return leaves the timestamp unchanged, so the next call can retry at once.
            if (!play()) return false;
            if (kill) _lastKill = now;
            else _lastHit = now;
            _played++;
            return true;
        }
    }

    internal void Reset()
    {
        lock (_throttleGate)
        {
            _lastHit = -1d;
            _lastKill = -1d;
        }
    }

    private static bool IntervalAllows(double now, double lastPlayed, double interval)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (double.IsNaN(lastPlayed) || double.IsInfinity(lastPlayed) || lastPlayed < 0d) return true;
        // With last 10.0 and interval 0.05, now 10.03 is refused and 10.05 plays. A negative or
        // NaN interval becomes zero.
        double min = interval < 0d || double.IsNaN(interval) ? 0d : interval;
        return (now - lastPlayed) >= min;
    }
}
