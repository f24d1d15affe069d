/*
 * Holds kill-feed cards and decides how long each stays on screen and how opaque it is. KillCard
 * fixes its display strings once, at construction, from raw numbers. KillCardPolicy turns
 * configured lifetime and fade seconds into an expiry time and an alpha. KillCardQueue keeps cards
 * in insertion order and trims expired ones before every enqueue and snapshot. Lifetime, fade and
 * capacity are passed on each call rather than stored, so a changed setting applies to cards
 * already queued at the next call.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

internal sealed class KillCard
{
    internal readonly KillKind Kind;
    internal readonly KillTier Tier;
    internal readonly KillFlight Flight;
    internal readonly string EnemyName;
    internal readonly string DistanceText;
    internal readonly string HealthText;       // formatted max HP, e.g. "130 HP" / "— HP"
    internal readonly float CreatedAt;
    internal readonly uint EnemyDataId;       // for stable localized-card state
    internal readonly string RawName;          // canonical English name for localization
    internal readonly float DistanceMeters;   // language-neutral stable numeric state
    internal readonly float HealthMax;
    internal readonly int IconToken;
    internal readonly float IconExpiresAt;

    internal KillCard(KillKind kind, KillTier tier, string enemyName, float distanceMeters, float healthMax,
        float createdAt, float maxDistance = KillDefaults.MaxDistance,
        uint enemyDataId = 0, KillFlight flight = KillFlight.None, int iconToken = 0, float iconExpiresAt = 0f,
        string rawName = null)
    {
        Kind = kind;
        Tier = tier;
        Flight = flight;
        // A null or whitespace name is shown as "Unknown". RawName below stays null in that case
        // unless an explicit rawName was passed.
        EnemyName = string.IsNullOrWhiteSpace(enemyName) ? "Unknown" : enemyName.Trim();
        // Distance and health text are built once here. WithPresentation is the way to rebuild
        // them with a different maximum distance.
        DistanceText = KillPolicy.FormatDistance(distanceMeters, maxDistance);
        HealthText = KillPolicy.FormatHealth(healthMax);
        CreatedAt = createdAt;
        EnemyDataId = enemyDataId;
        // An explicit rawName wins even when enemyName is blank. Otherwise the trimmed name is
        // used, or null.
        RawName = rawName ?? (string.IsNullOrWhiteSpace(enemyName) ? null : enemyName.Trim());
        DistanceMeters = distanceMeters;
        HealthMax = healthMax;
        IconToken = iconToken;
        IconExpiresAt = iconExpiresAt;
    }

    /// <summary>
    /// CreatedAt, icon expiry and RawName carry over, so the fade timing and the localization key
    /// are unchanged. Only the name and distance text are rebuilt.
    /// </summary>
    internal KillCard WithPresentation(string displayName, float maxDistance)
        => new KillCard(Kind, Tier, displayName, DistanceMeters, HealthMax, CreatedAt,
            maxDistance, EnemyDataId, Flight, IconToken, IconExpiresAt, RawName);
}

internal readonly struct VisibleKillCard
{
    internal readonly KillCard Card;
    internal readonly float Alpha;
    internal VisibleKillCard(KillCard card, float alpha)
    {
        Card = card;
        Alpha = alpha;
    }
}

internal static class KillCardPolicy
{
    internal const float FallbackLifetime = 2.6f;

    /// <summary>
    /// A NaN or infinite setting falls back to 2.6 seconds. Any finite value is raised to at least
    /// 0.1, so 0 becomes 0.1.
    /// </summary>
    internal static float Lifetime(float configured)
        => KillPolicy.IsFinite(configured) ? Math.Max(0.1f, configured) : FallbackLifetime;

    /// <summary>
    /// A finite fade is clamped to the range 0 to the resolved lifetime, so a fade of 5 with a
    /// lifetime of 2 gives 2. A non-finite fade uses the default without clamping.
    /// </summary>
    internal static float Fade(float configured, float lifetime)
        => KillPolicy.IsFinite(configured) ? Math.Max(0f, Math.Min(configured, Lifetime(lifetime))) : KillDefaults.FadeSeconds;

    internal static float ExpiresAt(float createdAt, int iconToken, float iconExpiresAt,
        float lifetime, float fadeSeconds)
    {
        float textEnd = createdAt + Lifetime(lifetime);
        // A card without a positive icon token, or with a non-finite icon expiry, ends together
        // with its text.
        if (iconToken <= 0 || !KillPolicy.IsFinite(iconExpiresAt)) return textEnd;
        // Otherwise the card lasts until the later of text end and icon expiry plus fade. Example:
        // created at 10 with lifetime 2.6 gives a text end of 12.6; icon expiry 12 plus fade 1
        // gives 13, so the result is 13.
        float iconEnd = iconExpiresAt + Math.Max(0f, Fade(fadeSeconds, lifetime));
        return iconEnd > textEnd ? iconEnd : textEnd;
    }

    internal static float Alpha(float now, float expiresAt, float fadeSeconds, float lifetime)
    {
        if (!KillPolicy.IsFinite(now) || !KillPolicy.IsFinite(expiresAt)) return 0f;
        float fade = Fade(fadeSeconds, lifetime);
        float remaining = expiresAt - now;
        if (remaining <= 0f) return 0f;
        // The card is fully opaque until its last fade seconds, and a zero fade cuts it off at
        // once. Example: 0.5 s remaining with a 1 s fade gives alpha 0.5.
        if (fade <= 0f || remaining >= fade) return 1f;
        return Math.Max(0f, Math.Min(1f, remaining / fade));
    }
}

internal sealed class KillCardQueue
{
    private readonly List<KillCard> _cards = new List<KillCard>();

    internal bool Enqueue(KillCard card, float now, float lifetime, float fadeSeconds, int capacity)
    {
        // A null card, non-positive capacity or non-finite time is refused with false, and nothing
        // is trimmed.
        if (card == null || capacity <= 0 || !KillPolicy.IsFinite(now)) return false;
        // Trimming first keeps expired cards from using up capacity. After that the oldest card,
        // at index 0, is dropped until there is room.
        Trim(now, lifetime, fadeSeconds);
        while (_cards.Count >= capacity) _cards.RemoveAt(0);
        _cards.Add(card);
        return true;
    }

    internal VisibleKillCard[] Snapshot(float now, float lifetime, float fadeSeconds, int capacity)
    {
        if (!KillPolicy.IsFinite(now)) return Array.Empty<VisibleKillCard>();
        Trim(now, lifetime, fadeSeconds);
        // When capacity has shrunk, only the newest cards are returned and older ones stay in the
        // list. Example: 5 cards with capacity 3 returns indices 2 to 4; a negative capacity
        // returns an empty array.
        int start = Math.Max(0, _cards.Count - Math.Max(0, capacity));
        var result = new VisibleKillCard[_cards.Count - start];
        for (int i = start; i < _cards.Count; i++)
        {
            var card = _cards[i];
            float expiresAt = KillCardPolicy.ExpiresAt(card.CreatedAt, card.IconToken,
                card.IconExpiresAt, lifetime, fadeSeconds);
            result[i - start] = new VisibleKillCard(card, KillCardPolicy.Alpha(now, expiresAt, fadeSeconds, lifetime));
        }
        return result;
    }

    internal void Clear() => _cards.Clear();
    internal int Count => _cards.Count;

    private void Trim(float now, float lifetime, float fadeSeconds)
    {
        // Walking backwards means RemoveAt never shifts an element that has not been visited yet.
        for (int i = _cards.Count - 1; i >= 0; i--)
        {
            var c = _cards[i];
            float expiresAt = KillCardPolicy.ExpiresAt(c.CreatedAt, c.IconToken, c.IconExpiresAt,
                lifetime, fadeSeconds);
            // A card is removed exactly at its expiry, which matches Alpha returning 0 once no
            // time remains.
            if (now >= expiresAt) _cards.RemoveAt(i);
        }
    }
}
