/*
 * Stores occluder entries of reference type T up to a fixed capacity. Each entry holds the value,
 * an identity object, a native key and capture bookkeeping fields that callers change directly
 * through At. Register scans for a duplicate before checking capacity, so registering an existing
 * root at capacity reports Duplicate and does not schedule a rescan.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

// Bounded registry of occluder roots. At capacity, registration is rejected and
// the recovery schedules a rescan; callers unregister destroyed roots or prune them.
internal sealed partial class KillOccluderRegistry<T> where T : class
{
    internal sealed class Entry
    {
        internal readonly T Value;
        internal readonly object Identity;
        internal readonly nint Key;
        internal float CapturedAt;
        internal bool Captured;
        internal OccluderRetry Retry;
        internal Entry(T value, object identity, nint key)
        {
            Value = value;
            Identity = identity;
            Key = key;
        }
    }

    private readonly List<Entry> _entries;
    private readonly KillOccluderRecovery _recovery;
    private readonly int _capacity;

    internal KillOccluderRegistry(KillOccluderRecovery recovery, int capacity)
    {
        _recovery = recovery ?? new KillOccluderRecovery();
        // A capacity below 1 becomes 1, and the list is preallocated to that size.
        _capacity = Math.Max(1, capacity);
        _entries = new List<Entry>(_capacity);
    }

    internal KillOccluderRecovery Recovery => _recovery;
    internal int Capacity => _capacity;
    internal int Count => _entries.Count;
    internal Entry At(int index) => _entries[index];

    internal OccluderRegisterResult Register(T value, object identity, nint key, float now)
    {
        // A null value or identity is reported as Duplicate, so it is not added and no rescan is
        // scheduled.
        if (value == null || identity == null)
            return OccluderRegisterResult.Duplicate;

        for (int i = 0; i < _entries.Count; i++)
        {
            if (Same(_entries[i], identity, key))
                return OccluderRegisterResult.Duplicate;
        }

        if (_entries.Count >= _capacity)
        {
            // A rejection marks the shared recovery incomplete, which schedules a rescan.
            _recovery.NoteRegistryIncomplete(now);
            return OccluderRegisterResult.Rejected;
        }

        _entries.Add(new Entry(value, identity, key));
        return OccluderRegisterResult.Added;
    }

    internal bool Unregister(object identity, nint key)
    {
        if (identity == null) return false;
        // The search runs from the end, so the most recently registered match is the one removed,
        // and only one entry is removed.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (!Same(_entries[i], identity, key)) continue;
            _entries.RemoveAt(i);
            return true;
        }
        return false;
    }

    internal void RemoveAt(int index)
    {
        // An out-of-range index is ignored.
        if ((uint)index < (uint)_entries.Count) _entries.RemoveAt(index);
    }

    internal int PruneDead(Func<T, bool> alive)
    {
        // A null predicate prunes nothing.
        if (alive == null) return 0;
        int removed = 0;
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (alive(_entries[i].Value)) continue;
            _entries.RemoveAt(i);
            removed++;
        }
        return removed;
    }

    internal void Clear() => _entries.Clear();

    // Equal non-zero keys match; only a zero key falls back to the wrapper reference.
    private static bool Same(Entry entry, object identity, nint key)
    {
        if (entry.Key != 0 && key != 0) return entry.Key == key;
        return ReferenceEquals(entry.Identity, identity);
    }
}

internal enum OccluderRegisterResult { Added, Duplicate, Rejected }

internal struct OccluderRetry
{
    internal int Failures;
    internal float RetryAt;
}
