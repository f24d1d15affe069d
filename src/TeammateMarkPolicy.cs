namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Pure, deterministic policy behind the ally-downed map mark: icon vocabulary, the
/// distance/screen/emp display bounds, and the bounded per-marker ledger that lets a
/// vanished card retire its gameplay relation on the next ordinary refresh — no bind or
/// onscreen write side effects.
/// </summary>
internal static class TeammateMarkPolicy
{
    /// <summary>
    /// File names for the bundled icons, selected by IconFileName.
    /// </summary>
    internal const string CaiFileName = "teammate-downed-cai.png";
    internal const string RuoFileName = "teammate-downed-ruo.png";
    internal const string SiFileName = "teammate-downed-si.png";
    internal const string ShaFileName = "teammate-downed-sha.png";

    internal const string CaiGlyph = "菜";
    internal const string RuoGlyph = "鶸";
    internal const string SiGlyph = "死";
    internal const string ShaGlyph = "殺";
    internal const string ShaSimpGlyph = "杀";

    internal const float DefaultRefDistance = 8f;
    internal const float DefaultRefPixels = 30f;
    internal const float DefaultMinPixels = 26f;
    internal const float DefaultMaxPixels = 42f;
    internal const float DefaultMaxDistance = 60f;
    internal const float DefaultHeadClearance = 0.05f;
    internal const float MinScale = 0.55f;
    internal const float MaxScale = 1.35f;
    internal const float MinRefDistance = 1f;
    internal const float MaxRefDistance = 30f;
    internal const float MinPixelFloor = 13f;
    internal const float MaxPixelCeiling = 96f;
    /// <summary>
    /// Caps the mark height at 5% of the screen height; on a screen 1080 pixels tall the cap is 54
    /// pixels.
    /// </summary>
    internal const float ScreenHeightFractionCap = 0.05f;
    internal const float EmpPollSeconds = 0.2f;
    internal const float EmpMaxRetrySeconds = 10f;
    /// <summary>
    /// An entry unseen for longer than this is removed by ForgetUnseen; an entry exactly 0.5
    /// seconds old is kept.
    /// </summary>
    internal const float ForgetSeconds = 0.5f;
    internal const float EmptyRosterSeconds = 0.75f;

    /// <summary>
    /// Blank and unrecognised values fall back to Cai.
    /// </summary>
    internal static TeammateMarkIcon ParseIcon(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return TeammateMarkIcon.Cai;
        }

        string text = value.Trim();
        if (text == CaiGlyph)
        {
            return TeammateMarkIcon.Cai;
        }

        if (text == RuoGlyph)
        {
            return TeammateMarkIcon.Ruo;
        }

        if (text == SiGlyph)
        {
            return TeammateMarkIcon.Si;
        }

        // Both glyph forms select the same icon.
        if (text == ShaGlyph || text == ShaSimpGlyph)
        {
            return TeammateMarkIcon.Sha;
        }

        // Names are matched case-insensitively, and the digits 1 to 4 only as exact text.
        if (string.Equals(text, "cai", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "1", StringComparison.Ordinal))
        {
            return TeammateMarkIcon.Cai;
        }

        if (string.Equals(text, "ruo", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "weak", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "2", StringComparison.Ordinal))
        {
            return TeammateMarkIcon.Ruo;
        }

        if (string.Equals(text, "si", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "death", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "3", StringComparison.Ordinal))
        {
            return TeammateMarkIcon.Si;
        }

        if (string.Equals(text, "sha", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "sha1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "kill", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "4", StringComparison.Ordinal))
        {
            return TeammateMarkIcon.Sha;
        }

        return TeammateMarkIcon.Cai;
    }

    internal static string IconFileName(TeammateMarkIcon icon)
    {
        return icon switch
        {
            TeammateMarkIcon.Ruo => RuoFileName,
            TeammateMarkIcon.Si => SiFileName,
            TeammateMarkIcon.Sha => ShaFileName,
            _ => CaiFileName,
        };
    }

    internal static string IconGlyph(TeammateMarkIcon icon)
    {
        return icon switch
        {
            TeammateMarkIcon.Ruo => RuoGlyph,
            TeammateMarkIcon.Si => SiGlyph,
            TeammateMarkIcon.Sha => ShaGlyph,
            _ => CaiGlyph,
        };
    }

    /// <summary>
    /// The single custom-file candidate, or null when the setting must fall back to the
    /// bundled icon: blank, network path (UNC/slash-slash), or a relative path when the
    /// host supplied no plugin base directory.
    /// </summary>
    internal static string? CustomProbePath(string? customPath, string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(customPath))
        {
            return null;
        }

        // A UNC or double-slash path is itself rooted, so it has to be rejected before the rooted
        // test below.
        if (IsNetworkPath(customPath!))
        {
            return null;
        }

        string trimmed = customPath!.Trim();
        if (IsRootedPath(trimmed))
        {
            return trimmed;
        }

        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return null;
        }

