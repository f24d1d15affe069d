using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

internal enum HitCueKind
{
    WeakspotHit,
    ArmorHit,
    Hit,
    Kill
}

internal enum HitSoundStyle
{
    Bf5,
    Bf1,
    Bf6
}

/// <summary>
/// Pure rules with no Unity calls: cue naming, fallbacks, clamping and mute decisions.
/// </summary>
internal static class HitSoundPolicy
{
    internal const bool DefaultEnabled = true;
    internal const string DefaultStyle = "BF5";
    internal const float DefaultVolume = 0.8f;
    internal const bool DefaultHitEnabled = false;
    internal const bool DefaultKillEnabled = false;
    internal const float DefaultHitVolume = 0.4f;
    internal const float DefaultKillVolume = 0.4f;
    internal const bool DefaultMuteVanillaIndicator = false;
    internal const double DefaultMinIntervalSeconds = 0.05d;
    internal const float MinVolume = 0f;
    internal const float MaxVolume = 1f;
    /// <summary>
    /// MinInterval clamps configured values into the range [MinIntervalFloor, MinIntervalCeiling].
    /// </summary>
    internal const double MinIntervalFloor = 0.02d;
    internal const double MinIntervalCeiling = 3d;

    /// <summary>
    /// AK.EVENTS names of the vanilla enemy-hit indicator sounds that can be muted.
    /// Ids are resolved at runtime by name rather than hardcoded.
    /// </summary>
    internal static readonly string[] MutedEventNames = new[]
    {
        "BULLETHITENEMYINDICATOR",
        "BULLETHITENEMYLOCALINDICATOR",
        "BULLETHITENEMYWEAKSPOTLOCALINDICATOR"
    };

    /// <summary>
    /// This name is an AK.BUSSES property rather than an AK.EVENTS id in this
    /// build, so a missing id for it is expected and is reported separately.
    /// </summary>
    internal const string OptionalBusIndicatorName = "BULLETHITENEMYINDICATOR";

    internal const int ShippedCueCount = 25;

    internal const string MissingCueReason = "cue-missing";

    internal const string ResourcePrefix = "KillFeed.Audio.";
    private const string FallbackBodyCue = "hit-bf5-hit.wav";

    internal static bool IsKnownOptionalBusIndicator(string name) =>
        string.Equals(name, OptionalBusIndicatorName, StringComparison.Ordinal);

    /// <summary>
    /// One lookup per name; a name with no id is never invented, never
    /// retried, and never swallowed: required ids that do not resolve are
    /// named in MissingEvents so the caller can say which layer stayed
    /// audible. The optional bus name is the documented exception and is
    /// reported separately as OptionalBusMissing.
    /// </summary>
    internal static IndicatorResolution ResolveIndicators(
        IList<string> names,
        Func<string, uint?> lookup)
    {
        // A null list yields an empty result with zero unresolved.
        var ids = new List<uint>(names?.Count ?? 0);
        var resolved = new List<string>(names?.Count ?? 0);
        var missing = new List<string>(2);
        int unresolved = 0;
        bool optionalBusMissing = false;
        if (names != null)
        {
            for (int i = 0; i < names.Count; i++)
            {
                var name = names[i];
                // Blank names are skipped and are not counted as unresolved.
                if (string.IsNullOrEmpty(name)) continue;
                // A null lookup makes every name unresolved.
                uint? value = lookup == null ? null : lookup(name);
                if (value == null)
                {
                    unresolved++;
                    if (IsKnownOptionalBusIndicator(name)) optionalBusMissing = true;
                    else missing.Add(name);
                    continue;
                }
                resolved.Add(name);
                // Two names with the same id store that id once, but both names appear in
                // ResolvedNames.
                if (!ids.Contains(value.Value)) ids.Add(value.Value);
            }
        }
        return new IndicatorResolution(ids.ToArray(), resolved.ToArray(), missing.ToArray(), unresolved, optionalBusMissing);
    }

