/*
 * Turns hits into floating damage numbers, keeps them in one bounded list and draws them every GUI
 * frame. Add asks DamageNumberRouter for a route, and only the Immediate route reaches
 * AddImmediate. AddImmediate builds the main and stagger texts, evicts the oldest entry when the
 * list is full and stamps the creation time. Tick prunes entries past the configured lifetime.
 * Draw projects the rest to the screen, picks their colours and hands a plan to DamageNumberPaint,
 * whose passes come back through SubmitPass as GUI labels. Draw uses GUI.skin and GUI.Label, so it
 * belongs in an OnGUI pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    // Floating damage numbers: each hit adds a number anchored to its world point that rises and fades
    // over its lifetime, painted in passes (outline, body, trigger share) by DamageNumberPaint.
    internal static class DamageNumbers
    {
        /// <summary>
        /// One shown hit. At is the unscaled time it was created and drives its age. Side and
        /// FlySeed both come from the same sequence value. Trigger holds the stagger share, or zero
        /// when there is none.
        /// </summary>
        private sealed class Number
        {
            internal Vector3 World;
            internal float At;
            internal float Side;
            internal HitKind Kind;
            internal float Damage;
            internal string Text;
            internal string GreenText;
            internal float Trigger;
            internal bool Preview;
            internal int FlySeed;
        }

        /// <summary>
        /// Entries are appended, so index 0 is always the oldest. The ceiling loop in AddImmediate
        /// keeps the count at or below the preset capacity.
        /// </summary>
        private static readonly List<Number> Active = new List<Number>(FeedbackPolicy.MaxNumbers);
        /// <summary>
        /// Rises once per accepted number and feeds both NumberSide and FlySeed, so back-to-back
        /// hits get different sides and flight seeds.
        /// </summary>
        private static int _sequence;
        /// <summary>
        /// Built on the first Draw, because GUI.skin is only usable inside GUI calls. Until then
        /// Measure returns 0.
        /// </summary>
        private static GUIStyle _style;
        /// <summary>
        /// Reused for every measurement, so no new GUIContent is made per string.
        /// </summary>
        private static readonly GUIContent MeasureContent = new GUIContent();
        private static readonly HexColorCache WeakspotColor = new HexColorCache();

        /// <summary>
        /// Reads the configured hex on each call. When the setting is missing it passes null, with
        /// KillHud.Accent as the fallback components.
        /// </summary>
        private static Color ResolveWeakspotColor()
        {
            string hex = Plugin.DamageNumberWeakspotColor != null ? Plugin.DamageNumberWeakspotColor.Value : null;
            WeakspotColor.Resolve(hex, KillHud.Accent.r, KillHud.Accent.g, KillHud.Accent.b, KillHud.Accent.a);
            return new Color(WeakspotColor.Red, WeakspotColor.Green, WeakspotColor.Blue, WeakspotColor.Alpha);
        }

        // Lands per DamageNumberRouter.Decide, which owns every refusal rule and the per-volley slot.
        internal static DamageNumberRoute Add(Vector3 world, float damage, HitKind kind, bool preview = false,
                                              uint gearCategoryId = 0u, DamageOrigin origin = DamageOrigin.Other,
                                              ulong shooterLookup = 0UL, float staggerDamage = 0f)
        {
            // Numbers need both toggles, and a missing config entry counts as off. The shotgun
            // toggle below does the opposite: missing counts as on.
            bool numbersOn = Plugin.ShowDamageNumbers != null && Plugin.ShowDamageNumbers.Value
                             && Plugin.Enabled != null && Plugin.Enabled.Value;
            bool showShotgunNumbers = Plugin.ShowShotgunDamageNumbers?.Value ?? true;
            int frame = Time.frameCount;
            bool nested = ShotgunDamageNumberCapture.IsNestedPelletHit();
            ShotgunVolleyState volley = ShotgunDamageNumberCapture.VolleyState;
            DamageNumberDecision decision = DamageNumberRouter.Decide(
                numbersOn, showShotgunNumbers, preview, origin, gearCategoryId,
                ShotgunDamageNumberCapture.IsShotgunCategory(gearCategoryId),
                ShotgunDamageNumberCapture.IsActiveFireCategory(gearCategoryId, origin, shooterLookup, nested),
                shooterLookup, nested, volley, ShotgunDamageNumberCapture.CurrentTarget,
                world.x, world.y, world.z, damage, kind, Time.unscaledTime, frame, staggerDamage);
            // The router wants the refused pellet reported to the capture, tagged with the current
            // frame.
            if (decision.NeedsReport)
            {
                ShotgunDamageNumberCapture.ReportRefusedPellet(decision.Capture, frame);
            }
            // Any other route is handed back as it is, and nothing is added here.
            if (decision.Route != DamageNumberRoute.Immediate)
            {
                return decision.Route;
            }
            // AddImmediate can still refuse on its own checks, and that refusal surfaces as
            // Dropped.
            if (!AddImmediate(world, damage, kind, preview, staggerDamage))
            {
                return DamageNumberRoute.Dropped;
            }
            return DamageNumberRoute.Immediate;
        }

        // Merged volley members add directly rather than through the route, at their own hit point.
        internal static void AddMergedShotgun(Vector3 world, float damage, HitKind kind, float staggerDamage = 0f)
        {
            // Skips the router entirely, so the toggle and input checks inside AddImmediate are
            // the only gate here.
            AddImmediate(world, damage, kind, false, staggerDamage);
        }

        private static bool AddImmediate(Vector3 world, float damage, HitKind kind, bool preview, float staggerDamage)
        {
            // Re-checks the toggles because AddMergedShotgun reaches this method without going
            // through Add.
            if (Plugin.ShowDamageNumbers == null || !Plugin.ShowDamageNumbers.Value || !Plugin.Enabled.Value)
            {
                return false;
            }
            string text = FeedbackPolicy.DamageText(damage, kind);
            // An empty text means the policy chose to show nothing. A NaN or infinite coordinate
            // would give a meaningless screen projection.
            if (text.Length == 0 || !KillPolicy.IsFinite(world.x) || !KillPolicy.IsFinite(world.y) || !KillPolicy.IsFinite(world.z))
            {
                return false;
            }

            // Hard ceiling so an event storm can never allocate unbounded; oldest leaves first.
            while (Active.Count >= FeedbackPolicy.MaxNumbers)
            {
                Active.RemoveAt(0);
            }
            int sequence = _sequence++;
            StaggerHitPolicy.DamageNumberParts parts = StaggerHitPolicy.Parts(damage, staggerDamage, kind);
            string mainText = parts.Main;
            string greenText = parts.Green;
            // When the stagger split yields nothing, the full damage text becomes the main text.
            if (mainText.Length == 0 && greenText.Length == 0)
            {
                mainText = text;
                greenText = string.Empty;
            }
            // Stagger share only when 0 < stagger <= damage.
            Active.Add(new Number { World = world, At = Time.unscaledTime, Side = FeedbackPolicy.NumberSide(sequence),
                                    Kind = kind, Text = mainText, GreenText = greenText,
                                    Trigger = staggerDamage > 0f && staggerDamage <= damage ? staggerDamage : 0f,
                                    Preview = preview, Damage = damage,
                                    FlySeed = sequence });
            return true;
        }

        internal static void Tick(float now)
        {
            ShotgunDamageNumberCapture.Tick(now);
            // The lifetime is clamped to 0.35–1.2 seconds, and NumberLifetime is used when the
            // setting is missing. For example, with a lifetime of 0.8, a number made at 10.0 is
            // removed at now = 10.8.
            float lifetime = Plugin.DamageNumberLifetime != null ? FeedbackPolicy.Clamp(Plugin.DamageNumberLifetime.Value, 0.35f, 1.2f, FeedbackPolicy.NumberLifetime) : FeedbackPolicy.NumberLifetime;
            // The loop runs backwards so RemoveAt does not shift unvisited entries and skip one.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (now - Active[i].At >= lifetime)
                {
                    Active.RemoveAt(i);
                }
            }
        }

        private static float Measure(string text)
        {
            if (string.IsNullOrEmpty(text) || _style == null)
            {
                return 0f;
            }
            MeasureContent.text = text;
            return _style.CalcSize(MeasureContent).x;
        }

        internal static void Draw()
        {
            // Returns early when numbers are off or none are live.
            if (!Plugin.ShowDamageNumbers.Value || Active.Count == 0)
            {
                return;
            }
            // An opacity of zero or below skips all projection and painting.
            float numberOpacity = FeedbackPolicy.NumberOpacity(Plugin.DamageNumberOpacity != null ? Plugin.DamageNumberOpacity.Value : 1f);
            if (numberOpacity <= 0f)
            {
                return;
            }
            Camera cam = CameraManager.GetCurrentCamera();
            if (_style == null)
            {
                // richText is off so damage strings are never read as markup. Overflow clipping
                // lets the text spill past its rect.
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Overflow, richText = false
                };
            }
            float weight = FeedbackPolicy.NumberWeight(Plugin.DamageNumberFontWeight != null ? Plugin.DamageNumberFontWeight.Value : 1f);
            // Set every frame, so a change to the weight setting takes effect without rebuilding
            // the style.
            _style.fontStyle = FeedbackPolicy.NumberUsesBold(weight) ? FontStyle.Bold : FontStyle.Normal;
            // Scales against a 1080-pixel-high screen. For example, 1440 gives 1.333, 720 gives
            // 0.667 clamped up to 0.75, and 2160 gives 2 clamped down to 1.6.
            float dpiScale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f);
            float lifetime = FeedbackPolicy.Clamp(Plugin.DamageNumberLifetime.Value, 0.35f, 1.2f, FeedbackPolicy.NumberLifetime);
            // SubmitPass overwrites GUI.color, so the caller's colour is restored in finally even
            // if a pass throws.
            Color previous = GUI.color;
            try
            {
                foreach (Number number in Active)
                {
                    float age = Time.unscaledTime - number.At;
                    // Mirrors Tick's expiry test, so entries Tick has not pruned yet are still
                    // hidden.
                    if (age < 0f || age >= lifetime) continue;
                    Vector3 screen;
                    if (number.Preview)
                    {
                        // Preview numbers treat World.x as a pixel offset from the screen centre,
                        // so the -90, 0 and 90 samples sit side by side at mid-height.
                        screen = new Vector3(Screen.width * 0.5f + number.World.x * dpiScale, Screen.height * 0.5f, 1f);
                    }
                    else
                    {
                        if (cam == null) continue;
                        screen = cam.WorldToScreenPoint(number.World);
                        // A z at or below 0.05 means the point is behind or almost at the camera,
                        // where the projection is unusable.
                        if (screen.z <= 0.05f) continue;
                        // WorldToScreenPoint measures y from the bottom, while GUI rects measure
                        // from the top.
                        screen.y = Screen.height - screen.y;
                    }
                    // Points outside the screen are skipped before any pose or paint work.
                    if (screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) continue;

                    bool prism = DamageFx.IsPrismatic(number.Damage);
                    bool approach = Plugin.DamageNumberApproachEffect != null && Plugin.DamageNumberApproachEffect.Value;
                    // Gives the animated position, font size and alpha for this age. The last two
                    // outputs are discarded.
                    FeedbackPolicy.NumberPose(prism, approach, number.FlySeed,
                                              number.Side, age, lifetime, numberOpacity,
                                              screen.x, screen.y, Screen.width, Screen.height, dpiScale, number.Kind,
                                              Plugin.DamageNumberSize.Value,
                                              out float x, out float y, out float size, out float alpha, out _, out _);
                    _style.fontSize = Mathf.RoundToInt(size);
                    // A 200-pixel-wide box (before scaling) centred on the pose point, twice the
                    // font size tall. For example, with scale 1, size 30 and a point at (500,
                    // 300), the rect is (400, 270, 200, 60).
                    Rect rect = new Rect(x - 100f * dpiScale, y - size, 200f * dpiScale, size * 2f);
                    DamageTier tier = DamageFx.Tier();
                    DamageFxPolicy.NumberPaintPlan paint = DamageFxPolicy.Paint(prism, DamageFx.TiersEnabled(), tier);
                    // A near-black outline that fades with the number. Tier ink replaces it with
                    // the tier colour, weakened by OutlineStrength.
                    Color outline = new Color(0.035f, 0.04f, 0.045f, alpha);
                    if (paint.TierInk)
                    {
                        Color inkColor = DamageFx.TierColor(tier);
                        outline = new Color(inkColor.r, inkColor.g, inkColor.b,
                                            alpha * DamageFxPolicy.OutlineStrength(tier));
                    }
                    float outlineRadius = FeedbackPolicy.NumberOutlineRadius(weight) * dpiScale;

                    // Offsetting by Side keeps neighbouring foil numbers from shimmering in step.
                    // WrapPhase keeps the sum in range.
                    float foilPhase = paint.Foil ? DamageFxPolicy.WrapPhase(DamageFx.Phase() + number.Side * 0.01f) : 0f;
                    string damageText = number.Text;
                    string triggerText = number.GreenText;
                    bool hasDamage = !string.IsNullOrEmpty(damageText);
                    bool hasTrigger = !string.IsNullOrEmpty(triggerText);
                    // Body colour precedence is foil, then tier ink, then the weakspot colour,
                    // then armor grey, then KillHud.Ink.
                    Color bodyColor;
                    if (paint.Foil)
                    {
                        DamageFxPolicy.FoilBodyColor(foilPhase, out float fr, out float fg, out float fb);
                        bodyColor = new Color(fr, fg, fb);
                    }
                    else if (paint.TierInk)
                    {
                        bodyColor = DamageFx.TierColor(tier);
                    }
                    else if (number.Kind == HitKind.Weakspot)
                    {
                        bodyColor = ResolveWeakspotColor();
                    }
                    else
                    {
                        bodyColor = number.Kind == HitKind.Armor ? new Color(0.65f, 0.72f, 0.77f)
                                    : KillHud.Ink;
                    }
                    Color bodyColorShown = new Color(bodyColor.r, bodyColor.g, bodyColor.b,
                                                     FeedbackPolicy.NumberTextAlpha(bodyColor.a, alpha));

                    // Null texts with zero widths tell the painter to skip that segment. Main and
                    // trigger share the same faded alpha.
                    DamageNumberPaint.Plan paintPlan = new DamageNumberPaint.Plan
                    {
                        GroupX = rect.x, GroupY = rect.y, GroupWidth = rect.width, GroupHeight = rect.height,
                        MainText = hasDamage ? damageText : null, GreenText = hasTrigger ? triggerText : null,
                        MainWidth = hasDamage ? Measure(damageText) : 0f, GreenWidth = hasTrigger ? Measure(triggerText) : 0f,
                        SplitGap = DamageNumberPaint.SplitGap(dpiScale),
                        Foil = paint.Foil, FoilRim = paint.FoilRim, Rings = paint.Rings,
                        OutlineRadius = outlineRadius, HaloRadius = DamageFxPolicy.FoilRimHaloRadius * dpiScale, RimAlpha = DamageFxPolicy.FoilRimAlpha, HaloAlpha = DamageFxPolicy.FoilRimHaloAlpha,
                        FoilPhase = foilPhase,
                        PlainRed = outline.r, PlainGreen = outline.g, PlainBlue = outline.b, PlainAlpha = outline.a,
                        Alpha = alpha,
                        BodyRed = bodyColorShown.r, BodyGreen = bodyColorShown.g, BodyBlue = bodyColorShown.b, BodyAlpha = bodyColorShown.a,
                        TriggerAlpha = FeedbackPolicy.NumberTextAlpha(bodyColor.a, alpha)
                    };
                    // The trigger (stagger) segment takes its RGB from StaggerHitPolicy rather
                    // than from the body colour.
                    StaggerHitPolicy.TriggerInk(out paintPlan.TriggerRed, out paintPlan.TriggerGreen, out paintPlan.TriggerBlue);
                    DamageFxPolicy.FoilEmbossOffset(foilPhase, out float lightX, out float lightY);
                    paintPlan.EmbossX = lightX * dpiScale;
                    paintPlan.EmbossY = lightY * dpiScale;
                    paintPlan.EmbossAlpha = DamageFxPolicy.FoilEmbossAlpha;
                    paintPlan.ThickenPasses = FeedbackPolicy.NumberThickenPasses(weight);
                    paintPlan.ThickenRadius = FeedbackPolicy.NumberThickenRadius(weight) * dpiScale;
                    // Emit calls SubmitPass once per pass, in the order the painter chooses.
                    DamageNumberPaint.Emit(in paintPlan, new DamageNumberPaint.Sink(SubmitPass));
                }
            }
            finally
            {
                GUI.color = previous;
            }
        }

        /// <summary>
        /// Each pass draws with the shared _style, so it uses the fontSize set for the current
        /// number.
        /// </summary>
        private static void SubmitPass(in DamageNumberPaint.Pass pass)
        {
            GUI.color = new Color(pass.Red, pass.Green, pass.Blue, pass.Alpha);
            GUI.Label(new Rect(pass.X, pass.Y, pass.Width, pass.Height), pass.Text, _style);
        }

        /// <summary>
        /// Goes through Add with the preview flag, so the router still decides whether each of the
        /// three samples appears.
        /// </summary>
        internal static void Preview()
        {
            Add(new Vector3(-90f, 0f, 0f), 6.75f, HitKind.Armor, preview: true);
            Add(new Vector3(0f, 0f, 0f), 24.35f, HitKind.Normal, preview: true);
            Add(new Vector3(90f, 0f, 0f), 81.2f, HitKind.Weakspot, preview: true);
        }

        /// <summary>
        /// Drops every live number. The sequence counter keeps counting.
        /// </summary>
        internal static void Clear()
        {
            Active.Clear();
        }
    }
}