        try
        {
            // A relative path is resolved against the base directory and normalised; a failure to
            // resolve falls back to the bundled icon.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory!, trimmed));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when the trimmed path is rooted; false for blank or invalid paths.</summary>
    internal static bool IsRootedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            return System.IO.Path.IsPathRooted(path!.Trim());
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsNetworkPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string trimmed = path!.Trim();
        return trimmed.StartsWith("\\\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a rooted, non-network path is used as is (trimmed); anything else returns null
    /// so the bundled icon is used.
    /// </summary>
    internal static string? CustomProbePath(string? customPath)
    {
        // Unlike the two-argument overload, a relative path always yields null here.
        if (!IsRootedPath(customPath) || IsNetworkPath(customPath))
        {
            return null;
        }

        return customPath!.Trim();
    }

    /// <summary>
    /// Distance proportion scale clamp: <c>refDistance/distance</c> inside
    /// 0.55..1.35, with the distance floored at 0.5. Zero/invalid distance falls back to the
    /// configured reference so the result is the nominal scale.
    /// </summary>
    internal static float DistanceScale(float distance, float refDistance)
    {
        // With a reference of 8, a distance of 16 gives 0.5, which clamps to 0.55. A distance of 4
        // gives 2, which clamps to 1.35.
        float safeRef = FeedbackPolicy.Clamp(refDistance, MinRefDistance, MaxRefDistance, DefaultRefDistance);
        // Distances below 0.5 are floored to 0.5. A distance of 0 or NaN uses the reference
        // itself, which gives a ratio of 1.
        float safeDistance = KillPolicy.IsFinite(distance) && distance > 0f ? Math.Max(distance, 0.5f) : safeRef;
        return FeedbackPolicy.Clamp(safeRef / safeDistance, MinScale, MaxScale, 1f);
    }

    /// <summary>
    /// Resolution-aware pixel size: reference at the reference distance, scaled by
    /// <see cref="DistanceScale"/> and the existing resolution scale, then clamped to
    /// [min, max] with the height cap (no mark taller than 5% of the screen).
    /// </summary>
    internal static int FontPixels(float referencePixels, float distance, float refDistance, int screenHeight, float minPixels, float maxPixels)
    {
        float resolution = BarPolicy.ResolutionScale(screenHeight);
        float preferred = FeedbackPolicy.Clamp(referencePixels, 8f, MaxPixelCeiling, DefaultRefPixels)
            * DistanceScale(distance, refDistance)
            * resolution;
        // Min and max are scaled by resolution as well, so the clamp range tracks the screen size.
        float min = FeedbackPolicy.Clamp(minPixels, MinPixelFloor, MaxPixelCeiling, DefaultMinPixels) * resolution;
        float max = FeedbackPolicy.Clamp(maxPixels, MinPixelFloor, MaxPixelCeiling, DefaultMaxPixels) * resolution;
        // If the configured max is below the min, the min wins.
        if (max < min)
        {
            max = min;
        }

        if (preferred < min)
        {
            preferred = min;
        }

        if (preferred > max)
        {
            preferred = max;
        }

        // The height cap is applied after the min clamp, so on a short screen it can pull the size
        // below the configured min.
        if (screenHeight > 0)
        {
            float heightCap = screenHeight * ScreenHeightFractionCap;
            if (preferred > heightCap)
            {
                preferred = heightCap;
            }
        }

        // The floor of 8 applies after rounding. With a resolution scale of 1, a reference of 30
        // at scale 0.55 gives 16.5, which the min raises to 26.
        int pixels = (int)Math.Round(preferred, MidpointRounding.AwayFromZero);
        return Math.Max(8, pixels);
    }

    /// <summary>True when a screen point is finite AND inside the configured screen margin.</summary>
    internal static bool OnScreen(float x, float y, int screenWidth, int screenHeight, float margin)
    {
        if (screenWidth <= 0 || screenHeight <= 0)
        {
            return false;
        }

        if (!KillPolicy.IsFinite(x) || !KillPolicy.IsFinite(y))
        {
            return false;
        }

        // The margin is limited to half the smaller screen side so that the accepted range cannot
        // invert. The edges count as on screen.
        float safeMargin = FeedbackPolicy.Clamp(margin, 0f, Math.Min(screenWidth, screenHeight) / 2f, 0f);
        return x >= safeMargin && x <= screenWidth - safeMargin && y >= safeMargin && y <= screenHeight - safeMargin;
    }

    /// <summary>
    /// Draws only for a downed teammate (never the local player) while the feature, level and
    /// HUD allow it, no EMP hides it, the point is on screen and within the max distance.
    /// </summary>
    internal static bool ShouldDrawMark(
        bool featureEnabled,
        bool inLevel,
        bool hudVisible,
        bool isLocalPlayer,
        bool downed,
        bool empSuppressed,
        bool hasScreenPoint,
        float distance,
        float maxDistance)
    {
        if (!featureEnabled || !inLevel || !hudVisible)
        {
            return false;
        }

        // The local player never gets a mark, and an EMP hide overrides every other condition.
        if (isLocalPlayer || empSuppressed)
        {
            return false;
        }

        if (!downed)
        {
            return false;
        }

        if (!hasScreenPoint)
        {
            return false;
        }

        if (!KillPolicy.IsFinite(distance) || distance < 0f)
        {
            return false;
        }

        // The configured max distance is limited to the range 1 to 500.
        return distance <= FeedbackPolicy.Clamp(maxDistance, 1f, 500f, DefaultMaxDistance);
    }

    /// <summary>EMP probe runs only while hiding during EMP is enabled.</summary>
    internal static bool ShouldProbeEmp(bool hideDuringEmp)
    {
        return hideDuringEmp;
    }

    /// <summary>
    /// EMP hide predicate: hide only when hiding during EMP is enabled, the handler is
    /// available, and it reports this marker as emped.
    /// </summary>
    internal static bool ShouldHideForEmp(bool hideDuringEmp, bool handlerAvailable, bool emped)
    {
        return hideDuringEmp && handlerAvailable && emped;
    }

    /// <summary>Per-marker EMP probe rate limit. A non-finite clock is never due.</summary>
    internal static bool IsProbeDue(float now, float nextProbeAt)
    {
        // A NaN deadline also compares false, so that marker is never due.
        return KillPolicy.IsFinite(now) && now >= nextProbeAt;
    }

    /// <summary>Next allowed bind/check: fast while bound, slow while waiting for the bind.</summary>
    internal static float NextProbeAt(float now, bool bound)
    {
        // A non-finite clock is treated as 0 so the deadline stays finite.
        float reference = KillPolicy.IsFinite(now) ? now : 0f;
        return reference + (bound ? EmpPollSeconds : EmpMaxRetrySeconds);
    }

    /// <summary>
    /// Delay after a failed per-marker resolve before this marker may retry. Always
    /// positive, so a caller can never tight-loop a failed resolve.
    /// </summary>
    internal static float RetryDelay(int failures)
    {
        // Failure counts are clamped to the range 0 to 8 and the exponent is capped at 6. The
        // delays run 0.25, 0.5, 1, 2, 4 and 8 seconds, and from the sixth failure on they are
        // capped at 10.
        int safeFailures = Math.Max(0, Math.Min(8, failures));
        float delay = 0.25f * (1 << Math.Min(6, safeFailures));
        return Math.Min(EmpMaxRetrySeconds, delay);
    }
}

/// <summary>
/// Per-marker retirement ledger: every present allied downed card refreshes its
/// key's seen timestamp; a key unseen beyond the grace window is removed on the
/// next poll.
/// </summary>
internal sealed class TeammateMarkLedger
{
    internal sealed class Entry
    {
        internal long Key;
        internal bool Downed;
        internal bool Reviving;
        internal float SeenAt;
    }

    private readonly Dictionary<long, Entry> _entries = new Dictionary<long, Entry>();

    internal int Count => _entries.Count;

    internal Dictionary<long, Entry>.ValueCollection Values => _entries.Values;

    /// <summary>Returns the entry creating it on first sight (stamped at now).</summary>
    internal Entry GetOrAdd(long key, float now)
    {
        // An existing entry keeps its old SeenAt; only MarkSeen restamps it.
        if (_entries.TryGetValue(key, out Entry? existing))
        {
            return existing;
        }

        Entry entry = new Entry { Key = key, SeenAt = now };
        _entries[key] = entry;
        return entry;
    }

    internal void MarkSeen(long key, bool downed, bool reviving, float now)
    {
        Entry entry = GetOrAdd(key, now);
        entry.Downed = downed;
        entry.Reviving = reviving;
        entry.SeenAt = now;
    }

    /// <summary>
    /// Removes keys unseen beyond <see cref="TeammateMarkPolicy.ForgetSeconds"/> and
    /// reports the removed keys.
    /// </summary>
    internal int ForgetUnseen(float now, List<long> removed)
    {
        // The removed list is optional. It is cleared first so that it holds only the keys dropped
        // in this call.
        removed?.Clear();
        int dropped = 0;
        List<long>? stale = null;
        foreach (KeyValuePair<long, Entry> pair in _entries)
        {
            Entry entry = pair.Value;
            // A clock that runs backwards keeps an entry fresh. A NaN clock fails the comparison,
            // so every entry is removed.
            bool fresh = now - entry.SeenAt <= TeammateMarkPolicy.ForgetSeconds;
            if (fresh)
            {
                continue;
            }

            if (stale == null)
            {
                stale = new List<long>(2);
            }

            // Stale keys are collected first and then removed after the enumeration ends.
            stale.Add(pair.Key);
        }

        if (stale == null)
        {
            return 0;
        }

        foreach (long key in stale)
        {
            _entries.Remove(key);
            removed?.Add(key);
            dropped++;
        }

        return dropped;
    }

    internal void Clear()
    {
        _entries.Clear();
    }
}

internal enum TeammateMarkIcon { Cai, Ruo, Si, Sha }
