/*
 * Turns a filled Plan into an ordered series of text draws sent one by one to a Sink, so later
 * passes paint over earlier ones. Emit centres up to two text halves in the group box. It then
 * sends outline rings in eight directions, an optional white foil emboss, the body text, and last,
 * offset copies of the body that thicken it. Foil ring colours come from DamageFxPolicy; every
 * other colour and alpha is taken from the Plan as given.
 */
using System;

namespace SelroTra.GTFOKillFeed
{
    // The engine-free shape of the damage-number draw: the Unity side fills a plan and
    // this emits the paint passes in order.
    internal static class DamageNumberPaint
    {
        /// <summary>
        /// One draw: text in a rectangle at X, Y of size Width × Height, painted in the given
        /// colour and alpha.
        /// </summary>
        internal readonly struct Pass
        {
            internal readonly float X;
            internal readonly float Y;
            internal readonly float Width;
            internal readonly float Height;
            internal readonly string Text;
            internal readonly float Red;
            internal readonly float Green;
            internal readonly float Blue;
            internal readonly float Alpha;

            internal Pass(float x, float y, float width, float height, string text,
                float red, float green, float blue, float alpha)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
                Text = text;
                Red = red;
                Green = green;
                Blue = blue;
                Alpha = alpha;
            }
        }

        /// <summary>
        /// Receives each pass by readonly reference in paint order; Emit does nothing when the sink
        /// is null.
        /// </summary>
        internal delegate void Sink(in Pass pass);

        /// <summary>
        /// Filled by the caller before Emit. Rings counts outline rings (0 draws none) and
        /// ThickenPasses counts body copies placed around ThickenRadius.
        /// </summary>
        internal struct Plan
        {
            internal float GroupX;
            internal float GroupY;
            internal float GroupWidth;
            internal float GroupHeight;
            internal string MainText;
            internal string GreenText;
            internal float MainWidth;
            internal float GreenWidth;
            internal float SplitGap;
            internal bool Foil;
            internal bool FoilRim;
            internal int Rings;
            internal float OutlineRadius;
            internal float HaloRadius;
            internal float RimAlpha;
            internal float HaloAlpha;
            internal float FoilPhase;
            internal float PlainRed;
            internal float PlainGreen;
            internal float PlainBlue;
            internal float PlainAlpha;
            internal float Alpha;
            internal float BodyRed;
            internal float BodyGreen;
            internal float BodyBlue;
            internal float BodyAlpha;
            internal float TriggerRed;
            internal float TriggerGreen;
            internal float TriggerBlue;
            internal float TriggerAlpha;
            internal float EmbossX;
            internal float EmbossY;
            internal float EmbossAlpha;
            internal int ThickenPasses;
            internal float ThickenRadius;
        }

        // Gap between the main half and a split trigger half: five pixels per resolution
        // unit, rounded, never under 2.
        internal static float SplitGap(float resolution)
        {
            // Example: resolution 1 gives 5, 1.5 gives 7.5 rounded to 8, and 0.2 gives 1, which is
            // lifted to 2.
            return Math.Max(2f, (float)Math.Round(5f * resolution));
        }

