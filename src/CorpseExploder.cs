/*
 * Tracks per-enemy corpse state within one level using plain numeric identities. A throttle lets
 * at most one corpse sound through per interval and keeps one deferred request. A ledger stops an
 * identity from being scheduled twice and remembers completed identities, capped at 512. A
 * per-identity history sums recent damage inside a rolling window. The ledger schedules nothing
 * until EnterLevel is called, and its Reset puts it back outside a level.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

internal readonly struct CorpseBurstPlan
{
    internal readonly int Bursts;
    internal readonly bool Sound;
    internal CorpseBurstPlan(int bursts, bool sound) { Bursts = bursts; Sound = sound; }
}

internal sealed class CorpseSoundThrottle
{
    private float _nextAllowedAt;
    private bool _pending;
    internal bool HasPending => _pending;

    internal bool Request(float now)
    {
        if (!KillPolicy.IsFinite(now)) return false;
        // While a request is pending, Request keeps returning false even after the interval ends,
        // so only TryFlush can release the deferred sound.
        if (_pending || now < _nextAllowedAt)
        {
            _pending = true;
            return false;
        }

        _pending = false;
        _nextAllowedAt = now + FeedbackPolicy.CorpseSoundInterval;
        return true;
    }

    internal bool TryFlush(float now)
    {
        // Releases the deferred request once the interval has elapsed, and restarts the interval
        // just as Request does.
        if (!_pending || !KillPolicy.IsFinite(now) || now < _nextAllowedAt) return false;
        _pending = false;
        _nextAllowedAt = now + FeedbackPolicy.CorpseSoundInterval;
        return true;
    }

    internal void Reset()
    {
        _nextAllowedAt = 0f;
        _pending = false;
    }
}

internal sealed class CorpseDeathLedger
{
    internal const int MaxCompleted = 512;
    private readonly HashSet<long> _scheduled = new();
    private readonly Dictionary<long, long> _completed = new();
    /// <summary>
    /// May hold stale pairs for an identity that was closed again; the stamp tells the current pair
    /// from older ones.
    /// </summary>
    private readonly Queue<(long Identity, long Stamp)> _order = new();
    private long _stamp;
    private bool _inLevel;
    internal int Count => _scheduled.Count;
    internal int CompletedCount => _completed.Count;
    internal int OrderCount => _order.Count;
    internal bool HasCompleted(long identity) => identity != 0 && _completed.ContainsKey(identity);
    internal bool InLevel => _inLevel;
    internal void EnterLevel() => _inLevel = true;

    /// <summary>
    /// Rejects identity 0, any call before EnterLevel, and identities that are already scheduled or
    /// completed, so each identity is scheduled at most once until Unlock or Reset.
    /// </summary>
    internal bool TrySchedule(long identity) =>
        _inLevel && identity != 0 && !_scheduled.Contains(identity) && !_completed.ContainsKey(identity)
        && _scheduled.Add(identity);

    internal void Close(long identity)
    {
        if (identity == 0) return;
        _scheduled.Remove(identity);
        // Each close gets a new stamp, so closing the same identity twice leaves an older queue
        // pair that eviction must skip.
        long stamp = ++_stamp;
        _completed[identity] = stamp;
        _order.Enqueue((identity, stamp));
        while (_completed.Count > MaxCompleted && _order.Count > 0)
        {
            var old = _order.Dequeue();
            // Removes the entry only if this pair carries its latest stamp, so a re-closed
            // identity survives the eviction of its older pair.
            if (_completed.TryGetValue(old.Identity, out long current) && current == old.Stamp)
                _completed.Remove(old.Identity);
        }
        Compact();
    }

    /// <summary>
    /// Stale pairs can pile up in the queue; above 1024 it is rebuilt from the live entries,
    /// ordered oldest stamp first.
    /// </summary>
    private void Compact()
    {
        if (_order.Count <= MaxCompleted * 2) return;
        var live = new List<(long Identity, long Stamp)>(_completed.Count);
        foreach (var item in _completed) live.Add((item.Key, item.Value));
        live.Sort((left, right) => left.Stamp.CompareTo(right.Stamp));
        _order.Clear();
        for (int i = 0; i < live.Count; i++) _order.Enqueue(live[i]);
    }

    /// <summary>
    /// Forgets an identity completely, so TrySchedule can accept it again.
    /// </summary>
    internal void Unlock(long identity)
    {
        if (identity == 0) return;
        _scheduled.Remove(identity);
        _completed.Remove(identity);
    }

    internal void Reset()
    {
        _scheduled.Clear();
        _completed.Clear();
        _order.Clear();
        _stamp = 0;
        _inLevel = false;
    }
}

// Rolling per-identity damage window. No Unity objects are retained.
internal sealed class BurstHistory
{
    /// <summary>
    /// Limited to 256 identities, with at most 96 samples each.
    /// </summary>
    private readonly Dictionary<long, Queue<(float At, float Damage)>> _entries = new();

    internal void Add(long id, float now, float damage)
    {
        // Drops identity 0, non-finite input, and damage that is zero or negative.
        if (id == 0 || !KillPolicy.IsFinite(now) || !KillPolicy.IsFinite(damage) || damage <= 0f) return;
        if (!_entries.TryGetValue(id, out var queue))
        {
            // A new identity is refused while 256 still hold samples after expired ones are
            // pruned.
            if (_entries.Count >= 256)
            {
                Prune(now);
                if (_entries.Count >= 256) return;
            }
            queue = new Queue<(float, float)>();
            _entries[id] = queue;
        }
        while (queue.Count > 0 && now - queue.Peek().At > FeedbackPolicy.BurstWindow) queue.Dequeue();
        // Once 96 samples are held, the oldest one is dropped even if it is still inside the
        // window.
        if (queue.Count >= 96) queue.Dequeue();
        queue.Enqueue((now, damage));
    }

    /// <summary>
    /// Drops expired samples as a side effect, then sums the rest. An unknown identity gives 0.
    /// </summary>
    internal float Sum(long id, float now)
    {
        if (!_entries.TryGetValue(id, out var queue)) return 0f;
        while (queue.Count > 0 && now - queue.Peek().At > FeedbackPolicy.BurstWindow) queue.Dequeue();
        float total = 0f;
        foreach (var entry in queue) total += entry.Damage;
        return total;
    }

    /// <summary>
    /// Removes identities whose samples have all expired.
    /// </summary>
    internal void Prune(float now)
    {
        var stale = new List<long>();
        foreach (var pair in _entries)
        {
            var queue = pair.Value;
            while (queue.Count > 0 && now - queue.Peek().At > FeedbackPolicy.BurstWindow) queue.Dequeue();
            if (queue.Count == 0) stale.Add(pair.Key);
        }
        foreach (long id in stale) _entries.Remove(id);
    }

    internal void Remove(long id) => _entries.Remove(id);
    internal void Clear() => _entries.Clear();
}
