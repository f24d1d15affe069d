using System;

namespace SelroTra.GTFOKillFeed
{
    // Engine-free damage number colour decisions.
    //  * Tiered colours: cumulative damage, by default white >= 3000, silver >= 5000,
    //    gold >= 10000, diamond >= 20000; every threshold is configurable.
    //  * Prismatic: any single number over the threshold gets a rainbow outline cycling
    //    over PrismaticCycleSeconds.
    // Colour story:
    //   white #FFFFFF -> silver #C8D0D8 -> gold #F0C24A -> diamond #7FE9FF (ice).
    internal static class DamageFxPolicy
    {
        internal const bool DefaultTiersEnabled = true;
        internal const bool DefaultPrismaticEnabled = true;
        /// <summary>
        /// A number must exceed 60 to go prismatic; 60 itself stays plain. Thresholds outside [0,
        /// 1000000] are clamped, and 0 turns the rule off.
        /// </summary>
        internal const float DefaultPrismaticThreshold = 60f;
        internal const float MinPrismaticThreshold = 0f;
        internal const float MaxPrismaticThreshold = 1000000f;

        internal const long WhiteThreshold = 3000;
        internal const long SilverThreshold = 5000;
        internal const long GoldThreshold = 10000;
        internal const long DiamondThreshold = 20000;
        /// <summary>
        /// Tier thresholds are clamped to [1, 1000000000]. A zero or negative config value means
        /// use the default, not always on.
        /// </summary>
        internal const long MinTierThreshold = 1;
        internal const long MaxTierThreshold = 1000000000;

        internal static readonly TierThresholds DefaultTiers = new TierThresholds(
            WhiteThreshold, SilverThreshold, GoldThreshold, DiamondThreshold);

        // Silver/gold/diamond core colours, float the way Il2Cpp Color fields are.
        internal const float WhiteR = 1f;
        internal const float WhiteG = 1f;
        internal const float WhiteB = 1f;
        internal const float SilverR = 0.784f;
        internal const float SilverG = 0.816f;
        internal const float SilverB = 0.847f;
        internal const float GoldR = 0.941f;
        internal const float GoldG = 0.761f;
        internal const float GoldB = 0.290f;
        internal const float DiamondR = 0.498f;
        internal const float DiamondG = 0.914f;
        internal const float DiamondB = 1f;

        // Cycle speed, saturation and value for the prismatic outline loop.
        internal const float PrismaticCycleSeconds = 1.8f;
        internal const float PrismaticSaturation = 0.85f;
        internal const float PrismaticValue = 1f;
        internal const float TierOutlineAlpha = 0.55f;

        // Tunables for the holographic foil; kept here so every copy changes at once.
        internal const float FoilSaturation = 0.55f;
        internal const float FoilSheenCycles = 2f;
        internal const float FoilRimAlpha = 0.95f;
        internal const float FoilRimHaloAlpha = 0.42f;
        internal const float FoilRimHaloRadius = 3.1f;
        internal const float FoilEmbossAlpha = 0.45f;
        internal const float FoilEmbossRadius = 1.6f;
        internal const float FoilCoreBlend = 0.62f;

        /// <summary>
        /// After ResolveTiers these never decrease from White to Diamond, and TierFor's top-down
        /// checks rely on that order.
        /// </summary>
        internal readonly struct TierThresholds
        {
            internal readonly long White;
            internal readonly long Silver;
            internal readonly long Gold;
            internal readonly long Diamond;

            internal TierThresholds(long white, long silver, long gold, long diamond)
            {
                White = white;
                Silver = silver;
                Gold = gold;
                Diamond = diamond;
            }
        }
        // Clamp a configured tier threshold to the accepted band; the fallback (a finite
        // default) keeps junk like a non-positive value on the documented default.
        internal static long ClampTierThreshold(long configured, long fallback)
        {
            // Non-positive input falls back to the default tier value, floored at 1 so even a bad
            // fallback gives a usable threshold.
            if (configured <= 0)
            {
                return fallback >= MinTierThreshold ? fallback : MinTierThreshold;
            }
            if (configured < MinTierThreshold)
            {
                return MinTierThreshold;
            }
            return configured > MaxTierThreshold ? MaxTierThreshold : configured;
        }

