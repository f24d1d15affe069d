/*
 * Runs the kill-feed overlay as a Unity component: each frame it advances the enemy-name,
 * damage-number and corpse-feedback timers and handles the toggle and preview hotkeys, and on
 * repaint it draws damage numbers and a stack of kill cards. OnGUI takes a snapshot of the visible
 * cards from KillTracker and derives a resolution scale from screen height. It measures each
 * card's text to size the card, stacks the cards upward from a bottom anchor with a short
 * slide-in, and hands each rect to DrawCard. Styles and icons are created lazily on the first draw
 * and kept in fields. Because the shared styles' font sizes change on every call, MeasureCardWidth
 * and DrawCard each reset them before use.
 */
using BepInEx.Logging;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

public sealed class KillHud : MonoBehaviour {
    public KillHud(IntPtr pointer) : base(pointer) { }

    private void Update() {
        try {
            float time = Time.unscaledTime;
            EnemyNames.Tick(time);
            DamageNumbers.Tick(time);
            CorpseFeedback.Tick(time);
            // The three Tick calls run before this check, so they advance even while the feed is
            // disabled; only the hotkeys are skipped.
            if (!Plugin.Enabled.Value) return;
            if (Plugin.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ToggleKey.Value)) _visible = !_visible;
            if (Plugin.PreviewKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.PreviewKey.Value)) {
                KillTracker.AddPreview(false);
                KillTracker.AddPreview(true);
                DamageNumbers.Preview();
            }
        } catch (Exception exception) { Warn("update", exception.Message); }
    }

    private void OnGUI() {
        // Drawing only in the Repaint event skips the Layout and input passes, so cards are drawn,
        // and layout is logged, once per frame.
        if (!_visible || Plugin.Enabled is null || !Plugin.Enabled.Value || Event.current.type != EventType.Repaint) return;
        // DrawCard changes GUI.color freely, so the caller's tint is saved here and restored in
        // the finally block even if drawing throws.
        Color previous = GUI.color;
        try {
            EnsureStyles();
            EnsureIcons();
            DamageNumbers.Draw();
            VisibleKillCard[] cards = KillTracker.Snapshot(Time.unscaledTime);
            // Scale example: a height of 1440 gives 1.33, a height of 720 gives 0.667, which is
            // raised to 0.75, and a height of 2160 gives 2, which is capped at 1.6.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f);
            float iconSize = FeedbackPolicy.Clamp(Plugin.IconSize.Value, 26f, 76f, 46f) * scale;
            // At scale 1 with a 46 px icon this is max(50, 56) = 56, so the card always leaves 5
            // px of padding above and below the icon.
            float cardHeight = Mathf.Max(50f * scale, iconSize + 10f * scale);
            float maxWidth = Mathf.Max(0f, Mathf.Min(Screen.width - 32f, 430f * scale));
            // At 1080p with no offset, the anchor is 842.4 and the upper bound is 1080 - 56 - 12 =
            // 1012; the lower bound grows with the card count, which pushes a tall stack down.
            float bottom = Mathf.Clamp(Screen.height * 0.78f + Plugin.VerticalOffset.Value, cardHeight * cards.Length, Screen.height - cardHeight - 12f);
            for (int i = 0; i < cards.Length; ++i) {
                float age = Mathf.Max(0f, Time.unscaledTime - cards[i].Card.CreatedAt);
                // This is an ease-out cubic over 0.16 s: at age 0 the card sits 7·scale px low, at
                // 0.08 s it sits 0.125 of that, and from 0.16 s on it is in place.
                float entrance = Mathf.Pow(1f - Mathf.Clamp01(age / 0.16f), 3f);
                // The last card in the snapshot sits at the anchor, and each earlier card is one
                // card height plus a 5·scale gap above the next.
                float y = bottom - (cards.Length - 1 - i) * (cardHeight + 5f * scale) + entrance * 7f * scale;
                float cardWidth = MeasureCardWidth(cards[i], iconSize, scale, maxWidth);
                float left = FeedbackPolicy.CenteredCardX(
                    Screen.width,
                    cardWidth,
                    Plugin.HorizontalOffset.Value,
                    12f);
                // Only the first eight card layouts are logged, to keep per-frame drawing out of
                // the log.
                if (_layoutLogs++ < 8) {
                    Plugin.Instance?.Log.LogInfo($"[HUD] card layout enemy={cards[i].Card.EnemyName};x={left:0.0};width={cardWidth:0.0};center={left + cardWidth * 0.5f:0.0};screenCenter={Screen.width * 0.5f:0.0};screen={Screen.width}x{Screen.height}");
                }
                DrawCard(cards[i], new Rect(left, y, cardWidth, cardHeight), iconSize, scale);
            }
        } catch (Exception exception) { Warn("draw", exception.Message); }
        finally { GUI.color = previous; }
    }

    /// <summary>
    /// Sizes the card from the wider of its title and detail texts at their base font sizes.
    /// FeedbackPolicy.CardWidth then fits that width to the icon, the scale and the maxWidth cap.
    /// </summary>
    private float MeasureCardWidth(VisibleKillCard visible, float iconSize, float scale, float maxWidth) {
        KillCard card = visible.Card;
        bool weakspot = card.Kind == KillKind.Weakspot;
        string title = KillPolicy.IsChinese(Plugin.Language.Value)
            ? weakspot ? "弱点击杀" : "击杀确认"
            : weakspot ? "WEAKPOINT KILL" : "KILL CONFIRMED";
        string detail = FeedbackPolicy.CardDetail(
            card,
            Plugin.ShowDistance.Value,
            Plugin.ShowEnemyHealth.Value);
        // DrawCard's shrink loops lower fontSize on these shared styles, so the base size is set
        // again here before measuring.
        _titleStyle!.fontSize = Mathf.RoundToInt(13f * scale);
        _detailStyle!.fontSize = Mathf.RoundToInt(12f * scale);
        float textWidth = Mathf.Max(
            _titleStyle.CalcSize(new GUIContent(title)).x,
            _detailStyle.CalcSize(new GUIContent(detail)).x);
        return FeedbackPolicy.CardWidth(iconSize, textWidth, scale, maxWidth);
    }

    private void DrawCard(VisibleKillCard visible, Rect rect, float iconSize, float scale) {
        KillCard card = visible.Card;
        bool weakspot = card.Kind == KillKind.Weakspot;
        float alpha = visible.Alpha;
        // A missing opacity setting is treated as 0.
        float panelAlpha = FeedbackPolicy.PanelAlpha(Plugin.BackgroundOpacity is null ? 0f : Plugin.BackgroundOpacity.Value);
        GUI.color = new Color(0.055f, 0.064f, 0.068f, panelAlpha * alpha);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = new Color(0.28f, 0.31f, 0.32f, FeedbackPolicy.RuleAlpha(panelAlpha) * alpha);
        // This draws a rule one scale unit high along the card's top edge.
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, scale), Texture2D.whiteTexture);

        Color accentInk = weakspot ? Accent : Ink;
        Rect iconRect = new Rect(rect.x + 8f * scale, rect.y + (rect.height - iconSize) * 0.5f, iconSize, iconSize);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        // Either icon field is null if its file was missing or failed to decode; the card is then
        // drawn without an icon, but the text still starts past the reserved icon space.
        Texture2D? icon = weakspot ? _weakIcon : _normalIcon;
        if (icon != null) {
            GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
        }

        // The text column runs from 10·scale past the icon to 12·scale short of the card's right
        // edge.
        float contentLeft = iconRect.xMax + 10f * scale;
        float contentWidth = rect.xMax - contentLeft - 12f * scale;
        string title = KillPolicy.IsChinese(Plugin.Language.Value)
            ? weakspot ? "弱点击杀" : "击杀确认"
            : weakspot ? "WEAKPOINT KILL" : "KILL CONFIRMED";
        _titleStyle!.fontSize = Mathf.RoundToInt(13f * scale);
        Rect titleRect = new Rect(contentLeft, rect.center.y - 20f * scale, contentWidth, 22f * scale);
        // The loop below drops the font one point at a time until the title fits contentWidth or
        // reaches 8·scale; at scale 1 it goes from 13 down to no less than 8.
        int minTitle = Mathf.RoundToInt(8f * scale);
        while (_titleStyle.fontSize > minTitle && _titleStyle.CalcSize(new GUIContent(title)).x > contentWidth) _titleStyle.fontSize--;
        // A 65 % black copy is drawn one scale unit down and right, then the coloured text is
        // drawn over it to give a drop shadow.
        GUI.color = new Color(0f, 0f, 0f, 0.65f * alpha);
        GUI.Label(new Rect(titleRect.x + scale, titleRect.y + scale, titleRect.width, titleRect.height), title, _titleStyle);
        GUI.color = new Color(accentInk.r, accentInk.g, accentInk.b, alpha);
        GUI.Label(titleRect, title, _titleStyle);

        string detail = FeedbackPolicy.CardDetail(
            card,
            Plugin.ShowDistance.Value,
            Plugin.ShowEnemyHealth.Value);
        _detailStyle!.fontSize = Mathf.RoundToInt(12f * scale);
        GUIContent detailContent = new GUIContent(detail);
        // This is the same shrink rule as the title's, applied to the detail line with its own
        // 8·scale floor.
        int minDetail = Mathf.RoundToInt(8f * scale);
        while (_detailStyle.fontSize > minDetail && _detailStyle.CalcSize(detailContent).x > contentWidth) _detailStyle.fontSize--;
        // The detail line starts just below the card's vertical centre, and the title ends just
        // above it.
        Rect detailRect = new Rect(contentLeft, rect.center.y + 1f * scale, contentWidth, 19f * scale);
        GUI.color = new Color(0f, 0f, 0f, 0.65f * alpha);
        GUI.Label(new Rect(detailRect.x + scale, detailRect.y + scale, detailRect.width, detailRect.height), detail, _detailStyle);
        GUI.color = new Color(Ink.r, Ink.g, Ink.b, 0.96f * alpha);
        GUI.Label(detailRect, detail, _detailStyle);
    }

    /// <summary>
    /// GUI.skin is only available inside OnGUI, so the styles are built here on the first repaint.
    /// A non-null title style means both styles exist. The initial sizes are always overwritten
    /// before use.
    /// </summary>
    private void EnsureStyles() {
        if (_titleStyle != null) return;
        _titleStyle = new GUIStyle(GUI.skin.label) {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            richText = false
        };
        _detailStyle = new GUIStyle(GUI.skin.label) {
            fontSize = 13,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            richText = false
        };
    }

    /// <summary>
    /// _triedIcons is set before loading, so a missing or broken icon is tried once and not
    /// reloaded every frame. Icons are read from Assets/icons beside the plugin assembly.
    /// </summary>
    private void EnsureIcons() {
        if (_triedIcons) return;
        _triedIcons = true;
        string directory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty, "Assets", "icons");
        _normalIcon = LoadIcon(Path.Combine(directory, "kill-normal.png"));
        _weakIcon = LoadIcon(Path.Combine(directory, "kill-weakspot.png"));
        Plugin.Instance.Log.LogInfo($"[HUD] icons ready normal={_normalIcon != null};weakspot={_weakIcon != null};layout=two-line;health-tiers=removed");
    }

    /// <summary>
    /// The 2×2 texture is only a placeholder: LoadImage resizes it to the decoded PNG. On decode
    /// failure the texture is destroyed and null is returned. HideAndDontSave keeps it out of the
    /// hierarchy and away from unused-asset unloading.
    /// </summary>
    private static Texture2D? LoadIcon(string path) {
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(texture); return null; }
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// The update and draw stages share one counter, so only the first five warnings overall reach
    /// the log.
    /// </summary>
    private void Warn(string stage, string detail) { if (_warnings++ < 5) Plugin.Instance?.Log.LogWarning($"[HUD] {stage}: {detail}"); }

    internal static readonly Color Ink = new(0.91f, 0.925f, 0.92f);
    internal static readonly Color Accent = new(0.90f, 0.67f, 0.34f);
    private Texture2D? _normalIcon, _weakIcon;
    private GUIStyle? _titleStyle, _detailStyle;
    private bool _visible = true, _triedIcons;
    private int _warnings;
    private int _layoutLogs;
    internal static KillHud? Instance;
}
