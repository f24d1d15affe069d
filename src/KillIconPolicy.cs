/*
 * Constants and pure functions behind kill icons: parsing the display mode, clamping the
 * configured lifetime, count, gap and size, mapping tiers to icon keys and flight values to badge
 * marks, the fade curve, the preview grid, and the rule for showing a text card instead of or
 * after an icon. No members hold state, so every result depends only on its arguments.
 */
namespace SelroTra.GTFOKillFeed
{
    // Pure arithmetic for the kill HUD: three tier icons, preview
    // combinations and flight marks. Wing/plate shapes are procedural and
    // never tint the shared tier texture.
    internal static class KillIconPolicy
    {
        internal const string DisplayHead = "Head";
        internal const string DisplayCard = "Card";

        internal const KillIconDisplay DefaultDisplay = KillIconDisplay.Head;
        internal const float DefaultLifetimeSeconds = 2.2f;
        internal const float MinLifetimeSeconds = 0.4f;
        internal const float MaxLifetimeSeconds = 6f;
        internal const int DefaultMaxIcons = 6;
        internal const int MaxIconsCeiling = 12;
        internal const float DefaultGapMetres = 0.3f;
        internal const float MinGapMetres = 0f;
        internal const float MaxGapMetres = 2f;
        internal const float MinIconSize = 26f;
        internal const float MaxIconSize = 76f;
        internal const string AnchorSourceHead = "head-world";
        internal const string AnchorSourceLethal = "lethal-position";
        internal const float FadeInSeconds = 0.1f;
        internal const float FadeOutSeconds = 0.35f;

        internal const string DefaultWingsColor = "#8FD3E8";
        internal const string DefaultArmorPlateColor = "#E6AB57";

        internal const int PreviewCombos = 9;