    internal readonly struct IndicatorResolution
    {
        internal readonly uint[] Ids;
        internal readonly string[] ResolvedNames;
        /// <summary>Required names whose ids did not resolve: each is a layer that stays audible.</summary>
        internal readonly string[] MissingEvents;
        internal readonly int Unresolved;
        internal readonly bool OptionalBusMissing;

        internal IndicatorResolution(
            uint[] ids, string[] resolvedNames, string[] missingEvents, int unresolved, bool optionalBusMissing)
        {
            Ids = ids;
            ResolvedNames = resolvedNames;
            MissingEvents = missingEvents;
            Unresolved = unresolved;
            OptionalBusMissing = optionalBusMissing;
        }

        internal bool HasMissingEvent => MissingEvents.Length > 0;
    }

    internal static HitSoundStyle ParseStyle(string value)
    {
        // Matching is trimmed and case-insensitive, so " bf6 " gives Bf6. Blank or unknown text
        // falls back to Bf5.
        if (string.IsNullOrWhiteSpace(value)) return HitSoundStyle.Bf5;
        var t = value.Trim();
        if (string.Equals(t, "BF1", StringComparison.OrdinalIgnoreCase)) return HitSoundStyle.Bf1;
        if (string.Equals(t, "BF6", StringComparison.OrdinalIgnoreCase)) return HitSoundStyle.Bf6;
        return HitSoundStyle.Bf5;
    }

    internal static string StyleToken(HitSoundStyle style)
    {
        switch (style)
        {
            case HitSoundStyle.Bf6: return "bf6";
            case HitSoundStyle.Bf1: return "bf1";
            default: return "bf5";
        }
    }

    internal static string TierToken(KillTier tier)
    {
        switch (tier)
        {
            case KillTier.Elite: return "elite";
            case KillTier.Minor: return "minor";
            // Any tier other than Elite or Minor maps to "boss".
            default: return "boss";
        }
    }

    internal static string FlightToken(KillFlight flight)
    {
        switch (flight)
        {
            case KillFlight.Flying: return "flyer";
            case KillFlight.ArmoredFlying: return "armor-flyer";
            // Ground enemies add no suffix.
            default: return string.Empty;
        }
    }

    internal static bool HasStyleVariant(HitSoundStyle style, HitCueKind kind, KillTier tier, KillFlight flight)
    {
        // Bf5 has every cue. Bf1 adds body hits, and Bf1 and Bf6 both add non-boss kills. Weakspot
        // and armor hits exist only in Bf5.
        if (style == HitSoundStyle.Bf5) return true;
        switch (kind)
        {
            case HitCueKind.Hit:
                return style == HitSoundStyle.Bf1;
            case HitCueKind.Kill:
                // Boss kills have no style variant, so they stay BF5.
                if (tier == KillTier.Boss) return false;
                return true;
            default:
                return false;
        }
    }

    internal static string CueToken(HitSoundStyle style, HitCueKind kind, KillTier tier, KillFlight flight)
    {
        return HasStyleVariant(style, kind, tier, flight) ? StyleToken(style) : "bf5";
    }

    internal static string CueFile(HitSoundStyle style, HitCueKind kind, KillTier tier, KillFlight flight)
    {
        var token = CueToken(style, kind, tier, flight);
        switch (kind)
        {
            // These two names are fixed, so style and tier never change them.
            case HitCueKind.WeakspotHit:
                return "hit-bf5-weakspot.wav";
            case HitCueKind.ArmorHit:
                return "hit-bf5-armor.wav";
            case HitCueKind.Kill:
            {
                var suffix = FlightToken(flight);
                // Bf6, Elite, Flying gives "hit-bf6-kill-flyer-elite.wav", while Bf1, Boss, None
                // gives "hit-bf5-kill-boss.wav".
                return "hit-" + token + "-" + (suffix.Length == 0 ? "kill" : "kill-" + suffix) + "-" + TierToken(tier) + ".wav";
            }
            default:
                return "hit-" + token + "-hit.wav";
        }
    }

