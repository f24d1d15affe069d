namespace SelroTra.GTFOKillFeed;

// The first acquisition is attempted once. A null result is still recorded so
// absent media is not retried; later null reads do no work.
internal static class CorpseAudioCachePolicy
{
    /// <summary>
    /// False only when acquisition was already tried and nothing was cached.
    /// </summary>
    internal static bool ShouldAttempt(bool attempted, bool hasCachedReference) => !attempted || hasCachedReference;
}