        // Resolve the four tier thresholds to an ordered, monotonic set: clamp each, then
        // raise any tier that sits below the previous one, so lowering a lower tier below a
        // higher one can never invert the ladder.
        internal static TierThresholds ResolveTiers(long white, long silver, long gold, long diamond)
        {
            // Each tier is raised to at least the one below it. Example: white 8000 and silver
            // 5000 give silver 8000. With equal thresholds TierFor checks higher tiers first, so a
            // total of 8000 shows Silver and White is never shown.
            long w = ClampTierThreshold(white, WhiteThreshold);
            long s = Math.Max(ClampTierThreshold(silver, SilverThreshold), w);
            long g = Math.Max(ClampTierThreshold(gold, GoldThreshold), s);
            long d = Math.Max(ClampTierThreshold(diamond, DiamondThreshold), g);
            return new TierThresholds(w, s, g, d);
        }

        internal static float PrismaticThreshold(float configured)
        {
            // Non-finite config falls back to the default 60 rather than clamping to either end.
            if (float.IsNaN(configured) || float.IsInfinity(configured))
            {
                return DefaultPrismaticThreshold;
            }
            if (configured < MinPrismaticThreshold)
            {
                return MinPrismaticThreshold;
            }
            return configured > MaxPrismaticThreshold ? MaxPrismaticThreshold : configured;
        }

        internal static bool IsPrismatic(float damage, float threshold)
        {
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f)
            {
                return false;
            }
            float limit = PrismaticThreshold(threshold);
            if (limit <= 0f)
            {
                // A threshold of 0 (or lower, clamped) disables the damage rule outright
                // instead of prismaticing every positive hit.
                return false;
            }
            return damage > limit;
        }

        internal static bool IsPrismatic(float damage, float threshold, bool prismaticEnabled)
        {
            return prismaticEnabled && IsPrismatic(damage, threshold);
        }

        // How a number is painted.
        internal readonly struct NumberPaintPlan
        {
            internal readonly bool Foil;
            internal readonly bool TierInk;
            internal readonly bool FoilRim;
            internal readonly int Rings;

            internal NumberPaintPlan(bool foil, bool tierInk, bool foilRim, int rings)
            {
                Foil = foil;
                TierInk = tierInk;
                FoilRim = foilRim;
                Rings = rings;
            }
        }

        /// <summary>
        /// Tier ink wins over the foil rim. Emit gives ring 0 rim colours only when FoilRim is set,
        /// so a prismatic number with tier ink shows foil only on its second (halo) ring.
        /// Non-prismatic numbers get a single ring.
        /// </summary>
        internal static NumberPaintPlan Paint(bool prismatic, bool tiersEnabled, DamageTier tier)
        {
            bool tierInk = tiersEnabled && tier != DamageTier.None;
            return new NumberPaintPlan(prismatic, tierInk, prismatic && !tierInk,
                prismatic ? 2 : 1);
        }

        internal static DamageTier TierFor(long cumulative, bool tiersEnabled)
        {
            return TierFor(cumulative, tiersEnabled, in DefaultTiers);
        }

        internal static DamageTier TierFor(long cumulative, bool tiersEnabled,
            in TierThresholds tiers)
        {
            // Zero or negative totals never earn a tier. With tiers disabled the answer is None
            // whatever the total.
            if (!tiersEnabled || cumulative <= 0)
            {
                return DamageTier.None;
            }
            // Checked from the top down so the highest tier reached wins, including when resolved
            // thresholds are equal.
            if (cumulative >= tiers.Diamond)
            {
                return DamageTier.Diamond;
            }
            if (cumulative >= tiers.Gold)
            {
                return DamageTier.Gold;
            }
            if (cumulative >= tiers.Silver)
            {
                return DamageTier.Silver;
            }
            if (cumulative >= tiers.White)
            {
                return DamageTier.White;
            }
            return DamageTier.None;
        }