    internal static string ResourceName(HitSoundStyle style, HitCueKind kind, KillTier tier, KillFlight flight)
    {
        return ResourcePrefix + CueFile(style, kind, tier, flight);
    }

    internal static string ResourceName(HitSoundStyle style, HitCueKind kind)
    {
        return ResourceName(style, kind, KillTier.Minor, KillFlight.None);
    }

    /// <summary>
    /// Selected style first, then BF5 for the same tier and flight, then for
    /// kills BF5 without the flight, and finally the BF5 body hit.
    /// </summary>
    internal static string[] CueChain(HitSoundStyle style, HitCueKind kind, KillTier tier, KillFlight flight)
    {
        // Duplicates collapse. Bf6 with a body hit resolves to "hit-bf5-hit.wav" at every step, so
        // its chain has one entry.
        var chain = new List<string>(4);
        AddUnique(chain, ResourceName(style, kind, tier, flight));
        AddUnique(chain, ResourceName(HitSoundStyle.Bf5, kind, tier, flight));
        // A flyer kill falls back to the ground kill of the same tier before the body hit.
        if (kind == HitCueKind.Kill) AddUnique(chain, ResourceName(HitSoundStyle.Bf5, kind, tier, KillFlight.None));
        AddUnique(chain, ResourcePrefix + FallbackBodyCue);
        return chain.ToArray();
    }

    internal static string[] CueChain(HitSoundStyle style, HitCueKind kind)
    {
        return CueChain(style, kind, KillTier.Minor, KillFlight.None);
    }

    private static void AddUnique(List<string> chain, string value)
    {
        if (!chain.Contains(value)) chain.Add(value);
    }

    internal static float Volume(float configured)
    {
        // NaN or infinity falls back to 0.8 rather than to silence; other values are clamped to
        // 0–1.
        if (float.IsNaN(configured) || float.IsInfinity(configured)) return DefaultVolume;
        if (configured < MinVolume) return MinVolume;
        if (configured > MaxVolume) return MaxVolume;
        return configured;
    }

    internal static double MinInterval(double configured)
    {
        // For example, 0.001 becomes 0.02, 10 becomes 3 and NaN becomes 0.05.
        if (double.IsNaN(configured) || double.IsInfinity(configured)) return DefaultMinIntervalSeconds;
        if (configured < MinIntervalFloor) return MinIntervalFloor;
        if (configured > MinIntervalCeiling) return MinIntervalCeiling;
        return configured;
    }

    internal static HitCueKind KindOf(HitKind kind, bool kill)
    {
        if (kill) return HitCueKind.Kill;
        switch (kind)
        {
            case HitKind.Weakspot: return HitCueKind.WeakspotHit;
            case HitKind.Armor: return HitCueKind.ArmorHit;
            default: return HitCueKind.Hit;
        }
    }

    internal static bool ShouldPlay(bool enabled, float volume)
    {
        return enabled && volume > 0f;
    }

    internal static bool IntervalAllows(double now, double lastPlayed, double interval)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (double.IsNaN(lastPlayed) || double.IsInfinity(lastPlayed) || lastPlayed < 0) return true;
        // Unlike HitSoundState, this version clamps the interval, so a configured 0 still needs
        // 0.02 s between plays.
        return now - lastPlayed >= MinInterval(interval);
    }

    /// <summary>
    /// Mute only when the feature is enabled, only for the resolved event ids,
    /// and never when the resolved-id list is empty (no ids ⇒ preserve
    /// vanilla indicator behavior).
    /// </summary>
    internal static bool ShouldMute(bool muteVanillaIndicator, ICollection<uint> mutedIds, uint eventId)
    {
        if (!muteVanillaIndicator) return false;
        if (mutedIds == null || mutedIds.Count == 0) return false;
        return mutedIds.Contains(eventId);
    }

    /// <summary>
    /// Only an explicit true mutes; a missing setting counts as false.
    /// </summary>
    internal static bool MuteRequested(bool? configured)
    {
        // A missing setting (null) counts as off.
        return configured.HasValue && configured.Value;
    }
}