        /// <summary>
        /// Only "Card" or "Cards", in any case and with surrounding spaces, selects cards; blank
        /// input gives the default, head.
        /// </summary>
        internal static KillIconDisplay ParseDisplay(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DefaultDisplay;
            }
            string trimmed = value.Trim();
            if (string.Equals(
                    trimmed,
                    KillIconPolicy.DisplayCard,
                    System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(
                    trimmed,
                    "Cards",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                return KillIconDisplay.Card;
            }
            // Any other value selects head icons.
            return KillIconDisplay.Head;
        }

        /// <summary>
        /// Any value other than Card gives Head, so ParseDisplay(DisplayToken(x)) returns x for
        /// both display values.
        /// </summary>
        internal static string DisplayToken(KillIconDisplay display)
        {
            return display == KillIconDisplay.Card
                ? KillIconPolicy.DisplayCard
                : KillIconPolicy.DisplayHead;
        }

        internal static bool UsesHeadIcons(KillIconDisplay display)
        {
            return display == KillIconDisplay.Head;
        }

        /// <summary>
        /// Clamps to 0.4..6 s and hands 2.2 s to FeedbackPolicy.Clamp as its fallback.
        /// </summary>
        internal static float Lifetime(float configured)
        {
            return FeedbackPolicy.Clamp(
                configured,
                KillIconPolicy.MinLifetimeSeconds,
                KillIconPolicy.MaxLifetimeSeconds,
                KillIconPolicy.DefaultLifetimeSeconds);
        }

        /// <summary>
        /// Zero or negative gives 6, and anything above 12 gives 12; for example, 20 gives 12 and
        /// -1 gives 6.
        /// </summary>
        internal static int MaxIcons(int configured)
        {
            if (configured <= 0)
            {
                return KillIconPolicy.DefaultMaxIcons;
            }
            if (configured > KillIconPolicy.MaxIconsCeiling)
            {
                return KillIconPolicy.MaxIconsCeiling;
            }
            return configured;
        }

        internal static float Gap(float configured)
        {
            return FeedbackPolicy.Clamp(
                configured,
                KillIconPolicy.MinGapMetres,
                KillIconPolicy.MaxGapMetres,
                KillIconPolicy.DefaultGapMetres);
        }

        internal static float Size(float configured)
        {
            return FeedbackPolicy.Clamp(
                configured,
                KillIconPolicy.MinIconSize,
                KillIconPolicy.MaxIconSize,
                KillDefaults.IconSize);
        }

        // With the bar enabled in head mode, the icon sits above the bar's
        // head offset plus the icon gap; otherwise the plain gap applies.
        internal static float HeadAnchorOffset(
            bool barEnabled,
            bool barHeadMode,
            float barHeadOffsetMetres,
            float gapMetres)
        {
            float gap = Gap(gapMetres);
            if (!barEnabled || !barHeadMode)
            {
                return gap;
            }
            return BarPolicy.HeadOffset(barHeadOffsetMetres) + gap;
        }

        // The shared asset names mean normal, weakspot/elite and heavy-boss.
        // The key is independent of the deployed filename extension.
        internal static string TierIconKey(KillTier tier)
        {
            switch (tier)
            {
                case KillTier.Boss:
                    return "kill-heavy";
                case KillTier.Elite:
                    return "kill-weakspot";
                default:
                    return "kill-normal";
            }
        }

        /// <summary>
        /// The file name always ends in .png; the HUD joins it to the icon root.
        /// </summary>
        internal static string TierIconFile(KillTier tier)
        {
            return TierIconKey(tier) + ".png";
        }

        // Non-flying icons remain bare. An armoured flyer uses a plate; a
        // flyer uses wings.
        internal static FlightMark MarkFor(KillFlight flight)
        {
            switch (flight)
            {
                case KillFlight.ArmoredFlying:
                    return FlightMark.ArmorPlate;
                case KillFlight.Flying:
                    return FlightMark.Wings;
                default:
                    return FlightMark.None;
            }
        }

        /// <summary>
        /// Non-finite or non-positive sizes fall back to the default icon size, and sizes above 152
        /// px are capped, so badges stop growing beyond that point.
        /// </summary>
        internal static float PixelSize(float iconSize)
        {
            return KillPolicy.IsFinite(iconSize) && iconSize > 0f
                ? System.Math.Min(iconSize, 152f)
                : KillDefaults.IconSize;
        }

        /// <summary>
        /// The badge is 30% and its gap 10% of the capped icon size; a 46 px icon gets a 13.8 px
        /// badge and a 4.6 px gap.
        /// </summary>
        internal static float BadgeSize(float iconSize)
        {
            return PixelSize(iconSize) * 0.3f;
        }

        internal static float BadgeGap(float iconSize)
        {
            return PixelSize(iconSize) * 0.1f;
        }

        // 100 ms fade-in, full hold, 350 ms fade-out.
        internal static float Alpha(float age, float lifetime)
        {
            if (float.IsNaN(age) || float.IsInfinity(age))
            {
                return 0f;
            }
            // The lifetime is clamped again here, so callers may pass raw config. With 2.2 s, age
            // 0.05 gives 0.5, age 1.0 gives 1, and age 2.0 leaves 0.2 s, so alpha is 0.2/0.35,
            // about 0.57. A 0.4 s life shrinks the fades to 0.1 s and 0.2 s.
            float life = KillIconPolicy.Lifetime(lifetime);
            if (age < 0f || age >= life)
            {
                return 0f;
            }

            float fadeIn = System.Math.Min(
                KillIconPolicy.FadeInSeconds,
                life * 0.25f);
            float fadeOut = System.Math.Min(
                KillIconPolicy.FadeOutSeconds,
                life * 0.5f);
            float alpha = 1f;
            if (fadeIn > 0f && age < fadeIn)
            {
                alpha = age / fadeIn;
            }
            float remaining = life - age;
            if (fadeOut > 0f && remaining < fadeOut)
            {
                alpha = System.Math.Min(alpha, remaining / fadeOut);
            }
            return alpha < 0f ? 0f :
                (alpha > 1f ? 1f : alpha);
        }

        internal static bool ShouldDrawIcons(
            bool visible,
            KillIconDisplay display)
        {
            return visible && UsesHeadIcons(display);
        }

        internal static bool ShouldQueueCardPreviews(
            KillIconDisplay display)
        {
            return !UsesHeadIcons(display);
        }

        // Nine previews: every tier with every flight value, three per tier.
        // The index wraps and needs no clock or random source.
        internal static void PreviewCombo(
            int index,
            out KillTier tier,
            out KillFlight flight)
        {
            // Negative indices map to combo 0 rather than to a negative remainder; index 10 wraps
            // to combo 1, which is tier 0 with flight 1.
            int combo = index <= 0
                ? 0
                : index % KillIconPolicy.PreviewCombos;
            // Combos 0-2, 3-5 and 6-8 take tier values 0, 1 and 2, and within each group the
            // flight value cycles through 0, 1 and 2.
            tier = (KillTier)(combo < 3 ? 0 :
                combo < 6 ? 1 : 2);
            flight = (KillFlight)(combo % 3);
        }

        internal static bool ShouldDrawCard(
            KillIconDisplay display,
            int iconToken,
            float iconExpiresAt,
            float now,
            bool iconPresent)
        {
            // A negative token defers to the display mode alone. In head mode, a token of 0 or a
            // non-finite clock falls back to the card, an expired icon suppresses the card, and
            // otherwise the card shows only while the icon is not presenting.
            if (iconToken < 0)
            {
                return !UsesHeadIcons(display);
            }
            if (!UsesHeadIcons(display))
            {
                return true;
            }
            if (iconToken == 0)
            {
                return true; // the kill never reached the icon path at all
            }
            if (!KillPolicy.IsFinite(now) ||
                !KillPolicy.IsFinite(iconExpiresAt))
            {
                return true;
            }
            if (now >= iconExpiresAt)
            {
                return false; // the full-lifetime icon has completed its fade
            }
            return !iconPresent;
        }
    }

    /// <summary>
    /// PreviewCombo casts remainders 0..2 to these values, so their numbering fixes the preview
    /// rows.
    /// </summary>
    internal enum KillFlight { None = 0, Flying = 1, ArmoredFlying = 2 }

    internal enum FlightMark { None, Wings, ArmorPlate }

    internal enum KillIconDisplay { Head, Card }
}
