using System;

namespace SelroTra.GTFOKillFeed;

// Bounded per-id cache of a measured head top. Never stores a Unity object, so
// it is safe across level loads (a recycled id just re-measures on next use).
internal sealed class HeadBoundsCache
{
    // Measure at most once per id per short window. A stale top only shifts the
    // strip a few pixels.
    internal const int MaxSlots = 16;
    internal const float RefreshSeconds = 0.35f;

    private readonly Slot[] _slots = new Slot[MaxSlots];
    private int _slotCursor;
    private int _samples; // measure() invocations (cache misses)
    private int _hits;

    internal int Samples => _samples;
    internal int Hits => _hits;
    internal int Filled { get { int n = 0; for (int i = 0; i < _slots.Length; i++) if (_slots[i].Filled) n++; return n; } }

    internal float Top(int id, float now, Func<float> measure)
    {
        if (measure == null) return 0f;
        // Ids 0 and int.MinValue and a non-finite time bypass the cache and leave the counters
        // unchanged.
        if (id == 0 || id == int.MinValue || !KillPolicy.IsFinite(now)) return measure(); // uncacheable key/time
        int i = Find(id);
        // Fresh for under 0.35 s. A clock earlier than the stored time forces a new measurement.
        // Example: stored at 2.0, hits last until just before 2.35.
        if (i >= 0 && now >= _slots[i].At && now - _slots[i].At < RefreshSeconds)
        { _hits++; return _slots[i].TopY; }
        float value = measure();
        // A non-finite measurement is cached as 0, so it is not re-measured within the window.
        if (!KillPolicy.IsFinite(value)) value = 0f;
        _samples++;
        Store(id, now, value);
        return value;
    }

    /// <summary>
    /// Does not count a hit.
    /// </summary>
    internal bool HasFresh(int id, float now)
    {
        int i = Find(id);
        return i >= 0 && KillPolicy.IsFinite(now) && now >= _slots[i].At && now - _slots[i].At < RefreshSeconds;
    }

    internal void Clear()
    {
        for (int i = 0; i < _slots.Length; i++) _slots[i] = default;
        _slotCursor = 0;
        _samples = 0;
        _hits = 0;
    }

    private int Find(int id)
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i].Filled && _slots[i].Id == id) return i;
        return -1;
    }

    private void Store(int id, float now, float value)
    {
        int i = Find(id);
        // The same id reuses its slot. A new id overwrites slots round-robin by insertion order,
        // not by age.
        if (i < 0) { i = _slotCursor; _slotCursor = (_slotCursor + 1) % _slots.Length; }
        _slots[i] = new Slot { Id = id, At = now, TopY = value, Filled = true };
    }

    private struct Slot
    {
        internal int Id;
        internal float At;
        internal float TopY;
        internal bool Filled;
    }
}
