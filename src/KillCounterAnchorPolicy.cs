/*
 * Pure checks that decide whether a UI camera's output lines up with the screen, so that a world
 * point projected through it is usable as a screen position. ManualRefusal returns the name of the
 * first failed check, or null. CanScale reuses it against the render target's own size after
 * requiring the target to share the screen's aspect ratio.
 */
using System;

namespace SelroTra.GTFOKillFeed;

// Pure geometry and target validation for the opt-in native kill counter. Unity/Il2Cpp access
// stays in KillCounterHud; this file intentionally has no runtime dependencies.
internal static class KillCounterAnchorPolicy {
    internal const int MinimumPixels = 32;

    /// <summary>
    /// The unsigned cast turns a negative layer into a huge value, so one comparison rejects
    /// anything outside 0..31 before the shift.
    /// </summary>
    internal static bool DrawsLayer(int mask, int layer) => unchecked((uint)layer) < 32 && (mask & (1 << layer)) != 0;

    /// <summary>Manual screen-space verification before either supported native exception applies.</summary>
    internal static string ManualRefusal(bool inside, int mask, int layer,
        int targetWidth, int targetHeight, float canvasWidth, float canvasHeight,
        float x, float y, float width, float height, int screenWidth, int screenHeight) {
        if (!inside) return "manual-canvas-wrong-root";
        if (!DrawsLayer(mask, layer)) return "manual-canvas-wrong-layer";
        if (screenWidth <= 0 || screenHeight <= 0 || targetWidth != screenWidth || targetHeight != screenHeight) return "manual-canvas-target-size-mismatch";
        if (!About(canvasWidth, screenWidth) || !About(canvasHeight, screenHeight)) return "manual-canvas-layout-size-mismatch";
        // The viewport must cover the whole target: x and y at 0, width and height at 1, each
        // within 0.0001.
        if (!About(x, 0, 0.0001f) || !About(y, 0, 0.0001f) || !About(width, 1, 0.0001f) || !About(height, 1, 0.0001f)) return "manual-canvas-partial-viewport";
        return null;
    }

    /// <summary>Accept only an exact screen-size render target and its matching whole-screen UI layout.</summary>
    internal static bool CanScale(bool inside, int mask, int layer,
        int targetWidth, int targetHeight, float canvasWidth, float canvasHeight,
        float x, float y, float width, float height, int screenWidth, int screenHeight) {
        if (targetWidth < MinimumPixels || targetHeight < MinimumPixels) return false;
        if (screenWidth < MinimumPixels || screenHeight < MinimumPixels) return false;
        if (!About(canvasWidth, targetWidth) || !About(canvasHeight, targetHeight)) return false;
        if (!SameAspect(targetWidth, targetHeight, screenWidth, screenHeight)) return false;
        // The target size is passed in as the screen size, so the canvas and viewport are checked
        // against the target. The aspect test above ties the target to the real screen.
        return ManualRefusal(inside, mask, layer, targetWidth, targetHeight, canvasWidth, canvasHeight,
            x, y, width, height, targetWidth, targetHeight) is null;
    }

    /// <summary>
    /// Compares aspect ratios by cross-multiplying in long, which avoids division and overflow. For
    /// example, 1280x720 against 1920x1080 gives 1280*1080 = 1920*720 = 1382400.
    /// </summary>
    private static bool SameAspect(int aWidth, int aHeight, int bWidth, int bHeight)
        => (long)aWidth * bHeight == (long)bWidth * aHeight;

    private static bool About(float a, float b, float tolerance = 0.01f)
        => KillPolicy.IsFinite(a) && Math.Abs(a - b) <= tolerance;
}
