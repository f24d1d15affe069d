/*
 * Draws a row of per-tier kill counts under the game's own health bar. Tick runs only in a level
 * and probes at most every 0.25 s. It finds the health sprite and a camera that maps it to the
 * screen, then stores the bar's right edge and bottom in GUI pixels. Draw is called from OnGUI and
 * lays the row out from those stored values; it draws nothing until a probe has succeeded. Both
 * share static state, Reset clears the anchor, and each distinct refusal reason is logged once
 * through Note.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Optional native kill counter placed below the native health bar, scaled from the native 1080p
/// baseline by screen height. Anchoring accepts a verified manual CellUI camera or an exact-size
/// scaled manual target, then falls back to an enabled HUD layer camera only when its target texture is null.
/// </summary>
internal static class KillCounterHud {
    /// <summary>
    /// Tiers, Fallback, Tones and the per-tier caches below all share one index: 0 minor, 1 elite,
    /// 2 boss.
    /// </summary>
    private static readonly KillTier[] Tiers = { KillTier.Minor, KillTier.Elite, KillTier.Boss };
    private static readonly string[] Fallback = { "I", "II", "III" };
    private static readonly Color[] Tones = { KillHud.Ink, KillHud.Accent, new Color(0.83f, 0.42f, 0.36f) };
    private static readonly HashSet<string> Notes = new();
    /// <summary>
    /// Starts at int.MinValue so the first Draw formats and measures every tier.
    /// </summary>
    private static readonly int[] LastCounts = { int.MinValue, int.MinValue, int.MinValue };
    private static readonly string[] Texts = { "0", "0", "0" };
    private static readonly float[] Widths = new float[3];
    private static readonly GUIContent[] Contents = { new("0"), new("0"), new("0") };
    private static GUIStyle _style, _fallbackStyle;
    private static PUI_LocalPlayerStatus _status;
    private static float _nextProbe, _right, _bottom, _scale;
    private static IntPtr _layerPointer;
    private static bool _measured, _scaled;
    private static int _screenWidth, _screenHeight;
    private static string _cameraSource, _placedSource, _scaleEvidence;
    private const string ManualScaled = "cellui-manual-scaled";

    /// <summary>
    /// Leaves the stored screen size and the cached texts alone. Clearing Notes lets every reason
    /// be logged again.
    /// </summary>
    internal static void Reset() { _status = null; _layerPointer = IntPtr.Zero; _measured = _scaled = false; _nextProbe = 0; _placedSource = null; _scaleEvidence = null; Notes.Clear(); }

    internal static void Tick(float now) {
        // The counter is only anchored while a level is running.
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel) { _measured = _scaled = false; return; }
        // A resolution change skips the throttle and clears _placedSource, so the new placement is
        // probed at once and logged again.
        bool screenChanged = _screenWidth != Screen.width || _screenHeight != Screen.height;
        if (now < _nextProbe && !screenChanged) return;
        if (screenChanged) _placedSource = null;
        _nextProbe = now + 0.25f;
        _screenWidth = Screen.width; _screenHeight = Screen.height;
        // Every probe starts out unmeasured, so any failure below hides the counter until a later
        // probe succeeds.
        _measured = _scaled = false; _scaleEvidence = null;
        try {
            PlayerGuiLayer layer = GuiManager.PlayerLayer;
            if (layer == null || !layer.IsVisible()) { Note("native-hud-hidden"); return; }
            _layerPointer = layer.Pointer;
            _status = layer.m_playerStatus;
            if (_status == null || !_status.gameObject.activeInHierarchy) { Note("status-unavailable"); return; }
            SpriteRenderer health = _status.m_health1;
            if (health == null) { Note("health-renderer-unavailable"); return; }
            if (health.sprite == null) { Note("health-sprite-unavailable"); return; }
            if (health.transform.parent == null) { Note("health-parent-unavailable"); return; }
            bool found = TryHudCamera(layer, health, out Camera camera, out _cameraSource, out _scaled);
            // The scale follows screen height from a 1080 baseline, clamped to 0.7..2. For
            // example, 1440 gives 1.33, and 720 gives 0.67, which is raised to 0.7.
            _scale = Mathf.Clamp(_screenHeight / 1080f, 0.7f, 2f);
            if (found) MeasureHealth(health, camera);
        } catch (Exception ex) { Note("anchor-read-error:" + ex.GetType().Name); }
    }

    /// <summary>
    /// Icons come in Tiers order; a null texture draws the Fallback numeral. Switching the counter
    /// off only hides it, counting continues.
    /// </summary>
    internal static void Draw(Texture2D? minorIcon, Texture2D? eliteIcon, Texture2D? bossIcon) {
        if (!Plugin.KillCounterEnabled.Value || !_measured) return;
        // GUI.skin exists only inside OnGUI, so the styles are built on the first draw.
        _style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow, richText = false };
        _fallbackStyle ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, richText = false };
        // Text is measured at the unscaled font; the layout scales the whole row.
        _style.fontSize = (int)KillCounterPolicy.Font;
        // Row width in unscaled pixels is two gaps between three groups, plus each group's icon,
        // gap and text. If every text measures under 14, each group is 20+4+14 = 38, and the row
        // is 24 + 114 = 138.
        float width = 2 * KillCounterPolicy.GroupGap;
        for (int i = 0; i < Tiers.Length; i++) {
            int count = KillTracker.Counters.Get(Tiers[i], out bool estimated);
            // An estimate confirmed later keeps the count but drops the "~", so both are compared.
            if (count != LastCounts[i] || estimated != Texts[i].StartsWith('~')) {
                LastCounts[i] = count; Texts[i] = KillCounterTotals.Format(count, estimated);
                // Formatting and CalcSize run only when a count or its estimate flag changes, not
                // on every frame.
                Contents[i] = new(Texts[i]); Widths[i] = _style.CalcSize(Contents[i]).x;
            }
            width += KillCounterPolicy.GroupWidth(Widths[i]);
        }
        // TryLayout refuses a row that cannot fit, and nothing is drawn that frame.
        if (!KillCounterPolicy.TryLayout(_right, _bottom, _scale, width, Screen.width, Screen.height, out KillCounterLayout layout)) return;
        // Logs once per camera source, so the chosen anchor and position show up without repeating
        // every frame.
        if (_placedSource != _cameraSource) {
            _placedSource = _cameraSource;
            Plugin.Instance?.Log.LogInfo("[KILLCOUNTER] placed;source=" + _cameraSource + ";x=" + layout.X.ToString("0.#") + ";y=" + layout.Y.ToString("0.#")
                + ";scale=" + layout.Scale.ToString("0.##") + (_scaleEvidence == null ? "" : ";evidence=" + _scaleEvidence));
        }
        float s = layout.Scale, x = layout.X;
        _style.fontSize = _fallbackStyle.fontSize = Mathf.RoundToInt(KillCounterPolicy.Font * s);
        Color previous = GUI.color;
        try {
            for (int i = 0; i < Tiers.Length; i++) {
                Rect icon = new(x, layout.Y, KillCounterPolicy.Icon * s, layout.Height);
                Texture2D? texture = i == 0 ? minorIcon : i == 1 ? eliteIcon : bossIcon;
                GUI.color = texture != null ? Color.white : Tones[i];
                if (texture != null) GUI.DrawTexture(icon, texture, ScaleMode.ScaleToFit, true);
                else GUI.Label(icon, Fallback[i], _fallbackStyle);
                GUI.color = Tones[i];
                GUI.Label(new Rect(icon.xMax + KillCounterPolicy.IconGap * s, layout.Y, Math.Max(KillCounterPolicy.Font, Widths[i]) * s, layout.Height), Contents[i], _style);
                // Advances by the scaled group plus a gap. The gap after the last group falls
                // outside the measured row width.
                x += (KillCounterPolicy.GroupWidth(Widths[i]) + KillCounterPolicy.GroupGap) * s;
            }
        } finally { GUI.color = previous; }
    }

    private static void MeasureHealth(SpriteRenderer health, Camera camera) {
        // Rebuilds the bar's bottom edge in the parent's space from the status fields and projects
        // both ends through the camera. It then stores the right-most x and the lowest point as
        // GUI pixels from the top-left.
        float width = _status.m_healthWidth;
        if (!KillPolicy.IsFinite(width) || width <= 0) { Note("health-width-unavailable"); return; }
        Vector2 start = _status.m_healthStartPos;
        Bounds bounds = health.sprite.bounds;
        if (bounds.size.x <= 0 || bounds.size.y <= 0) { Note("sprite-size-unavailable"); return; }
        // This is the share of the sprite's width that lies right of its pivot. Bounds from -0.5
        // to 1.5 give 1.5/2 = 0.75, so the bar spans width*0.25 left of the start position and
        // width*0.75 right of it.
        float pivot = bounds.max.x / bounds.size.x;
        Transform parent = health.transform.parent;
        float z = health.transform.localPosition.z;
        // A Simple sprite uses its own bounds height; other draw modes use the renderer's size.
        float height = health.drawMode == SpriteDrawMode.Simple ? bounds.size.y : health.size.y;
        if (!KillPolicy.IsFinite(height) || height <= 0) { Note("health-height-unavailable"); return; }
        // Offset of the bottom edge from the pivot: the bounds' min.y fraction times the drawn
        // height and the local y scale.
        float local = bounds.min.y / bounds.size.y * height * health.transform.localScale.y;
        Vector3 a = parent.TransformPoint(new Vector3(start.x - width * (1 - pivot), start.y + local, z));
        Vector3 b = parent.TransformPoint(new Vector3(start.x + width * pivot, start.y + local, z));
        float right, bottom;
        // A scaled target's pixels differ from the screen's, so viewport coordinates in 0..1 are
        // multiplied by the screen size instead of using screen points.
        if (_scaled) {
            Vector3 pa = camera.WorldToViewportPoint(a), pb = camera.WorldToViewportPoint(b);
            if (pa.z <= 0 || pb.z <= 0 || !KillPolicy.IsFinite(pa.x) || !KillPolicy.IsFinite(pb.x)
                || !KillPolicy.IsFinite(pa.y) || !KillPolicy.IsFinite(pb.y)) { Note("health-projection-invalid"); return; }
            right = Math.Max(pa.x, pb.x) * _screenWidth;
            // Unity's y grows upward and GUI's grows downward, so the lowest projected y becomes
            // the largest distance from the top.
            bottom = _screenHeight - Math.Min(pa.y, pb.y) * _screenHeight;
        } else {
            Vector3 pa = camera.WorldToScreenPoint(a), pb = camera.WorldToScreenPoint(b);
            if (pa.z <= 0 || pb.z <= 0 || !KillPolicy.IsFinite(pa.x) || !KillPolicy.IsFinite(pb.x)
                || !KillPolicy.IsFinite(pa.y) || !KillPolicy.IsFinite(pb.y)) { Note("health-projection-invalid"); return; }
            right = Math.Max(pa.x, pb.x); bottom = _screenHeight - Math.Min(pa.y, pb.y);
        }
        _right = right; _bottom = bottom;
        // Both values must land on screen. Points behind the camera (z <= 0) and non-finite
        // coordinates were already refused above.
        _measured = _right > 0 && _bottom > 0 && _right <= _screenWidth && _bottom < _screenHeight;
        if (!_measured) Note("health-projection-offscreen");
    }

    /// <summary>
    /// Returns the camera whose projection of the health bar maps to screen pixels, with a source
    /// tag for the log. scaled is true only in the render-texture case, which MeasureHealth
    /// projects through the viewport.
    /// </summary>
    private static bool TryHudCamera(PlayerGuiLayer layer, SpriteRenderer health, out Camera camera, out string source, out bool scaled) {
        camera = null; source = null; scaled = false;
        // The manual CellUI camera is tried first; the HUD layer's world camera is the fallback and
        // must render straight to the screen.
        GuiLayerBase basis = layer.GuiLayerBase;
        if (basis == null) { Note("hud-layer-base-unavailable"); return false; }
        UI_Canvas canvas = basis.m_cellUICanvas;
        if (canvas != null) {
            Camera manual = canvas.m_UICamera; RectTransform root = canvas.m_rectTransform;
            if (manual != null && root != null) {
                Rect viewport = manual.rect; RenderTexture target = manual.targetTexture;
                bool inside = health.transform.IsChildOf(root); int mask = manual.cullingMask; int healthLayer = health.gameObject.layer;
                // With no render texture, the camera's pixel size stands in as the target size.
                int targetWidth = target != null ? target.width : manual.pixelWidth;
                int targetHeight = target != null ? target.height : manual.pixelHeight;
                float canvasW = canvas.m_pixelWidth, canvasH = canvas.m_pixelHeight;
                // Exact screen-size target: unscaled screen projection.
                string refusal = KillCounterAnchorPolicy.ManualRefusal(inside, mask, healthLayer, targetWidth, targetHeight,
                    canvasW, canvasH, viewport.x, viewport.y, viewport.width, viewport.height, _screenWidth, _screenHeight);
                if (refusal == null) { camera = manual; source = "cellui-manual-verified"; return true; }
                // A render texture of the screen's aspect with a matching whole-target layout is
                // projected through the viewport and scaled to the screen.
                if (target != null && KillCounterAnchorPolicy.CanScale(inside, mask, healthLayer, targetWidth, targetHeight,
                    canvasW, canvasH, viewport.x, viewport.y, viewport.width, viewport.height, _screenWidth, _screenHeight)) {
                    camera = manual; source = ManualScaled; scaled = true;
                    _scaleEvidence = targetWidth + "x" + targetHeight + "->" + _screenWidth + "x" + _screenHeight;
                    return true;
                }
                // refusal is non-null here, because a null refusal returned above. The detail
                // records the compared values.
                Note(refusal, "target=" + targetWidth + "x" + targetHeight + ";canvas=" + canvasW.ToString("0.##")
                    + "x" + canvasH.ToString("0.##") + ";screen=" + _screenWidth + "x" + _screenHeight
                    + ";mask=0x" + mask.ToString("X8") + ";layer=" + healthLayer
                    + ";viewport=" + viewport.x.ToString("0.####") + "," + viewport.y.ToString("0.####")
                    + "," + viewport.width.ToString("0.####") + "," + viewport.height.ToString("0.####"));
            } else Note(manual == null ? "manual-canvas-camera-unavailable" : "manual-canvas-root-unavailable");
        }
        Camera world = basis.GetWorldCamera();
        // The world camera passes only when all of these hold: it is enabled and active, draws
        // straight to the screen, draws the health layer, has a pixel size equal to Screen, and
        // has a full viewport. Its pixel size doubles as the canvas size, and inside is taken as
        // true.
        if (world != null && world.enabled && world.gameObject.activeInHierarchy && world.targetTexture == null
            && KillCounterAnchorPolicy.ManualRefusal(true, world.cullingMask, health.gameObject.layer,
                world.pixelWidth, world.pixelHeight, world.pixelWidth, world.pixelHeight, world.rect.x, world.rect.y, world.rect.width, world.rect.height,
                Screen.width, Screen.height) == null) { camera = world; source = "hud-world-verified"; return true; }
        Note("hud-camera-unavailable"); return false;
    }

    private static void Note(string reason, string detail = null) {
        // Keeps at most 12 distinct reasons. A repeated reason, or any reason after the twelfth,
        // is not logged until Reset.
        if (Notes.Count < 12 && Notes.Add(reason))
            Plugin.Instance?.Log.LogInfo("[KILLCOUNTER] held;reason=" + reason + (detail == null ? "" : ";" + detail));
    }
}
