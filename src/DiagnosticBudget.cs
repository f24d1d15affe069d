/*
 * Limits repeated diagnostic output. A counter allows a fixed number of uses. A tally counts
 * occurrences per reason string. A log budget turns each message into a grouping key, counts it
 * under a lock, and prints only the first few occurrences and then every hundredth one, keeping
 * totals of seen and printed messages.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

internal sealed class DiagnosticBudget
{
    private int _used;
    internal int Used => _used;
    /// <summary>
    /// Every call counts toward the limit, so the first limit calls pass. A limit of zero or less
    /// rejects all calls without counting them.
    /// </summary>
    internal bool TryUse(int limit) => limit > 0 && _used++ < limit;
    internal void Reset() => _used = 0;
}

internal sealed class LogTally
{
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);
    internal int Total { get; private set; }
    // Read-only lookup; never inserts, so a probe never perturbs the budget.
    internal int Count(string reason) => reason != null && _counts.TryGetValue(reason, out int n) ? n : 0;

    internal int Add(string reason)
    {
        // A null or empty reason is counted under "unknown".
        string key = string.IsNullOrEmpty(reason) ? "unknown" : reason;
        _counts.TryGetValue(key, out int n);
        _counts[key] = ++n;
        ++Total;
        return n;
    }

    /// <summary>
    /// With loud 3 and stride 100, counts 1, 2, 3, 100, 200 and so on return true. A stride of zero
    /// or less allows only the loud ones.
    /// </summary>
    internal static bool ShouldLog(int seen, int loud, int stride) =>
        seen > 0 && (seen <= loud || stride > 0 && seen % stride == 0);

    internal void Reset()
    {
        _counts.Clear();
        Total = 0;
    }
}

internal sealed class RepeatedLogBudget
{
    private readonly LogTally _events = new();
    private int _printed;
    // Locking the shared tally keeps Seen/Printed/Suppressed a coherent sample
    // instead of three values taken from different instants.
    internal int Seen { get { lock (_events) return _events.Total; } }
    internal int Printed { get { lock (_events) return _printed; } }
    internal int Suppressed { get { lock (_events) return _events.Total - _printed; } }

    /// <summary>
    /// The key is the text before the first ';' or '@', plus any ";reason=" or ";error=" segment.
    /// "spawn@12;reason=timeout;x=1" gives "spawn;reason=timeout", so differing ids share one
    /// count.
    /// </summary>
    internal bool TryLog(string message)
    {
        int keyEnd = message.IndexOf(';');
        int separator = message.IndexOf('@');
        if (separator >= 0 && (keyEnd < 0 || separator < keyEnd)) keyEnd = separator;
        string key = keyEnd < 0 ? message : message.Substring(0, keyEnd);
        int reason = message.IndexOf(";reason=", StringComparison.Ordinal);
        if (reason < 0) reason = message.IndexOf(";error=", StringComparison.Ordinal);
        if (reason >= 0)
        {
            int end = message.IndexOf(';', reason + 1);
            key += end < 0 ? message.Substring(reason) : message.Substring(reason, end - reason);
        }
        // Counting and printing happen under the same lock that the Seen, Printed and Suppressed
        // getters take.
        lock (_events)
        {
            if (!LogTally.ShouldLog(_events.Add(key), 3, 100)) return false;
            ++_printed;
            return true;
        }
    }

    internal void Reset() { lock (_events) { _events.Reset(); _printed = 0; } }
}
