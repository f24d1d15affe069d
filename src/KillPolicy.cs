/*
 * Holds the kill feed's decision and formatting rules without Unity types. ClassifyLethalHit
 * credits a kill only when the local player's hit takes finite health from above zero to zero or
 * below, and gives the weakspot kind only for an observed weakspot limb. KillLedger credits each
 * nonzero enemy identity once until it is forgotten or reset. KillCard fixes its name, distance
 * and health text when it is created. KillCardQueue keeps cards in arrival order, drops expired
 * ones on every enqueue or snapshot, evicts the oldest past capacity, and fades each card linearly
 * over the end of its lifetime.
 */
using System.Globalization;

namespace SelroTra.GTFOKillFeed;

internal readonly struct KillDecision {
    internal readonly bool Credited;
    internal readonly KillKind Kind;
    internal KillDecision(bool credited, KillKind kind) { Credited = credited; Kind = kind; }
}

internal static class KillPolicy {
    internal static KillDecision ClassifyLethalHit(
        bool localPlayerSource,
        float healthBefore,
        float healthAfter,
        bool limbObserved,
        bool limbIsWeakspot) {
        // Health of 12 before and -3 after is lethal; health of 0 before, an already-dead enemy,
        // or any NaN or infinite value is not.
        bool lethal = IsFinite(healthBefore) && IsFinite(healthAfter) && healthBefore > 0f && healthAfter <= 0f;
        if (!localPlayerSource || !lethal) return new KillDecision(false, KillKind.Normal);
        return new KillDecision(true, limbObserved && limbIsWeakspot ? KillKind.Weakspot : KillKind.Normal);
    }

    internal static KillTier ClassifyTier(
        float healthMax,
        float minorThreshold = 120f,
        float eliteThreshold = 1000f) {
        // Bad thresholds are repaired before use: a minor threshold of 0 becomes 120, and a minor
        // of 2000 with an elite of 1000 gives an elite of max(1000, 2001) = 2001.
        if (!IsFinite(minorThreshold) || minorThreshold <= 0f) minorThreshold = 120f;
        if (!IsFinite(eliteThreshold) || eliteThreshold <= minorThreshold) eliteThreshold = Math.Max(1000f, minorThreshold + 1f);
        if (!IsFinite(healthMax) || healthMax < 0f) return KillTier.Minor;
        // With the defaults, a maximum health of 100 is Minor, 500 is Elite and 1000 or more is
        // Boss; negative or non-finite health also counts as Minor.
        if (healthMax < minorThreshold) return KillTier.Minor;
        if (healthMax < eliteThreshold) return KillTier.Elite;
        return KillTier.Boss;
    }

    internal static string FormatDistance(
        float meters,
        float maximum = 999f) {
        if (!IsFinite(meters) || meters < 0f) return "—";
        if (!IsFinite(maximum) || maximum < 1f) maximum = 999f;
        // Values above the maximum show as the rounded cap with a plus sign: 1234 with a maximum
        // of 999 gives "999m+". Other values round half up, so 12.5 gives "13m".
        if (meters > maximum) {
            int clamped = (int)Math.Floor(maximum + 0.5f);
            return $"{clamped.ToString(CultureInfo.InvariantCulture)}m+";
        }
        int value = (int)Math.Floor(meters + 0.5f);
        return $"{value.ToString(CultureInfo.InvariantCulture)}m";
    }

    internal static string FormatHealth(float healthMax) {
        if (!IsFinite(healthMax) || healthMax < 0f) return "— HP";
        // The "0.#" format keeps at most one decimal: 250 gives "250 HP" and 12.34 gives "12.3
        // HP".
        return $"{healthMax.ToString("0.#", CultureInfo.InvariantCulture)} HP";
    }

    internal static string IconKey(KillKind kind) => kind == KillKind.Weakspot ? "kill-weakspot.png" : "kill-normal.png";

