/*
 * Turns the measured anchor into a screen rectangle for the counter row, with base sizes given in
 * unscaled GUI pixels.
 */
using System;

namespace SelroTra.GTFOKillFeed;

internal readonly struct KillCounterLayout {
    internal readonly float X, Y, Scale, Width, Height;
    internal KillCounterLayout(float x, float y, float scale, float width, float height) { X = x; Y = y; Scale = scale; Width = width; Height = height; }
}

internal static class KillCounterPolicy {
    internal const float Icon = 20, Font = 14, IconGap = 4, GroupGap = 12, BelowGap = 6;
    /// <summary>
    /// Icon, gap and text width, with the text never counted narrower than the font size.
    /// </summary>
    internal static float GroupWidth(float textWidth) => Icon + IconGap + Math.Max(Font, textWidth);

    internal static bool TryLayout(float right, float bottom, float desiredScale, float contentWidth,
        float screenWidth, float screenHeight, out KillCounterLayout layout) {
        layout = default;
        if (!Finite(right) || !Finite(bottom) || !Finite(desiredScale) || !Finite(contentWidth)
            || !Finite(screenWidth) || !Finite(screenHeight) || screenWidth < 32 || screenHeight < 32
            || right < 24 || right > screenWidth - 2 || bottom < 0 || bottom >= screenHeight || contentWidth <= 0) return false;
        float scale = Math.Min(Math.Max(desiredScale, 0.7f), 2);
        // Caps the scale so the row's left edge stays at least 8 pixels from the screen's left.
        // For example, right 100 with width 138 gives 92/138 = 0.67.
        scale = Math.Min(scale, (right - 8) / contentWidth);
        float top = bottom + BelowGap * scale;
        // Example: right 1800, bottom 120, scale 1 and width 138 yield X 1662, Y 126 and height
        // 20.
        if (scale < 0.35f || top + Icon * scale > screenHeight - 4) return false;
        layout = new KillCounterLayout(right - contentWidth * scale, top, scale, contentWidth * scale, Icon * scale);
        return true;
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
