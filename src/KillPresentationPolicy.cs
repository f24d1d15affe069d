/*
 * Pure functions that turn a lethal hit and an enemy's maximum health into what the kill feed
 * shows. They produce the credit decision with Normal or Weakspot kind, the Minor, Elite or Boss
 * tier, the flying variant, icon file names, distance and health text, and tier labels in English
 * or Chinese. Configured thresholds are sanitized before use, so NaN, infinite or out-of-range
 * settings fall back to defaults or are clamped to fixed bounds.
 */
using System;

namespace SelroTra.GTFOKillFeed;

// Explicit tier boundaries.
// Boss is the floor of the Boss band; Minor is the floor of the
// Elite band. Bands below Minor classify as Minor.
internal readonly struct KillTierBoundaries
{
    internal readonly float Minor;
    internal readonly float Boss;
    internal KillTierBoundaries(float minor, float boss)
    {
        Minor = minor;
        Boss = boss;
    }
    internal static KillTierBoundaries Default => new KillTierBoundaries(KillDefaults.MinorHealthThreshold, KillPolicy.DefaultHeavyHealthThreshold);
    /// <summary>
    /// When Boss is at or below Minor, no health value is classified Elite, because the Boss test
    /// runs first.
    /// </summary>
    internal bool EliteBandEmpty => Boss <= Minor;
}

internal readonly struct KillDecision
{
    internal readonly bool Credited;
    internal readonly KillKind Kind;
    internal KillDecision(bool credited, KillKind kind)
    {
        Credited = credited;
        Kind = kind;
    }
}

internal readonly struct KillPresentation
{
    internal readonly KillKind Kind;
    internal readonly KillTier Tier;
    internal readonly KillFlight Flight;
    internal KillPresentation(KillKind kind, KillTier tier, KillFlight flight)
    {
        Kind = kind;
        Tier = tier;
        Flight = flight;
    }
}

internal static class KillPresentationPolicy
{
    internal static KillFlight ClassifyFlight(bool isFlyer, bool armored)
        => isFlyer ? (armored ? KillFlight.ArmoredFlying : KillFlight.Flying) : KillFlight.None;

    internal static KillPresentation Build(KillKind kind, float healthMax,
        in KillTierBoundaries tiers, bool isFlyer, bool armored)
        => new KillPresentation(kind,
            KillPolicy.ClassifyTier(healthMax, in tiers), ClassifyFlight(isFlyer, armored));

    /// <summary>
    /// Previews choose a tier from the weakspot flag alone, without any health value.
    /// </summary>
    internal static KillTier PreviewTier(bool weakspot) => weakspot ? KillTier.Elite : KillTier.Minor;
}

internal static class KillPolicy
{
    internal const float MinTierHealthThreshold = 1f;
    internal const float MaxTierHealthThreshold = 1_000_000_000f;
    internal const float DefaultHeavyHealthThreshold = 1000f;
    internal const float MinHeavyHealthThreshold = 1f;
    internal const float MaxHeavyHealthThreshold = 1_000_000_000f;

    internal static KillDecision ClassifyLethalHit(
        bool localPlayerSource,
        float healthBefore,
        float healthAfter,
        bool limbObserved,
        bool limbIsWeakspot)
    {
        bool crossedZero = CrossedLethalHealth(healthBefore, healthAfter);
        // A hit from another source, or one that did not cross zero, is not credited and reports
        // Normal.
        if (!localPlayerSource || !crossedZero)
            return new KillDecision(false, KillKind.Normal);

        // Weakspot requires both that the limb was observed and that it is a weakspot.
        return new KillDecision(true, limbObserved && limbIsWeakspot ? KillKind.Weakspot : KillKind.Normal);
    }

    /// <summary>
    /// Example: 50 to -3 is lethal; 0 to -3 is not, since the target was already at zero; NaN on
    /// either side is never lethal.
    /// </summary>
    internal static bool CrossedLethalHealth(float healthBefore, float healthAfter)
        => IsFinite(healthBefore)
           && IsFinite(healthAfter)
           && healthBefore > 0f
           && healthAfter <= 0f;

    internal static float TierHealthThreshold(float configured, float fallback)
    {
        // Non-finite or non-positive settings use the fallback. Otherwise 0.5 is raised to 1 and
        // 2e9 is lowered to 1e9.
        if (!IsFinite(configured) || configured <= 0f) return fallback;
        if (configured < MinTierHealthThreshold) return MinTierHealthThreshold;
        if (configured > MaxTierHealthThreshold) return MaxTierHealthThreshold;
        return configured;
    }

