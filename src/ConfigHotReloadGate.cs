/*
 * Debounces a changing config file. A change is reported only after the same write time and length
 * have stayed unchanged for StableSeconds, and not before a retry delay after a failed reload.
 * Seed or MarkApplied records the loaded state. Callers poll ShouldReload with a running time in
 * seconds, then call MarkApplied or MarkFailed.
 */
using System;

namespace SelroTra.GTFOKillFeed;

internal sealed class ConfigHotReloadGate
{
    internal const float StableSeconds = 0.4f;

    private DateTime _appliedWriteUtc = DateTime.MinValue;
    private long _appliedLength = -1L;
    private DateTime _candidateWriteUtc;
    private long _candidateLength = -1L;
    private float _candidateSince;
    private float _retryAfter;
    private bool _hasCandidate;

    internal void Seed(DateTime writeUtc, long length)
    {
        _appliedWriteUtc = writeUtc;
        _appliedLength = length;
        _candidateWriteUtc = DateTime.MinValue;
        _candidateLength = -1L;
        _candidateSince = 0f;
        _retryAfter = 0f;
        _hasCandidate = false;
    }

    internal bool ShouldReload(DateTime writeUtc, long length, float now)
    {
        // Matching the applied state drops any pending candidate, so a file that changes and
        // changes back never triggers a reload.
        if (writeUtc == _appliedWriteUtc && length == _appliedLength)
        {
            _hasCandidate = false;
            return false;
        }

        // A new or different stamp restarts the timer. For example, a stamp first seen at now=10.0
        // returns false there and at 10.2, then true at 10.5.
        if (!_hasCandidate || writeUtc != _candidateWriteUtc || length != _candidateLength)
        {
            _candidateWriteUtc = writeUtc;
            _candidateLength = length;
            _candidateSince = now;
            _hasCandidate = true;
            return false;
        }

        // Once true, this keeps returning true until MarkApplied or MarkFailed, because the
        // candidate is not cleared here.
        return now - _candidateSince >= StableSeconds && now >= _retryAfter;
    }

    internal void MarkApplied(DateTime writeUtc, long length) => Seed(writeUtc, length);

    internal void MarkFailed(float now)
    {
        // The candidate is kept, so the same stamp is retried after one second. A failure at 10.5
        // blocks reloads until 11.5.
        _retryAfter = now + 1f;
    }
}
