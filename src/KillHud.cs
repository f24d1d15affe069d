/*
 * Drives a kill-feed overlay from one Unity component. Each Update ticks the other feedback
 * systems with unscaled time, registers the three tier icon paths with the texture cache, and
 * handles the toggle and preview keys. Each OnGUI repaint builds styles once, copies the current
 * tier textures into fields, then draws the overlays followed by the stacked kill cards. Errors in
 * either phase are caught so one frame's failure does not stop later frames, and only the first
 * five are logged.
 */
using System;
using System.IO;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

public sealed class KillHud : MonoBehaviour
{
    /// <summary>
    /// Default tint for normal-kill titles and for all detail lines.
    /// </summary>
    internal static readonly Color Ink = new(0.91f, 0.925f, 0.92f);
    /// <summary>
    /// Title tint for weakspot kills that are not boss tier.
    /// </summary>
    internal static readonly Color Accent = new(0.90f, 0.67f, 0.34f);
    /// <summary>
    /// Title tint for boss-tier kills, which takes precedence over the weakspot tint.
    /// </summary>
    internal static readonly Color HeavyTone = new(0.73f, 0.16f, 0.16f);
    internal static KillHud? Instance;

    /// <summary>
    /// Holds the tier textures under the keys from KillIconPolicy.TierIconKey; Update feeds it
    /// paths and OnGUI reads textures back.
    /// </summary>
    private readonly IconTextureCache _icons = new();
    private Texture2D? _normalIcon;
    private Texture2D? _weakIcon;
    private Texture2D? _heavyIcon;
    private string? _iconRoot;
    private string? _normalPath;
    private string? _weakPath;
    private string? _heavyPath;
    private GUIStyle? _titleStyle;
    private GUIStyle? _detailStyle;
    /// <summary>
    /// Flipped by the toggle key; it gates OnGUI drawing and is also passed to the teammate-mark
    /// and enemy-bar ticks.
    /// </summary>
    private bool _visible = true;
    private bool _iconsLogged;
    private int _warnings;
    /// <summary>
    /// Caps the card layout log so only the first eight painted cards are reported.
    /// </summary>
    private int _layoutLogs;
    /// <summary>
    /// IL2CPP-injected components need this native-pointer constructor so the runtime can wrap the
    /// existing object.
    /// </summary>
    public KillHud(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        try
        {
            // Unscaled time keeps fades and timers running while game time is slowed or paused.
            float now = Time.unscaledTime;
            EnemyNames.Tick(now);
            Plugin.TickConfigHotReload(now);
            DamageNumbers.Tick(now);
            CorpseFeedback.Tick(now);
            TeammateMarks.Tick(now, _visible);
            TickCardIcons(now);
            KillIconHud.Tick(now);
            KillCounterHud.Tick(now);
            // The ticks above still run when the plugin is disabled; only key handling and the
            // enemy bar stop here.
            if (!Plugin.Enabled.Value) return;
            if (Plugin.ToggleKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ToggleKey.Value)) _visible = !_visible;
            if (Plugin.PreviewKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.PreviewKey.Value))
            {
                // The preview key queues two sample cards, one for each flag value, plus sample
                // damage numbers.
                KillTracker.AddPreview(false);
                KillTracker.AddPreview(true);
                DamageNumbers.Preview();
            }
            EnemyBar.Tick(now, _visible);
        }
        catch (Exception ex) { Warn("update", ex.Message); }
    }

    private void OnGUI()
    {
        // Drawing only on Repaint runs this once per frame instead of again for Layout and input
        // events; the null check covers config that is not yet bound.
        if (!_visible || Plugin.Enabled == null || !Plugin.Enabled.Value || Event.current.type != EventType.Repaint) return;
        Color previous = GUI.color;
        try
        {
            EnsureStyles();
            // Must run before KillCounterHud.Draw, which receives these icon fields.
            VisibleIcons();
            DamageNumbers.Draw();
            EnemyBar.Draw();
            TeammateMarks.Draw();
            KillCounterHud.Draw(_normalIcon, _weakIcon, _heavyIcon);
            KillIconHud.Draw();
            DrawCards();
        }
        catch (Exception ex) { Warn("draw", ex.Message); }
        finally { GUI.color = previous; }
    }

    private void DrawCards()
    {
        VisibleKillCard[] source = KillTracker.Snapshot(Time.unscaledTime);
        float now = Time.unscaledTime;
        int paintedCount = 0;
        for (int i = 0; i < source.Length; i++)
            if (PaintsCard(source[i].Card, Plugin.KillCardEnabled == null || Plugin.KillCardEnabled.Value)) source[paintedCount++] = source[i];
        if (paintedCount == 0) return;
        // Sizes scale from a 1080-pixel-high reference: 2160 gives 2.0 clamped to 1.6, and 720
        // gives about 0.67 raised to 0.75.
        float resolutionScale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f);
        float iconSize = KillIconPolicy.Size(Plugin.IconSize.Value) * resolutionScale;
        float rowHeight = CardHeight(iconSize, resolutionScale);
        float maxWidth = Mathf.Max(0f, Mathf.Min(Screen.width - 32f, 430f * resolutionScale));
        // The anchor is the top of the newest row; the lower bound leaves room for all rows above
        // it and the upper bound keeps that row 12 pixels off the bottom edge.
        float anchor = Mathf.Clamp(Screen.height * 0.78f + Plugin.VerticalOffset.Value, rowHeight * paintedCount, Screen.height - rowHeight - 12f);
        float maxDistance = Plugin.MaxDistance?.Value ?? KillDefaults.MaxDistance;
        for (int i = 0; i < paintedCount; i++)
        {
            VisibleKillCard cardSource = new(
                CardPresentation.Resolve(source[i].Card, EnemyNames.Resolve, maxDistance),
                source[i].Alpha);
            float age = Mathf.Max(0f, now - cardSource.Card.CreatedAt);
            // Cubic ease-out over 0.16 s: at age 0.08 the factor is 0.5 cubed, 0.125, so the card
            // sits 0.875 pixels low at scale 1 and reaches rest by 0.16 s.
            float enter = Mathf.Pow(1f - Mathf.Clamp01(age / 0.16f), 3f);
            // The last card in the array sits at the anchor and earlier cards stack upward, each
            // one row height plus 5 scaled pixels apart.
            float y = anchor - (paintedCount - 1 - i) * (rowHeight + 5f * resolutionScale) + enter * 7f * resolutionScale;
            float width = MeasureCardWidth(cardSource, iconSize, resolutionScale, maxWidth);
            float x = FeedbackPolicy.CenteredCardX(Screen.width, width, Plugin.HorizontalOffset.Value, 12f);
            if (_layoutLogs++ < 8) Plugin.Instance?.Log.LogInfo($"[HUD] card layout enemy={cardSource.Card.EnemyName};x={x:0.0};width={width:0.0};center={x + width * 0.5f:0.0};screenCenter={Screen.width * 0.5f:0.0};screen={Screen.width}x{Screen.height}");
            DrawCard(cardSource, new Rect(x, y, width, rowHeight), iconSize, resolutionScale);
        }
    }

    /// <summary>
    /// The second argument to CardVisible is fixed to true, so only the card setting and a non-null
    /// card decide.
    /// </summary>
    internal static bool PaintsCard(KillCard card, bool cardEnabled) => card != null && KillViewPolicy.CardVisible(cardEnabled, true);

    private float MeasureCardWidth(VisibleKillCard visible, float iconSize, float scale, float maxWidth)
    {
        KillCard card = visible.Card;
        string title = CardTitle(card);
        string detail = FeedbackPolicy.CardDetail(card, Plugin.ShowDistance.Value, Plugin.ShowEnemyHealth.Value);
        // Width is measured at the base font sizes; DrawCard may later shrink the text to fit this
        // width.
        _titleStyle!.fontSize = Mathf.RoundToInt(13f * scale);
        _detailStyle!.fontSize = Mathf.RoundToInt(12f * scale);
        float textWidth = Mathf.Max(_titleStyle.CalcSize(new GUIContent(title)).x, _detailStyle.CalcSize(new GUIContent(detail)).x);
        return FeedbackPolicy.CardWidth(iconSize, textWidth, scale, maxWidth);
    }

    private void DrawCard(VisibleKillCard visible, Rect rect, float iconSize, float scale)
    {
        KillCard card = visible.Card;
        bool weak = card.Kind == KillKind.Weakspot;
        float alpha = visible.Alpha;
        // With no opacity setting, the panel alpha comes from FeedbackPolicy.PanelAlpha(0).
        float backgroundAlpha = FeedbackPolicy.PanelAlpha(Plugin.BackgroundOpacity?.Value ?? 0f);
        GUI.color = new Color(0.055f, 0.064f, 0.068f, backgroundAlpha * alpha);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = new Color(0.28f, 0.31f, 0.32f, FeedbackPolicy.RuleAlpha(backgroundAlpha) * alpha);
        // A thin rule, one scale unit high, is drawn along the card's top edge.
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, scale), Texture2D.whiteTexture);
        Color tone = card.Tier == KillTier.Boss ? HeavyTone : weak ? Accent : Ink;
        Rect iconRect = new(rect.x + 8f * scale, rect.y + (rect.height - iconSize) * 0.5f, iconSize, iconSize);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        // The icon follows the tier, so Elite uses the weakspot texture even when the kind is not
        // Weakspot; a null texture simply skips the icon.
        Texture2D? icon = TierIcon(card.Tier);
        if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
        float badgeSize = KillIconPolicy.BadgeSize(iconSize);
        // The flight badge sits under the icon, which is why CardHeight adds the badge height and
        // gap.
        KillIconHud.DrawFlightMark(card.Flight, iconRect.center.x, iconRect.yMax + KillIconPolicy.BadgeGap(iconSize), badgeSize, alpha);

        float textX = iconRect.xMax + 10f * scale;
        // The text column runs from 10 scaled pixels past the icon to 12 scaled pixels inside the
        // right edge.
        float textWidth = rect.xMax - textX - 12f * scale;
        string title = CardTitle(card);
        // The shared style is reset every call because the loop below may have shrunk it on an
        // earlier card.
        _titleStyle!.fontSize = Mathf.RoundToInt(13f * scale);
        Rect titleRect = new(textX, rect.center.y - 20f * scale, textWidth, 22f * scale);
        int titleFloor = Mathf.RoundToInt(8f * scale);
        while (_titleStyle.fontSize > titleFloor && _titleStyle.CalcSize(new GUIContent(title)).x > textWidth) _titleStyle.fontSize--;
        GUI.color = new Color(0f, 0f, 0f, 0.65f * alpha);
        // A 65 percent black copy offset by one scale unit acts as a drop shadow under the tinted
        // text.
        GUI.Label(new Rect(titleRect.x + scale, titleRect.y + scale, titleRect.width, titleRect.height), title, _titleStyle);
        GUI.color = new Color(tone.r, tone.g, tone.b, alpha);
        GUI.Label(titleRect, title, _titleStyle);

        string detail = FeedbackPolicy.CardDetail(card, Plugin.ShowDistance.Value, Plugin.ShowEnemyHealth.Value);
        _detailStyle!.fontSize = Mathf.RoundToInt(12f * scale);
        GUIContent detailContent = new(detail);
        int detailFloor = Mathf.RoundToInt(8f * scale);
        while (_detailStyle.fontSize > detailFloor && _detailStyle.CalcSize(detailContent).x > textWidth) _detailStyle.fontSize--;
        Rect detailRect = new(textX, rect.center.y + 1f * scale, textWidth, 19f * scale);
        GUI.color = new Color(0f, 0f, 0f, 0.65f * alpha);
        GUI.Label(new Rect(detailRect.x + scale, detailRect.y + scale, detailRect.width, detailRect.height), detail, _detailStyle);
        GUI.color = new Color(Ink.r, Ink.g, Ink.b, 0.96f * alpha);
        GUI.Label(detailRect, detail, _detailStyle);
    }

    private static string CardTitle(KillCard card)
    {
        bool weak = card.Kind == KillKind.Weakspot;
        bool heavy = card.Tier == KillTier.Boss;
        // Boss tier is checked before weakspot, so a boss weakspot kill reads as the heavy title.
        if (KillPolicy.IsChinese(Plugin.Language.Value)) return heavy ? "重装击杀" : weak ? "弱点击杀" : "击杀确认";
        return heavy ? "HEAVY KILL" : weak ? "WEAKPOINT KILL" : "KILL CONFIRMED";
    }

    private static float CardHeight(float iconSize, float scale)
    {
        // The flight badge sits below the icon, so the card grows by the
        // badge height plus the gap whenever a badge is shown.
        float baseHeight = Mathf.Max(50f * scale, iconSize + 10f * scale);
        float badgeSize = KillIconPolicy.BadgeSize(iconSize);
        // Badges of one pixel or less are treated as hidden and add no height.
        return badgeSize > 1f ? baseHeight + badgeSize + KillIconPolicy.BadgeGap(iconSize) : baseHeight;
    }

    /// <summary>
    /// Minor and any unlisted tier fall back to the normal icon.
    /// </summary>
    private Texture2D? TierIcon(KillTier tier) => tier switch
    {
        KillTier.Boss => _heavyIcon,
        KillTier.Elite => _weakIcon,
        _ => _normalIcon,
    };

    private void EnsureStyles()
    {
        // Styles copy GUI.skin, which is only usable inside OnGUI, so they are built lazily on the
        // first repaint.
        if (_titleStyle != null) return;
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, richText = false };
        _detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, richText = false };
    }

    private void TickCardIcons(float now)
    {
        // The icon root is resolved once, but the three paths and cache ticks are redone every
        // frame.
        _iconRoot ??= IconTextureCache.IconRoot();
        string normalKey = KillIconPolicy.TierIconKey(KillTier.Minor);
        string weakKey = KillIconPolicy.TierIconKey(KillTier.Elite);
        string heavyKey = KillIconPolicy.TierIconKey(KillTier.Boss);
        _normalPath = Path.Combine(_iconRoot, KillIconPolicy.TierIconFile(KillTier.Minor));
        _weakPath = Path.Combine(_iconRoot, KillIconPolicy.TierIconFile(KillTier.Elite));
        _heavyPath = Path.Combine(_iconRoot, KillIconPolicy.TierIconFile(KillTier.Boss));
        _icons.Tick(normalKey, _normalPath, now);
        _icons.Tick(weakKey, _weakPath, now);
        _icons.Tick(heavyKey, _heavyPath, now);
        // The registered slots are logged once per component.
        if (_iconsLogged) return;
        _iconsLogged = true;
        Plugin.Instance?.Log.LogInfo($"[HUD] icon slots registered normal={HotReloadPolicy.SafeFileName(_normalPath)};weakspot={HotReloadPolicy.SafeFileName(_weakPath)};heavy={HotReloadPolicy.SafeFileName(_heavyPath)};layout=two-line;health-tiers=icon-family;hot-reload=stamp");
    }

    private void VisibleIcons()
    {
        // A texture may still be null before its file loads; the draw code skips null icons.
        _normalIcon = _icons.Texture(KillIconPolicy.TierIconKey(KillTier.Minor));
        _weakIcon = _icons.Texture(KillIconPolicy.TierIconKey(KillTier.Elite));
        _heavyIcon = _icons.Texture(KillIconPolicy.TierIconKey(KillTier.Boss));
    }

    private void Warn(string stage, string detail)
    {
        // The counter is shared by update and draw, so at most five warnings are logged in total.
        if (_warnings++ < 5) Plugin.Instance?.Log.LogWarning($"[HUD] {stage}: {detail}");
    }
}
