/*
 * Tracks whether the occluder registry and the current frame are complete, and schedules rescans
 * and per-entry capture retries with capped exponential backoff. Registry-level state lives in the
 * instance fields, while capture retry state lives in OccluderRetry values the caller owns and
 * passes by ref. BeginFrame resets only the frame flag; the registry flag stays false until
 * NoteRegistryRebuilt.
 */
using System;

namespace SelroTra.GTFOKillFeed;

// Registering after capacity or a failed rescan makes the frame incomplete
// and schedules a rescan with backoff.
internal sealed class KillOccluderRecovery
{
    internal const int MaxEnemies = 96;
    internal const int MaxCollidersPerEnemy = 48;
    internal const float ColliderRefreshSeconds = 0.5f;
    internal const int FreeCaptureRetries = 2;
    internal const float CaptureRetryBaseSeconds = 0.25f;
    internal const float CaptureRetryMaxSeconds = 2f;
    internal const float RescanBaseSeconds = 0.5f;
    internal const float RescanMaxSeconds = 2f;

    private bool _seeded;
    private bool _registryComplete = true;
    private bool _frameComplete = true;
    private bool _rescanPending;
    private int _failedRescans;
    private int _rescanAttempts;
    private float _nextRescanAt;

    internal bool Seeded => _seeded;
    internal bool RegistryComplete => _registryComplete;
    internal bool FrameComplete => _frameComplete;
    internal bool Complete => _registryComplete && _frameComplete;
    internal bool RescanPending => _rescanPending;
    internal int FailedRescans => _failedRescans;
    internal int RescanAttempts => _rescanAttempts;
    internal float NextRescanAt => _nextRescanAt;

    internal void Clear()
    {
        _seeded = false;
        _registryComplete = true;
        _frameComplete = true;
        _rescanPending = false;
        _failedRescans = 0;
        _rescanAttempts = 0;
        _nextRescanAt = 0f;
    }

    internal void MarkSeeded() => _seeded = true;

    internal void BeginFrame() => _frameComplete = true;

    internal void NoteFrameIncomplete() => _frameComplete = false;

    internal void NoteRegistryIncomplete(float now)
    {
        _frameComplete = false;
        _registryComplete = false;
        // While a rescan is already pending, a new incompletion changes neither the failure count
        // nor the scheduled time.
        if (_rescanPending) return;

        _rescanPending = true;
        _failedRescans = 0;
        // The first rescan is scheduled half a second after the first incompletion.
        _nextRescanAt = Sanitize(now) + RescanBaseSeconds;
    }

    internal void NoteRescanFailed(float now)
    {
        _frameComplete = false;
        _registryComplete = false;
        _rescanPending = true;
        // The guard stops the counter from wrapping around at int.MaxValue.
        if (_failedRescans < int.MaxValue) _failedRescans++;
        // After 1 failure the delay is 0.5 s, after 2 it is 1 s, after 3 it is 2 s, and it stays
        // at 2 s after that.
        _nextRescanAt = Sanitize(now) + RescanDelay(_failedRescans);
    }

    internal void NoteRescanAttempt()
    {
        // Only Clear resets this counter; a successful rebuild leaves it unchanged.
        if (_rescanAttempts < int.MaxValue) _rescanAttempts++;
    }

    internal void NoteRegistryRebuilt()
    {
        _registryComplete = true;
        _rescanPending = false;
        _failedRescans = 0;
        _nextRescanAt = 0f;
    }

    internal bool RescanDue(float now)
        => _rescanPending && KillViewPolicy.IsFinite(now) && now >= _nextRescanAt;

    internal static float RescanDelay(int failedRescans)
    {
        int exponent = failedRescans < 1 ? 0 : failedRescans - 1;
        // Capping the exponent at 16 keeps Math.Pow small before the seconds are clamped.
        exponent = Math.Min(exponent, 16);
        return (float)Math.Min(RescanBaseSeconds * Math.Pow(2d, exponent), RescanMaxSeconds);
    }

    internal static bool MayRetry(in OccluderRetry retry, float now)
        => retry.Failures <= FreeCaptureRetries
           || (KillViewPolicy.IsFinite(now) && now >= retry.RetryAt);

    internal static void NoteCaptureSuccess(ref OccluderRetry retry)
    {
        retry.Failures = 0;
        retry.RetryAt = 0f;
    }

    internal static void NoteCaptureFailure(ref OccluderRetry retry, float now)
    {
        if (retry.Failures < int.MaxValue) retry.Failures++;
        // Free retries leave RetryAt unchanged.
        if (retry.Failures <= FreeCaptureRetries) return;
        retry.RetryAt = Sanitize(now) + CaptureRetryDelay(retry.Failures);
    }

    internal static float CaptureRetryDelay(int failures)
    {
        // Failure 3 gives exponent 0 and 0.25 s, failure 4 gives 0.5 s, failure 5 gives 1 s, and
        // failure 6 or later gives 2 s.
        int exponent = failures - FreeCaptureRetries - 1;
        if (exponent < 0) exponent = 0;
        exponent = Math.Min(exponent, 16);
        return (float)Math.Min(CaptureRetryBaseSeconds * Math.Pow(2d, exponent),
            CaptureRetryMaxSeconds);
    }

    /// <summary>
    /// A non-finite time is treated as 0 so that scheduled times stay finite.
    /// </summary>
    private static float Sanitize(float now) => KillViewPolicy.IsFinite(now) ? now : 0f;
}
