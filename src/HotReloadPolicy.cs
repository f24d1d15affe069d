/*
 * Paces file-change probes to one every half second and reduces paths to bare file names for log
 * lines. It also declares the part-and-multiplier pair that the weakspot tags read.
 */
using System.IO;

namespace SelroTra.GTFOKillFeed;

internal static class HotReloadPolicy
{
    internal const float FileProbeSeconds = 0.5f;

    /// <summary>
    /// A NaN or infinite clock never probes, and NextProbe restarts such a clock from zero, so the
    /// next probe falls at 0.5.
    /// </summary>
    internal static bool ShouldProbe(float now, float nextProbeAt)
        => KillPolicy.IsFinite(now) && now >= nextProbeAt;

    internal static float NextProbe(float now)
        => (KillPolicy.IsFinite(now) ? now : 0f) + FileProbeSeconds;

    // File name only, for log lines; never throws on a malformed path.
    internal static string SafeFileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "<none>";

        try
        {
            return Path.GetFileName(path);
        }
        catch
        {
            return "<invalid>";
        }
    }
}

internal readonly struct WeakspotPartMultiplier
{
    internal readonly string Part;
    internal readonly float Multiplier;

    internal WeakspotPartMultiplier(string part, float multiplier)
    {
        Part = part;
        Multiplier = multiplier;
    }
}