    // Resolves both configured boundaries into a single immutable read for
    // capture.
    internal static KillTierBoundaries ResolveTierBoundaries(float minorThreshold, float bossThreshold)
    {
        float minor = TierHealthThreshold(minorThreshold, KillDefaults.MinorHealthThreshold);
        // The Boss boundary goes through HeavyHealthThreshold, so a zero or negative setting
        // becomes 1 instead of the default.
        float boss = HeavyHealthThreshold(bossThreshold);
        return new KillTierBoundaries(minor, boss);
    }

    // healthMax >= Boss -> Boss; [Minor, Boss) -> Elite; < Minor -> Minor.
    // Non-finite or negative HP => Minor (fail-safe, never guesses Boss/Elite).
    internal static KillTier ClassifyTier(float healthMax, in KillTierBoundaries boundaries)
    {
        if (!IsFinite(healthMax) || healthMax < 0f) return KillTier.Minor;
        // Example with Minor 100 and Boss 1000: 1000 is Boss, 500 is Elite and 99 is Minor.
        if (healthMax >= boundaries.Boss) return KillTier.Boss;
        if (healthMax < boundaries.Minor) return KillTier.Minor;
        return KillTier.Elite;
    }

    internal static KillTier ClassifyTier(float healthMax, float minorThreshold = KillDefaults.MinorHealthThreshold,
        float bossThreshold = DefaultHeavyHealthThreshold)
        => ClassifyTier(healthMax, ResolveTierBoundaries(minorThreshold, bossThreshold));

    internal static string FormatDistance(float meters, float maximum = KillDefaults.MaxDistance)
    {
        // A negative or non-finite distance shows as "—".
        if (!IsFinite(meters) || meters < 0f) return "—";
        // A maximum below 1, or a non-finite one, is replaced by the default maximum.
        if (!IsFinite(maximum) || maximum < 1f) maximum = KillDefaults.MaxDistance;
        // Half-up rounding, not Math.Round's half-to-even.
        if (meters > maximum)
            return ((int)Math.Floor(maximum + 0.5f)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m+";
        return ((int)Math.Floor(meters + 0.5f)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m";
    }

    internal static string FormatHealth(float healthMax)
    {
        if (!IsFinite(healthMax) || healthMax < 0f) return "— HP";
        // The "0.#" format drops a zero fraction and keeps one decimal, so 130 gives "130 HP" and
        // 130.5 gives "130.5 HP".
        return healthMax.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " HP";
    }

    // Clamps an unsafe externally supplied Heavy boundary into a fail-closed range.
    internal static float HeavyHealthThreshold(float configured)
    {
        // Unlike TierHealthThreshold, a non-positive value is clamped to 1 rather than falling
        // back to the default.
        if (float.IsNaN(configured) || float.IsInfinity(configured)) return DefaultHeavyHealthThreshold;
        if (configured < MinHeavyHealthThreshold) return MinHeavyHealthThreshold;
        if (configured > MaxHeavyHealthThreshold) return MaxHeavyHealthThreshold;
        return configured;
    }

    internal static bool IsHeavy(float healthMax, float threshold)
        => IsFinite(healthMax) && healthMax > 0f && healthMax >= HeavyHealthThreshold(threshold);

    internal static string IconKey(KillKind kind, bool heavy)
        => !heavy ? (kind == KillKind.Weakspot ? "kill-weakspot.png" : "kill-normal.png") : "kill-heavy.png";

    internal static string IconKey(KillKind kind)
        => IconKey(kind, false);

    /// <summary>
    /// Only exact case-insensitive matches count, so "zh-TW" is not treated as Chinese.
    /// </summary>
    internal static bool IsChinese(string language)
        => string.Equals(language, "zh", StringComparison.OrdinalIgnoreCase)
           || string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase)
           || string.Equals(language, "cn", StringComparison.OrdinalIgnoreCase);

    internal static string TierLabel(KillTier tier, string language)
    {
        if (IsChinese(language))
        {
            // Any tier other than Elite or Minor, Boss included, is labelled BOSS.
            return tier switch
            {
                KillTier.Elite => "精英",
                KillTier.Minor => "普通",
                _ => "BOSS",
            };
        }
        return tier switch
        {
            KillTier.Elite => "ELITE",
            KillTier.Minor => "MINOR",
            _ => "BOSS",
        };
    }

    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