        // Emits the eight-direction outline rings, the foil emboss, body and trigger
        // halves, then the thicken passes spread evenly around a circle.
        internal static void Emit(in Plan plan, Sink sink)
        {
            if (sink == null)
            {
                return;
            }
            // Null and empty text both count as missing.
            bool hasMain = !string.IsNullOrEmpty(plan.MainText);
            bool hasGreen = !string.IsNullOrEmpty(plan.GreenText);
            if (!hasMain && !hasGreen)
            {
                return;
            }
            // A missing half takes its gap with it: one text paints centred, the classic shape.
            bool split = hasMain && hasGreen;
            float gap = split ? plan.SplitGap : 0f;
            // The pair is centred in the box: GroupX 100, GroupWidth 200, MainWidth 60, GreenWidth
            // 40 and gap 5 give width 105, start 147.5, main at 147.5 and the trigger half at
            // 212.5.
            float groupWidth = plan.MainWidth + gap + plan.GreenWidth;
            float groupStart = plan.GroupX + (plan.GroupWidth - groupWidth) * 0.5f;
            float mainX = groupStart;
            float greenX = split ? groupStart + plan.MainWidth + gap : groupStart;
            // Ring 0 uses the outline radius and rim alpha; later rings the halo radius
            // and halo alpha.
            for (int ring = 0; ring < plan.Rings; ring++)
            {
                float radius = ring == 0 ? plan.OutlineRadius : plan.HaloRadius;
                float ringAlpha = ring == 0 ? plan.RimAlpha : plan.HaloAlpha;
                for (int direction = 0; direction < 8; direction++)
                {
                    // Steps are whole units scaled by radius, so diagonal copies sit radius × √2
                    // away and straight ones radius away.
                    DamageFxPolicy.FoilDirection(direction, out int dx, out int dy);
                    float red;
                    float green;
                    float blue;
                    float alpha;
                    // Foil numbers use spectrum colours on every ring after the first, and on ring
                    // 0 only when FoilRim is set. Otherwise the plain colour at PlainAlpha is
                    // used, ignoring both ring alpha and Alpha.
                    if (plan.Foil && (ring != 0 || plan.FoilRim))
                    {
                        DamageFxPolicy.FoilRimColor(direction, plan.FoilPhase, out red, out green, out blue);
                        alpha = plan.Alpha * ringAlpha;
                    }
                    else
                    {
                        red = plan.PlainRed;
                        green = plan.PlainGreen;
                        blue = plan.PlainBlue;
                        alpha = plan.PlainAlpha;
                    }
                    // Both halves share each direction's colour and offset; Rings 2 with both
                    // halves sends 2 × 8 × 2 = 32 passes.
                    if (hasMain)
                    {
                        sink(new Pass(mainX + dx * radius, plan.GroupY + dy * radius,
                            plan.MainWidth, plan.GroupHeight, plan.MainText, red, green, blue, alpha));
                    }
                    if (hasGreen)
                    {
                        sink(new Pass(greenX + dx * radius, plan.GroupY + dy * radius,
                            plan.GreenWidth, plan.GroupHeight, plan.GreenText, red, green, blue, alpha));
                    }
                }
            }
            // A white copy shifted by EmbossX and EmbossY, at Alpha × EmbossAlpha, sent before the
            // body so the body is drawn over it.
            if (plan.Foil)
            {
                float embossAlpha = plan.Alpha * plan.EmbossAlpha;
                if (hasMain)
                {
                    sink(new Pass(mainX + plan.EmbossX, plan.GroupY + plan.EmbossY,
                        plan.MainWidth, plan.GroupHeight, plan.MainText, 1f, 1f, 1f, embossAlpha));
                }
                if (hasGreen)
                {
                    sink(new Pass(greenX + plan.EmbossX, plan.GroupY + plan.EmbossY,
                        plan.GreenWidth, plan.GroupHeight, plan.GreenText, 1f, 1f, 1f, embossAlpha));
                }
            }
            // Body on top of the outline: main and trigger halves each in their own colour.
            if (hasMain)
            {
                sink(new Pass(mainX, plan.GroupY, plan.MainWidth, plan.GroupHeight, plan.MainText,
                    plan.BodyRed, plan.BodyGreen, plan.BodyBlue, plan.BodyAlpha));
            }
            if (hasGreen)
            {
                sink(new Pass(greenX, plan.GroupY, plan.GreenWidth, plan.GroupHeight, plan.GreenText,
                    plan.TriggerRed, plan.TriggerGreen, plan.TriggerBlue, plan.TriggerAlpha));
            }
            // With zero passes the loop never runs, so the division never sees zero. Four passes
            // sit at 0°, 90°, 180° and 270°, giving offsets (r, 0), (0, r), (−r, 0) and (0, −r),
            // each in the body or trigger colour.
            for (int pass = 0; pass < plan.ThickenPasses; pass++)
            {
                float angle = pass / (float)plan.ThickenPasses * (float)Math.PI * 2f;
                float dx = (float)Math.Cos(angle) * plan.ThickenRadius;
                float dy = (float)Math.Sin(angle) * plan.ThickenRadius;
                if (hasMain)
                {
                    sink(new Pass(mainX + dx, plan.GroupY + dy, plan.MainWidth, plan.GroupHeight,
                        plan.MainText, plan.BodyRed, plan.BodyGreen, plan.BodyBlue, plan.BodyAlpha));
                }
                if (hasGreen)
                {
                    sink(new Pass(greenX + dx, plan.GroupY + dy, plan.GreenWidth, plan.GroupHeight,
                        plan.GreenText, plan.TriggerRed, plan.TriggerGreen, plan.TriggerBlue, plan.TriggerAlpha));
                }
            }
        }
    }
}