        /// <summary>
        /// Adds whole damage points only: 12.7 adds 12 and 0.9 adds nothing. Non-finite or
        /// non-positive damage leaves the total unchanged, and a negative total is treated as 0.
        /// </summary>
        internal static long Accumulate(long cumulative, float damage)
        {
            if (cumulative < 0)
            {
                cumulative = 0;
            }
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f)
            {
                return cumulative;
            }
            long whole = (long)damage;
            if (whole <= 0)
            {
                return cumulative;
            }
            // Saturates at long.MaxValue instead of wrapping negative, which would drop the tier
            // back to None.
            if (cumulative > long.MaxValue - whole)
            {
                return long.MaxValue;
            }
            return cumulative + whole;
        }

        // Tier-mode ink colours; no tier paints black.
        internal static void TierColor(DamageTier tier, out float red, out float green, out float blue)
        {
            switch (tier)
            {
                case DamageTier.White:
                    red = WhiteR;
                    green = WhiteG;
                    blue = WhiteB;
                    return;
                case DamageTier.Silver:
                    red = SilverR;
                    green = SilverG;
                    blue = SilverB;
                    return;
                case DamageTier.Gold:
                    red = GoldR;
                    green = GoldG;
                    blue = GoldB;
                    return;
                case DamageTier.Diamond:
                    red = DiamondR;
                    green = DiamondG;
                    blue = DiamondB;
                    return;
                default:
                    red = 0f;
                    green = 0f;
                    blue = 0f;
                    return;
            }
        }

        /// <summary>
        /// Maps any finite phase into [0, 1); NaN and infinities become 0.
        /// </summary>
        internal static float WrapPhase(float phase)
        {
            if (float.IsNaN(phase) || float.IsInfinity(phase))
            {
                return 0f;
            }
            float wrapped = phase - (float)Math.Floor(phase);
            if (wrapped < 0f)
            {
                wrapped += 1f;
            }
            // Float rounding can land exactly on 1 for a tiny negative phase: -1e-9 becomes 1 -
            // 1e-9, which rounds to 1. So 1 folds back to 0.
            return wrapped >= 1f ? 0f : wrapped;
        }

        internal static float PhaseFor(float unscaledSeconds)
        {
            if (float.IsNaN(unscaledSeconds) || float.IsInfinity(unscaledSeconds))
            {
                return 0f;
            }
            // One full colour cycle every 1.8 s of unscaled time: 4.5 s gives 2.5 cycles, so phase
            // 0.5.
            return WrapPhase(unscaledSeconds / PrismaticCycleSeconds);
        }

        internal static void PrismaticColor(float phase, out float red, out float green, out float blue)
        {
            HueColor(WrapPhase(phase), PrismaticSaturation, PrismaticValue, out red, out green, out blue);
        }

        // HSV to RGB with hue in [0, 1) (wrapped through WrapPhase first); no division
        // by zero anywhere.
        internal static void HueColor(float hue, float saturation, float value,
            out float red, out float green, out float blue)
        {
            float h = WrapPhase(hue) * 6f;
            // A hue just under 1 can round to h = 6 after the multiply. Capping the sector at 5
            // keeps f = h - sector at most 1.
            int sector = (int)h;
            if (sector > 5)
            {
                sector = 5;
            }
            // Example: hue 0.5 at saturation 0.85 and value 1 gives h 3, f 0, p 0.15 and q 1, so
            // sector 3 yields (0.15, 1, 1), a cyan.
            float f = h - sector;
            float p = value * (1f - saturation);
            float q = value * (1f - saturation * f);
            float t = value * (1f - saturation * (1f - f));
            switch (sector)
            {
                case 0:
                    red = value;
                    green = t;
                    blue = p;
                    return;
                case 1:
                    red = q;
                    green = value;
                    blue = p;
                    return;
                case 2:
                    red = p;
                    green = value;
                    blue = t;
                    return;
                case 3:
                    red = p;
                    green = q;
                    blue = value;
                    return;
                case 4:
                    red = t;
                    green = p;
                    blue = value;
                    return;
                default:
                    red = value;
                    green = p;
                    blue = q;
                    return;
            }
        }

        // The 8 ring directions keep their (direction & 7) -> (dx, dy) octant map.
        internal static void FoilDirection(int direction, out int dx, out int dy)
        {
            // Masking with 7 also maps negative directions into 0..7, so -1 becomes 7. The offsets
            // walk the eight neighbours from (-1,-1) round to (-1,0).
            switch (direction & 7)
            {
                case 0:
                    dx = -1;
                    dy = -1;
                    return;
                case 1:
                    dx = 0;
                    dy = -1;
                    return;
                case 2:
                    dx = 1;
                    dy = -1;
                    return;
                case 3:
                    dx = 1;
                    dy = 0;
                    return;
                case 4:
                    dx = 1;
                    dy = 1;
                    return;
                case 5:
                    dx = 0;
                    dy = 1;
                    return;
                case 6:
                    dx = -1;
                    dy = 1;
                    return;
                default:
                    dx = -1;
                    dy = 0;
                    return;
            }
        }

        // Rim colour for a direction: each direction sits one eighth of the hue wheel
        // further on, so the ring lights up as a spectrum that turns with the phase.
        internal static void FoilRimColor(int direction, float phase,
            out float red, out float green, out float blue)
        {
            // Example: direction 2 at phase 0.9 gives hue 0.9 + 0.25 = 1.15, wrapped to 0.15.
            HueColor(WrapPhase(phase + (direction & 7) / 8f), FoilSaturation, 1f, out red, out green, out blue);
        }

        // Foil body ink: a soft hue lifted toward white by the core blend plus the sheen,
        // keeping the glyphs legible.
        internal static void FoilBodyColor(float phase, out float red, out float green, out float blue)
        {
            HueColor(WrapPhase(phase), 0.33f, 1f, out float hueRed, out float hueGreen, out float hueBlue);
            float sheen = FoilSheen(phase);
            // Lift runs from 0.62 at sheen 0 to 0.92 at sheen 1, so a channel at 0 ends between
            // 0.62 and 0.92.
            float lift = FoilCoreBlend + 0.30f * sheen;
            red = hueRed + (1f - hueRed) * lift;
            green = hueGreen + (1f - hueGreen) * lift;
            blue = hueBlue + (1f - hueBlue) * lift;
        }

        // Sheen strength in [0, 1] for a phase: a sine running FoilSheenCycles times per
        // phase cycle.
        internal static float FoilSheen(float phase)
        {
            // With 2 cycles the sheen peaks at phase 0.125 and 0.625 and bottoms out at 0.375 and
            // 0.875.
            return 0.5f + 0.5f * (float)Math.Sin((2.0 * Math.PI * FoilSheenCycles) * WrapPhase(phase));
        }

        // Emboss offset: a point circling the number once per phase cycle at
        // FoilEmbossRadius.
        internal static void FoilEmbossOffset(float phase, out float dx, out float dy)
        {
            // Phase 0 puts the emboss at (0, -1.6); phase 0.25 moves it to (1.6, 0).
            double angle = (2.0 * Math.PI) * WrapPhase(phase);
            dx = (float)Math.Sin(angle) * FoilEmbossRadius;
            dy = (float)(-Math.Cos(angle)) * FoilEmbossRadius;
        }

        // Outline strength for a tier: any tier gets the tier outline alpha, no tier none.
        internal static float OutlineStrength(DamageTier tier)
        {
            return tier == DamageTier.None ? 0f : TierOutlineAlpha;
        }
    }

    internal enum DamageTier { None, White, Silver, Gold, Diamond }
}
