/*
 * Tracks reload attempts for one asset file. Evaluate tells the host whether to try loading now,
 * and the host reports the outcome through MarkLoaded or MarkFailed, which move NextTryAt. The
 * fields are shared mutable state across these calls. A separate cache parses a hex colour string
 * once per distinct input and keeps caller-supplied fallback channels when parsing fails.
 */
using System;

namespace SelroTra.GTFOKillFeed;

internal sealed class AssetReloadState
{
    internal const int MaxFailedAttempts = 8;
    internal const float FailureRetryCeiling = 5f;

    internal string Path;
    internal DateTime AppliedWriteUtc;
    internal bool HasApplied;
    internal long AppliedLength = -1L;
    internal int Failures;
    internal float NextTryAt;
    internal float LastAttemptAt = float.NegativeInfinity;

    /// <summary>
    /// Doubling backoff from 0.25 s: failures 0, 1, 2, 3 and 4 give 0.25, 0.5, 1, 2 and 4 seconds.
    /// Five or more would give 8 but are capped at FailureRetryCeiling, 5 s, and negative counts
    /// act as zero.
    /// </summary>
    internal static float RetryDelay(int failures)
    {
        int clamped = Math.Max(0, Math.Min(MaxFailedAttempts, failures));
        return Math.Min(FailureRetryCeiling, 0.25f * (1 << Math.Min(5, clamped)));
    }

    /// <summary>
    /// A new path resets the state and reloads at once. Before any successful load, or once the
    /// write time or length differs from the applied file, a reload waits until NextTryAt. An
    /// unchanged applied file always waits.
    /// </summary>
    internal AssetReloadAction Evaluate(string path, DateTime writeUtc, long length, float now)
    {
        if (string.IsNullOrWhiteSpace(path))
            return AssetReloadAction.Wait;

        if (!string.Equals(path, Path, StringComparison.Ordinal))
        {
            // A path change has an independent attempt budget. A failed
            // hit.png must not suppress Screen.png, and vice versa.
            Reset();
            Path = path;
            return AssetReloadAction.Reload;
        }

        if (!HasApplied)
            return RetryAllowed(now) ? AssetReloadAction.Reload : AssetReloadAction.Wait;

        if (writeUtc == AppliedWriteUtc && length == AppliedLength)
            return AssetReloadAction.Wait;

        // A changed but not-yet-loadable file is retried with bounded backoff.
        return RetryAllowed(now) ? AssetReloadAction.Reload : AssetReloadAction.Wait;
    }

    private bool RetryAllowed(float now)
        => KillPolicy.IsFinite(now) && now >= NextTryAt;

    internal void MarkAttempt(float now)
    {
        LastAttemptAt = KillPolicy.IsFinite(now) ? now : 0f;
    }

    internal void MarkLoaded(string path, DateTime writeUtc, long length, float now)
    {
        Path = path;
        AppliedWriteUtc = writeUtc;
        AppliedLength = length;
        HasApplied = true;
        Failures = 0;
        // Setting NextTryAt to the load time lets a later change to the file reload without delay.
        NextTryAt = KillPolicy.IsFinite(now) ? now : 0f;
    }

    internal void MarkFailed(float now)
    {
        // Failures keeps counting past the cap; RetryDelay clamps it, and IsRetryExhausted turns
        // true at MaxFailedAttempts.
        Failures++;
        float clock = KillPolicy.IsFinite(now) ? now : 0f;
        NextTryAt = clock + RetryDelay(Failures);
    }

    internal bool IsRetryExhausted => Failures >= MaxFailedAttempts;

    internal void Reset()
    {
        Path = null;
        AppliedWriteUtc = DateTime.MinValue;
        AppliedLength = -1L;
        HasApplied = false;
        Failures = 0;
        NextTryAt = 0f;
        LastAttemptAt = float.NegativeInfinity;
    }
}

internal sealed class HexColorCache
{
    private string _source;
    private bool _hasResolved;
    private float _red;
    private float _green;
    private float _blue;
    private float _alpha;
    private bool _parsed;

    internal string Source => _source;
    internal float Red => _red;
    internal float Green => _green;
    internal float Blue => _blue;
    internal float Alpha => _alpha;
    internal bool IsFallback => !_parsed;

    /// <summary>
    /// Parses again only when the value differs ordinally from the last one resolved. A repeated
    /// value keeps its earlier colour even if the fallback arguments change; on failure the
    /// fallback channels are stored and IsFallback reports true.
    /// </summary>
    internal void Resolve(string value, float fallbackRed,
        float fallbackGreen, float fallbackBlue, float fallbackAlpha)
    {
        // _hasResolved keeps a first Resolve(null) from matching the null left by Reset, so the fallback
        // is still applied once.
        if (_hasResolved && string.Equals(value, _source, StringComparison.Ordinal))
            return;

        _hasResolved = true;
        _source = value;
        float red;
        float green;
        float blue;
        float alpha;
        if (BarPolicy.TryParseHexColor(value, out red, out green, out blue, out alpha))
        {
            _red = red;
            _green = green;
            _blue = blue;
            _alpha = alpha;
            _parsed = true;
        }
        else
        {
            _red = fallbackRed;
            _green = fallbackGreen;
            _blue = fallbackBlue;
            _alpha = fallbackAlpha;
            _parsed = false;
        }
    }

    internal void Reset()
    {
        _source = null;
        _hasResolved = false;
        _parsed = false;
        _red = _green = _blue = _alpha = 1f;
    }
}

internal enum AssetReloadAction { Wait, Reload }
