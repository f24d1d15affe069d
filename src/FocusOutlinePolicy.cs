using System;

namespace SelroTra.GTFOKillFeed;

// Focus outline colors and thickness per hit kind.
internal static class FocusOutlinePolicy
{
    internal const bool DefaultEnabled = true;

    internal const float BackR = 1f, BackG = 0.541f, BackB = 0.118f;
    internal const float WeakspotR = 0.898f, WeakspotG = 0.282f, WeakspotB = 0.302f;

    internal const float MinThicknessPixels = 1f;
    internal const float MaxThicknessPixels = 3f;

    // Proportional to the strip's bar height, clamped to the band.
    internal const float ThicknessPerBarHeight = 0.3f;

    // Prismatic gets a visibly heavier frame.
    internal const float FoilThicknessPerBarHeight = 0.55f;
    internal const float FoilMinThicknessPixels = 2f;
    internal const float FoilMaxThicknessPixels = 5f;
    internal const int FoilFrameSegments = 5;

    // Pure decision table.
    internal static FocusOutlineKind Classify(bool onBack, bool onWeakspot) =>
        onBack && onWeakspot ? FocusOutlineKind.Prismatic :
        onWeakspot ? FocusOutlineKind.Weakspot :
        onBack ? FocusOutlineKind.Back : FocusOutlineKind.None;

    internal static bool ShouldDraw(bool enabled, FocusOutlineKind kind) =>
        enabled && kind != FocusOutlineKind.None;

    // True when the hit lies on the enemy's back hemisphere: the dot of the enemy's forward
    // and the unit enemy-to-hit direction is negative.
    internal static bool IsBehind(float dot) => !float.IsNaN(dot) && !float.IsInfinity(dot) && dot < 0f;

    // Normalizes the enemy-to-hit vector before comparing with the enemy's forward.
    internal static float DirectionDot(
        float forwardX, float forwardY, float forwardZ,
        float toHitX, float toHitY, float toHitZ)
    {
        float length = (float)Math.Sqrt(
            toHitX * toHitX + toHitY * toHitY + toHitZ * toHitZ);
        // A hit at the enemy's position has no direction; NaN makes IsBehind report false.
        if (float.IsNaN(length) || float.IsInfinity(length) || length <= 0.0001f) return float.NaN;
        float dot = (forwardX * toHitX + forwardY * toHitY + forwardZ * toHitZ) / length;
        return float.IsNaN(dot) || float.IsInfinity(dot) ? float.NaN : dot;
    }

    /// <summary>
    /// Example: a 5 px bar gives 1.5 px, 2 px gives 1 (clamped), 20 px gives 3. A non-finite height
    /// gives the minimum.
    /// </summary>
    internal static float Thickness(float barHeightPixels)
    {
        if (float.IsNaN(barHeightPixels) || float.IsInfinity(barHeightPixels)) return MinThicknessPixels;
        float value = barHeightPixels * ThicknessPerBarHeight;
        return value < MinThicknessPixels ? MinThicknessPixels : value > MaxThicknessPixels ? MaxThicknessPixels : value;
    }

    /// <summary>
    /// Example: a 5 px bar gives 2.75 px, 2 px gives 2 (clamped), 20 px gives 5.
    /// </summary>
    internal static float FoilThickness(float barHeightPixels)
    {
        if (float.IsNaN(barHeightPixels) || float.IsInfinity(barHeightPixels)) return FoilMinThicknessPixels;
        float value = barHeightPixels * FoilThicknessPerBarHeight;
        return value < FoilMinThicknessPixels ? FoilMinThicknessPixels :
            value > FoilMaxThicknessPixels ? FoilMaxThicknessPixels : value;
    }

    // Evenly spaced hues around the prismatic spectrum.
    internal static void FoilFrameColor(int index, int total, float phase,
        out float red, out float green, out float blue)
    {
        // A non-positive total counts as one segment so the division stays defined. Example: total
        // 5, index 2 shifts the phase by 0.4.
        int count = total <= 0 ? 1 : total;
        float offset = (index % count) / (float)count;
        DamageFxPolicy.HueColor(DamageFxPolicy.WrapPhase(phase + offset),
            DamageFxPolicy.FoilSaturation, 1f, out red, out green, out blue);
    }

    internal static void OutlineColor(FocusOutlineKind kind, float phase,
        out float red, out float green, out float blue)
    {
        switch (kind)
        {
            case FocusOutlineKind.Back:
                red = BackR; green = BackG; blue = BackB;
                break;
            case FocusOutlineKind.Weakspot:
                red = WeakspotR; green = WeakspotG; blue = WeakspotB;
                break;
            case FocusOutlineKind.Prismatic:
                DamageFxPolicy.PrismaticColor(phase, out red, out green, out blue);
                break;
            default:
                // None yields black; ShouldDraw never draws None.
                red = green = blue = 0f;
                break;
        }
    }
}

// Shared wield check for features that must run only while the GlueGun is held.
internal static class GlueGunWield
{
    /// <summary>
    /// Any exception while reading the holder or casting counts as not held.
    /// </summary>
    internal static bool IsHeld(FirstPersonItemHolder holder)
    {
        if (holder == null) return false;
        try
        {
            var wielded = holder.WieldedItem;
            return wielded != null && wielded.TryCast<GlueGun>() != null;
        }
        catch
        {
            return false;
        }
    }
}

internal enum FocusOutlineKind { None, Back, Weakspot, Prismatic }
