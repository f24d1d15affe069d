/*
 * Applies DamageFxPolicy's rules to live state: a static running total of whole damage points, fed
 * by NoteDamage and zeroed by Reset, plus settings read from Plugin's config entries on every
 * call. Each lookup falls back to the policy default when its entry is null. Tier joins the total
 * with the resolved thresholds, Phase turns unscaled time into the prismatic cycle position, and
 * the colour methods wrap policy RGB values in Unity Colors.
 */
using System;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    // Unity-side wrapper over DamageFxPolicy: running damage total and config lookups.
    internal static class DamageFx
    {
        private static long _cumulative;

        internal static long Cumulative
        {
            get { return _cumulative; }
        }

        /// <summary>
        /// Adds only the whole part of positive finite damage: 12.9 adds 12 and 0.7 adds nothing.
        /// The total stops at long.MaxValue rather than overflowing.
        /// </summary>
        internal static void NoteDamage(float damage)
        {
            _cumulative = DamageFxPolicy.Accumulate(_cumulative, damage);
        }

        internal static void Reset(string reason)
        {
            _cumulative = 0;
        }

        /// <summary>
        /// A null config entry counts as enabled.
        /// </summary>
        internal static bool TiersEnabled()
        {
            return Plugin.DamageFxTiersEnabled == null || Plugin.DamageFxTiersEnabled.Value;
        }

        internal static bool PrismaticEnabled()
        {
            return Plugin.DamageFxPrismaticEnabled == null || Plugin.DamageFxPrismaticEnabled.Value;
        }

        internal static float PrismaticThreshold()
        {
            return DamageFxPolicy.PrismaticThreshold(Plugin.DamageFxPrismaticThreshold != null
                ? Plugin.DamageFxPrismaticThreshold.Value
                : DamageFxPolicy.DefaultPrismaticThreshold);
        }

        internal static bool IsPrismatic(float damage)
        {
            return DamageFxPolicy.IsPrismatic(damage, PrismaticThreshold(), PrismaticEnabled());
        }

        /// <summary>
        /// ResolveTiers clamps the values and puts them in non-decreasing order, so white 6000 with
        /// silver 5000 lifts silver to 6000.
        /// </summary>
        internal static DamageFxPolicy.TierThresholds Thresholds()
        {
            return DamageFxPolicy.ResolveTiers(
                Plugin.DamageFxWhiteThreshold != null ? Plugin.DamageFxWhiteThreshold.Value : DamageFxPolicy.WhiteThreshold,
                Plugin.DamageFxSilverThreshold != null ? Plugin.DamageFxSilverThreshold.Value : DamageFxPolicy.SilverThreshold,
                Plugin.DamageFxGoldThreshold != null ? Plugin.DamageFxGoldThreshold.Value : DamageFxPolicy.GoldThreshold,
                Plugin.DamageFxDiamondThreshold != null ? Plugin.DamageFxDiamondThreshold.Value : DamageFxPolicy.DiamondThreshold);
        }

        internal static DamageTier Tier()
        {
            long cumulative = _cumulative;
            bool tiersEnabled = TiersEnabled();
            DamageFxPolicy.TierThresholds thresholds = Thresholds();
            return DamageFxPolicy.TierFor(cumulative, tiersEnabled, in thresholds);
        }

        /// <summary>
        /// Phase lies in [0, 1): 2.7 seconds over the 1.8-second cycle is 1.5, which wraps to 0.5.
        /// If reading Time.unscaledTime throws, the phase is 0.
        /// </summary>
        internal static float Phase()
        {
            float seconds;
            try
            {
                seconds = Time.unscaledTime;
            }
            catch (Exception)
            {
                return 0f;
            }
            return DamageFxPolicy.PhaseFor(seconds);
        }

        internal static Color PrismaticColor(float phase)
        {
            DamageFxPolicy.PrismaticColor(phase, out float red, out float green, out float blue);
            return new Color(red, green, blue);
        }

        internal static Color TierColor(DamageTier tier)
        {
            DamageFxPolicy.TierColor(tier, out float red, out float green, out float blue);
            return new Color(red, green, blue);
        }
    }
}