    /// <summary>
    /// The match is exact and case-insensitive, so "ZH-cn" counts but "zh-TW" or null does not.
    /// </summary>
    internal static bool IsChinese(string language) =>
        string.Equals(language, "zh", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(language, "cn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Boss and any other unlisted tier value fall to "BOSS" in both languages.
    /// </summary>
    internal static string TierLabel(KillTier tier, string language) {
        if (!IsChinese(language)) {
            return tier switch {
                KillTier.Elite => "ELITE",
                KillTier.Minor => "MINOR",
                _ => "BOSS"
            };
        }
        return tier switch {
            KillTier.Elite => "精英",
            KillTier.Minor => "普通",
            _ => "BOSS"
        };
    }

    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class KillLedger {
    private readonly HashSet<long> _credited = new();
    /// <summary>
    /// Identity 0 is never credited, and a second TryCredit for the same identity returns false
    /// because HashSet.Add fails.
    /// </summary>
    internal bool TryCredit(long enemyIdentity) => enemyIdentity != 0 && _credited.Add(enemyIdentity);
    internal void Reset() => _credited.Clear();
    /// <summary>
    /// A forgotten identity can be credited again.
    /// </summary>
    internal void Forget(long enemyIdentity) => _credited.Remove(enemyIdentity);
    internal int Count => _credited.Count;
}

internal sealed class KillCard {
    internal readonly KillKind Kind;
    internal readonly KillTier Tier;
    internal readonly string EnemyName;
    internal readonly string DistanceText;
    internal readonly string HealthText;
    internal readonly float CreatedAt;
    internal KillCard(
        KillKind kind,
        KillTier tier,
        string enemyName,
        float distanceMeters,
        float healthMax,
        float createdAt,
        float maxDistance = 999f) {
        Kind = kind; Tier = tier;
        // A null or blank name is stored as "Unknown"; any other name is trimmed.
        EnemyName = string.IsNullOrWhiteSpace(enemyName) ? "Unknown" : enemyName.Trim();
        DistanceText = KillPolicy.FormatDistance(distanceMeters, maxDistance);
        HealthText = KillPolicy.FormatHealth(healthMax);
        CreatedAt = createdAt;
    }
}

internal readonly struct VisibleKillCard {
    internal readonly KillCard Card;
    internal readonly float Alpha;
    internal VisibleKillCard(KillCard card, float alpha) { Card = card; Alpha = alpha; }
}

internal sealed class KillCardQueue {
    private readonly List<KillCard> _cards = new();

    /// <summary>
    /// Returns false and changes nothing for a null card, a capacity of zero or less, or a
    /// non-finite time. A NaN lifetime becomes 2.6 s and a lifetime is never below 0.1 s.
    /// </summary>
    internal bool Enqueue(KillCard card, float now, float lifetime, float fadeSeconds, int capacity) {
        if (card == null || capacity <= 0 || !KillPolicy.IsFinite(now)) return false;
        lifetime = KillPolicy.IsFinite(lifetime) ? Math.Max(0.1f, lifetime) : 2.6f;
        fadeSeconds = KillPolicy.IsFinite(fadeSeconds) ? Math.Max(0f, Math.Min(fadeSeconds, lifetime)) : 0.45f;
        // Expired cards are trimmed first so they don't count toward capacity; then the oldest
        // cards at index 0 are removed until the new card fits.
        Trim(now, lifetime);
        while (_cards.Count >= capacity) _cards.RemoveAt(0);
        _cards.Add(card);
        return true;
    }

    internal VisibleKillCard[] Snapshot(float now, float lifetime, float fadeSeconds, int capacity) {
        if (!KillPolicy.IsFinite(now)) return Array.Empty<VisibleKillCard>();
        lifetime = KillPolicy.IsFinite(lifetime) ? Math.Max(0.1f, lifetime) : 2.6f;
        fadeSeconds = KillPolicy.IsFinite(fadeSeconds) ? Math.Max(0f, Math.Min(fadeSeconds, lifetime)) : 0.45f;
        Trim(now, lifetime);
        // Only the newest capacity cards are returned; a capacity of zero or less returns an empty
        // array.
        int first = Math.Max(0, _cards.Count - Math.Max(0, capacity));
        var visible = new VisibleKillCard[_cards.Count - first];
        for (int i = first; i < _cards.Count; ++i) {
            KillCard card = _cards[i];
            // A card dated after now is treated as age 0.
            float age = Math.Max(0f, now - card.CreatedAt);
            // With a 2.6 s lifetime and a 0.45 s fade, alpha stays 1 up to age 2.15; at age 2.4 it
            // is 0.2 / 0.45 ≈ 0.44.
            float alpha = fadeSeconds <= 0f || age <= lifetime - fadeSeconds
                ? 1f
                : Math.Max(0f, Math.Min(1f, (lifetime - age) / fadeSeconds));
            visible[i - first] = new VisibleKillCard(card, alpha);
        }
        return visible;
    }

    internal void Clear() => _cards.Clear();
    internal int Count => _cards.Count;

    private void Trim(float now, float lifetime) {
        // The loop walks backward so RemoveAt doesn't shift unvisited cards; a card expires once
        // its age reaches the lifetime.
        for (int i = _cards.Count - 1; i >= 0; --i) if (now - _cards[i].CreatedAt >= lifetime) _cards.RemoveAt(i);
    }
}
