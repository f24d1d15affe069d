/*
 * Keeps world-anchored kill icons in two fixed arrays: a real list sized at construction and a
 * nine-slot preview list. Each list is packed from index 0 and tracked by its own count. Tokens
 * handed out by NextToken tag slots so that TryFind can still locate one after removals have
 * shifted indices. TickReal and TickPreview drop slots whose age has reached the icon lifetime.
 */
using System;

namespace SelroTra.GTFOKillFeed;

internal sealed class KillIconQueue
{
    internal const int PreviewSlots = 9;
    private readonly KillIconSlot[] _real;
    private readonly KillIconSlot[] _preview = new KillIconSlot[PreviewSlots];
    private int _realCount;
    private int _previewCount;
    private int _nextToken;

    /// <summary>
    /// A capacity below 1 still gets one slot.
    /// </summary>
    internal KillIconQueue(int capacity) => _real = new KillIconSlot[Math.Max(1, capacity)];

    internal int Capacity => _real.Length;
    internal int RealCount => _realCount;
    internal int PreviewCount => _previewCount;
    internal int Count => _realCount + _previewCount;

    internal int NextToken()
    {
        // Tokens start at 1 and rise by one per call.
        int token = ++_nextToken;
        if (token <= 0) token = ++_nextToken;
        return token;
    }

    internal KillIconSlot RealAt(int index) => _real[index];
    internal KillIconSlot PreviewAt(int index) => _preview[index];

    internal void PushReal(in KillIconSlot slot, int configuredMax)
    {
        // The effective cap is configuredMax clamped between 1 and Capacity. Example: with
        // Capacity 8, a setting of 20 gives 8 and a setting of 0 gives 1.
        int cap = Math.Min(Math.Max(1, configuredMax), _real.Length);
        // When full, the slot with the smallest At is evicted. If the cap was lowered below the
        // current count, one eviction is not enough, the second check fails and the new slot is
        // dropped. Example: count 5 with cap 3 evicts to 4 and then returns.
        if (_realCount >= cap) EvictOldestReal();
        if (_realCount >= cap) return;
        _real[_realCount++] = slot;
    }

    internal void RemoveRealAt(int index)
    {
        // The unsigned cast rejects negative and too-large indices in one comparison.
        if ((uint)index >= (uint)_realCount) return;
        // Shifting left keeps age order and packing. The old last element stays behind past the
        // count.
        for (int i = index; i < _realCount - 1; i++) _real[i] = _real[i + 1];
        _realCount--;
    }

    /// <summary>
    /// Only the count is reset; old slots stay in the array but fall outside the count.
    /// </summary>
    internal void ResetPreviews() => _previewCount = 0;

    internal bool PushPreview(in KillIconSlot slot)
    {
        // A tenth preview is refused with false instead of evicting an older one.
        if (_previewCount >= PreviewSlots) return false;
        _preview[_previewCount++] = slot;
        return true;
    }

    internal void RemovePreviewAt(int index)
    {
        if ((uint)index >= (uint)_previewCount) return;
        for (int i = index; i < _previewCount - 1; i++) _preview[i] = _preview[i + 1];
        _previewCount--;
    }

    internal int TickReal(float now, float lifetime)
    {
        if (!KillPolicy.IsFinite(now)) return 0;
        float life = KillIconPolicy.Lifetime(lifetime);
        int removed = 0;
        for (int i = _realCount - 1; i >= 0; i--)
        {
            // A slot is kept while its age is below the lifetime. Example: lifetime 2 and At 10 is
            // removed at now 12.
            if (now - _real[i].At < life) continue;
            RemoveRealAt(i);
            removed++;
        }
        return removed;
    }

    internal int TickPreview(float now, float lifetime)
    {
        if (!KillPolicy.IsFinite(now)) return 0;
        float life = KillIconPolicy.Lifetime(lifetime);
        int removed = 0;
        for (int i = _previewCount - 1; i >= 0; i--)
        {
            if (now - _preview[i].At < life) continue;
            RemovePreviewAt(i);
            removed++;
        }
        return removed;
    }

    internal bool TryFind(int token, out int index, out bool preview)
    {
        index = -1;
        preview = false;
        if (token <= 0) return false;
        // Real slots are searched first. The returned index belongs to whichever list the preview
        // flag names.
        for (int i = 0; i < _realCount; i++)
        {
            if (_real[i].Token != token) continue;
            index = i;
            return true;
        }
        for (int i = 0; i < _previewCount; i++)
        {
            if (_preview[i].Token != token) continue;
            index = i;
            preview = true;
            return true;
        }
        return false;
    }

    internal void Clear()
    {
        _realCount = 0;
        _previewCount = 0;
    }

    private void EvictOldestReal()
    {
        if (_realCount == 0) return;
        int oldest = 0;
        for (int i = 1; i < _realCount; i++)
            if (_real[i].At < _real[oldest].At) oldest = i;
        RemoveRealAt(oldest);
    }
}

internal struct KillIconSlot
{
    internal IntPtr Pointer;
    internal float X, Y, Z, Clearance;
    internal KillTier Tier;
    internal KillFlight Flight;
    internal float At;
    internal bool Preview;
    internal int Token;
}
