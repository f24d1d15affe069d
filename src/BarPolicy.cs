using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOKillFeed;

// Pure helpers for the world health bar. The OnGUI host owns all engine calls
// and drawing; this file has no engine dependency.
internal static class BarPolicy
{
    internal const float DefaultWidth = 200f;
    internal const float DefaultHeight = 5f;
    internal const float DefaultOpacity = 0.55f;
    internal const float DefaultNumberSize = 12f;
    internal const float DefaultHeadOffsetMetres = 0.12f;
    internal const float DefaultVerticalOffset = -8f;
    // Screen mode keeps the bar inside this fraction of the viewport height.
    internal const float DefaultMinScreenFraction = 0.1f;
    internal const float DefaultMaxScreenFraction = 0.46f;
    // Screen mode: vertical fraction of the viewport the bar sits at.
    internal const float DefaultScreenAnchorFraction = 0.3f;
    internal const float DefaultMaxDistance = 60f;
    // Health recolour: at or below Yellow (default 66%) the bar turns yellow,
    // at or below Red (default 33%) it turns red, above both it keeps the base
    // colour. Both are percentages of the sampled max health, so a boss and a
    // common zombie share one scale.
    internal const float DefaultYellowThresholdPercent = 66f;
    internal const float DefaultRedThresholdPercent = 33f;

    // Clamp ranges the parameter forms below apply, so any value entering
    // these helpers is geometrically sane.
    internal const float MinWidth = 90f;
    internal const float MaxWidth = 420f;
    internal const float MinHeight = 2f;
    internal const float MaxHeight = 16f;
    internal const float MinOpacity = 0.15f;
    internal const float MaxOpacity = 1f;
    internal const float MinNumberSize = 8f;
    internal const float MaxNumberSize = 22f;
    internal const float MinHeadOffsetMetres = 0f;
    internal const float MaxHeadOffsetMetres = 2f;
    internal const float MinVerticalOffset = -400f;
    internal const float MaxVerticalOffset = 400f;
    internal const float MinRange = 5f;
    internal const float MaxRange = 300f;

    // Visibility timing: a 0.1 s fade-in, a short hold after the target stops
    // reporting damage, then a 0.2 s fade-out.
    internal const float HoldSeconds = 0.15f;
    internal const float FadeInSeconds = 0.1f;
    internal const float FadeOutSeconds = 0.2f;
    internal const float GhostDecayPerSecond = 2.6f;

    internal const float GhostAlpha = 0.22f;
    internal const float FillAlpha = 0.9f;
    internal const float TrackAlpha = 0.28f;
    internal const float BorderAlpha = 0.45f;
    internal const float TickAlpha = 0.35f;
    internal const int Segments = 4;
    internal const int MaxLabelNameChars = 28;
    internal const int MaxWeakspotTags = 4;
    // Glue tolerance units covered by one foam blob.
    internal const float CfoamUnitsPerBlob = 3f;
    internal const float CfoamImmuneTolerance = 1000000f;
    internal const float CfoamTagRed = 0.9490196f;
    internal const float CfoamTagGreen = 0.6509804f;
    internal const float CfoamTagBlue = 0.3529412f;
    internal const float StaggerTextRed = 0.47058824f;
    internal const float StaggerTextGreen = 0.8627451f;
    internal const float StaggerTextBlue = 0.627451f;
    internal const int HitreactUnspecified = 0;
    internal const int HitreactNone = 1;
    internal const int HitreactMicro = 2;
    internal const int HitreactLight = 3;
    internal const int HitreactHeavy = 4;
    internal const int HitreactToDeath = 5;
    internal const int HitreactInstantRagdollDeath = 6;
    internal const int PartUnspecified = 0;
    internal const int PartHead = 1;
    internal const int PartArmUpperRight = 2;
    internal const int PartArmLowerRight = 3;
    internal const int PartArmUpperLeft = 4;
    internal const int PartArmLowerLeft = 5;
    internal const int PartChest = 6;
    internal const int PartStomach = 7;
    internal const int PartHips = 8;
    internal const int PartLegUpperRight = 9;
    internal const int PartLegLowerRight = 10;
    internal const int PartLegUpperLeft = 11;
    internal const int PartLegLowerLeft = 12;
    internal const int MaxStaggerTokens = 3;
    internal const int TextAlignLeft = 0;
    internal const int TextAlignCenter = 1;
    internal const int TextAlignRight = 2;

    // health / maxHealth clamped to 0..1; zero, negative, NaN or infinite maxima
    // give an empty bar rather than a divide fault.
    internal static float FillFraction(float health, float maxHealth)
    {
        if (!KillPolicy.IsFinite(health) || !KillPolicy.IsFinite(maxHealth) || maxHealth <= 0f)
            return 0f;
        if (health <= 0f)
            return 0f;

        // Example: 150 / 200 gives 0.75, and an overheal of 250 / 200 is capped to 1.
        float fraction = health / maxHealth;
        return fraction > 1f ? 1f : fraction;
    }

    // Health bands driving the bar colour. Thresholds are percentages; a
    // non-finite fraction keeps the fallback so a missing reading never recolours
    // an otherwise healthy enemy. A reversed band is clamped down to its lower
    // bound so Yellow can never open a gap beneath Red.
    internal enum HealthBand
    {
        Base = 0,
        Yellow = 1,
        Red = 2,
    }

    internal static HealthBand HealthColorBand(float fraction,
        float yellowThresholdPercent, float redThresholdPercent)
    {
        if (!KillPolicy.IsFinite(fraction))
            return HealthBand.Base;
        float yellow = FeedbackPolicy.Clamp(yellowThresholdPercent,
            0f, 100f, DefaultYellowThresholdPercent);
        float red = FeedbackPolicy.Clamp(redThresholdPercent,
            0f, 100f, DefaultRedThresholdPercent);
        // Example: yellow 30 and red 50 become red 30. Everything at or below 30% is then red, and
        // the yellow band is empty.
        if (red > yellow)
            red = yellow;

        // With the default thresholds, a fraction of 0.5 reads Yellow and 0.2 reads Red.
        float clamped = FeedbackPolicy.Clamp(fraction, 0f, 1f, 0f);
        if (clamped <= red / 100f)
            return HealthBand.Red;
        if (clamped <= yellow / 100f)
            return HealthBand.Yellow;
        return HealthBand.Base;
    }

    // Non-positive and non-finite readings display as 0.
    internal static int DisplayValue(float value)
    {
        if (!KillPolicy.IsFinite(value) || value <= 0f)
            return 0;
        // The cap keeps the int cast in range and the readout width bounded.
        if (value >= 9999999f)
            return 9999999;
        // Halves round away from zero, so 12.5 shows as 13, not the banker's 12.
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    // Decimal number formatting is independent of the server language.
    internal static string Readout(float health, float maxHealth)
        => DisplayValue(health).ToString(CultureInfo.InvariantCulture)
           + " / " + DisplayValue(maxHealth).ToString(CultureInfo.InvariantCulture);

    // Single label string the host centres in the backing rect. A missing
    // authored name uses the shared "Unknown" fallback rather than a blank row.
    // Name and readout are separated by three spaces.
    internal static string Label(string name, float health, float maxHealth,
        bool showName, bool showNumbers)
    {
        string displayName = showName ? TrimName(name) : null;
        string readout = showNumbers ? Readout(health, maxHealth) : null;

        if (displayName == null && readout == null)
            return string.Empty;
        if (displayName == null)
            return readout;
        if (readout == null)
            return displayName;

        // Example: "Striker   150 / 200".
        return displayName + "   " + readout;
    }

    // Truncates a display name to maxChars characters including a
    // one-character ellipsis. Empty and whitespace-only names keep the
    // fallback.
    internal static string TrimName(string name)
        => TrimName(name, MaxLabelNameChars);

    internal static string TrimName(string name, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Unknown";

        string trimmed = name.Trim();
        // A maxChars below 1 acts as 1. With the default 28, a 30-character name keeps 27
        // characters plus the ellipsis.
        int limit = Math.Max(1, maxChars);
        if (trimmed.Length <= limit)
            return trimmed;
        if (limit == 1)
            return "…";

        return trimmed.Substring(0, limit - 1) + "…";
    }

    // ---- Weakspot part names -------------------------------------------

    internal static string HeadPartLabel(string language)
    {
        if (!KillPolicy.IsChinese(language))
            return "Head";

        return "头";
    }

    // Fallback wording for a debug name that matches no known body part.
    internal static string GenericWeakspotPart(string language)
    {
        if (!KillPolicy.IsChinese(language))
            return "Weakspot";

        return "弱点";
    }

    // Maps a hitbox debug name (for instance "Head", "Body_Back_Up")
    // to the common part the enemy tag shows. Case-insensitive substring
    // matching checks the head first, so a debug name carrying both "back"
    // and "head" reads as a head part. Unmatched names fall back to the
    // generic weakspot wording.
    internal static string PartLabel(string debugName, string language)
    {
        // A null name matches no token and gets the generic wording. The check order settles
        // overlaps: a name with both "back" and "arm" reads as Back.
        string value = debugName ?? string.Empty;
        if (ContainsAny(value, "head", "skull", "face", "cranial",
                "头", "頭"))
            return HeadPartLabel(language);

        if (ContainsAny(value, "back", "rear", "spine", "背"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Back";

            return "背部";
        }

        if (ContainsAny(value, "tail", "尾"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Tail";

            return "尾部";
        }

        if (ContainsAny(value, "tentacle", "触手"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Tentacle";

            return "触手";
        }

        if (ContainsAny(value, "arm", "hand", "臂", "手"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Arm";

            return "手臂";
        }

        if (ContainsAny(value, "leg", "foot", "腿", "足"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Leg";

            return "腿部";
        }

        if (ContainsAny(value, "spore", "孢"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Spore";

            return "孢子";
        }

        if (ContainsAny(value, "sac", "bladder", "pustule", "囊"))
        {
            if (!KillPolicy.IsChinese(language))
                return "Sac";

            return "囊体";
        }

        return GenericWeakspotPart(language);
    }

    // Bracketed tag for the floating header suffix: `WeakspotSuffix("Head")` is
    // "[Head]" and empty when the row is disabled or the part is blank.
    internal static string WeakspotSuffix(string part, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(part))
            return string.Empty;

        return "[" + part.Trim() + "]";
    }

    // Enemy weakspot tag with the multiplier attached:
    //   WeakspotMultiplierTag("Head", 30f, "En") -> "[Head 30×]"
    // Chinese drops the space between part and number. A blank part gives an
    // empty tag; a non-finite or negative multiplier shows as "?".
    internal static string WeakspotMultiplierTag(string part, float multiplier,
        string language)
    {
        if (string.IsNullOrWhiteSpace(part))
            return string.Empty;

        // "0.##" gives 30 -> "30", 1.5 -> "1.5" and 2.333 -> "2.33". The invariant culture keeps
        // the decimal point.
        string value = KillPolicy.IsFinite(multiplier) && multiplier >= 0f
            ? multiplier.ToString("0.##", CultureInfo.InvariantCulture)
            : "?";
        string separator = KillPolicy.IsChinese(language) ? string.Empty : " ";
        return "[" + part.Trim() + separator + value + "×]";
    }

    // Joins every known weakspot tag into one string. Identical tags collapse
    // into one while distinct tags stay separate, in first-seen order.
    // MaxWeakspotTags or more tags keep the first MaxWeakspotTags - 1 and
    // collapse the rest into "[+N]".
    internal static string WeakspotTags(
        IEnumerable<WeakspotPartMultiplier> parts,
        string language)
    {
        if (parts == null)
            return string.Empty;

        List<string> tags = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (WeakspotPartMultiplier part in parts)
        {
            string tag = WeakspotMultiplierTag(part.Part, part.Multiplier,
                language);
            // Blank tags are dropped and duplicates are removed before counting, so the +N only
            // counts distinct tags.
            if (tag.Length > 0 && seen.Add(tag))
                tags.Add(tag);
        }

        // Example: five distinct tags give the first three followed by "[+2]". Exactly four tags
        // give three followed by "[+1]".
        if (tags.Count < MaxWeakspotTags)
            return string.Concat(tags);

        List<string> collapsed = new List<string>(MaxWeakspotTags);
        for (int i = 0; i < MaxWeakspotTags - 1; i++)
            collapsed.Add(tags[i]);
        collapsed.Add("[+" + (tags.Count - (MaxWeakspotTags - 1))
            .ToString(CultureInfo.InvariantCulture) + "]");
        return string.Concat(collapsed);
    }

    // Glue-gun tag: the foam blobs needed, rounded up at CfoamUnitsPerBlob
    // units per blob. Tolerances at or above CfoamImmuneTolerance show as
    // immune; negative or non-finite ones give an empty tag.
    internal static string CfoamTag(float glueTolerance)
    {
        if (!KillPolicy.IsFinite(glueTolerance) || glueTolerance < 0f)
            return string.Empty;
        if (glueTolerance >= CfoamImmuneTolerance)
            return "[结沫*免疫]";

        // Example: a tolerance of 7 needs ceil(7 / 3) = 3 blobs, and a tolerance of 0 shows
        // "[结沫*0]".
        int blobs = (int)Math.Ceiling(glueTolerance / CfoamUnitsPerBlob);
        return "[结沫*" + blobs.ToString(CultureInfo.InvariantCulture) + "]";
    }

    // Weapon-aware source for the single-line enemy tag: while the glue gun
    // is wielded the cfoam tag replaces the weakspot tag; otherwise the
    // weakspot tag shows only when enabled.
    internal static string SelectEnemyTag(bool glueGunWielded,
        bool showWeakspotPart,
        string weakspotTag, string cfoamTag)
    {
        // The glue gun wins even when the weakspot row is disabled.
        if (glueGunWielded)
            return cfoamTag ?? string.Empty;
        if (!showWeakspotPart)
            return string.Empty;
        return weakspotTag ?? string.Empty;
    }

    private static bool ContainsAny(string value, string first, string second,
        string third, string fourth, string fifth, string sixth)
        => Contains(value, first) || Contains(value, second)
            || Contains(value, third) || Contains(value, fourth)
            || Contains(value, fifth) || Contains(value, sixth);

    private static bool ContainsAny(string value,
        string first, string second, string third, string fourth)
        => Contains(value, first) || Contains(value, second)
            || Contains(value, third) || Contains(value, fourth);

    private static bool ContainsAny(string value,
        string first, string second, string third)
        => Contains(value, first) || Contains(value, second)
            || Contains(value, third);

    private static bool ContainsAny(string value, string first, string second)
        => Contains(value, first) || Contains(value, second);

    private static bool Contains(string value, string token)
        => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    // Exactly RRGGBB or RRGGBBAA after trimming, with an optional leading '#';
    // '0x' and every other length fail with white outputs.
    internal static bool TryParseHexColor(string value,
        out float red, out float green, out float blue, out float alpha)
    {
        // The outputs are white before any early return, so every failure path leaves defined
        // values.
        red = green = blue = alpha = 1f;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string s = value.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal))
            s = s.Substring(1);
        if (s.Length != 6 && s.Length != 8)
            return false;

        byte r;
        byte g;
        byte b;
        // "0x" fails here because 'x' is not a hex digit, even when the total length is 8.
        if (!TryHexByte(s, 0, out r) || !TryHexByte(s, 2, out g) || !TryHexByte(s, 4, out b))
            return false;

        byte a = 255;
        if (s.Length == 8 && !TryHexByte(s, 6, out a))
            return false;

        red = r / 255f;
        green = g / 255f;
        blue = b / 255f;
        // Example: "#FF800080" gives 1, 0.502, 0 and 0.502.
        alpha = a / 255f;
        return true;
    }

    private static bool TryHexByte(string value, int offset, out byte result)
        => byte.TryParse(value.Substring(offset, 2), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out result);

    // The bar width floored to the label's needs, clamped to maxWidth.
    internal static float HeaderWidth(float barWidth, float nameWidth,
        float partWidth, float numberWidth, float padding, float spacing,
        float maxWidth)
    {
        // Spacing is only counted between pieces that are present. Non-positive widths add neither
        // width nor a gap.
        int gaps = (nameWidth > 0f ? 1 : 0) + (partWidth > 0f ? 1 : 0)
            + (numberWidth > 0f ? 1 : 0);
        // Example: name 100, part 40, number 60, spacing 4 and padding 6 give 200 + 2 x 4 + 12 =
        // 220. That overrides a 180 bar.
        float contentWidth = Math.Max(0f, nameWidth) + Math.Max(0f, partWidth)
            + Math.Max(0f, numberWidth) + Math.Max(0, gaps - 1)
            * Math.Max(0f, spacing) + Math.Max(0f, padding) * 2f;
        float fit = Math.Max(Math.Max(0f, barWidth), contentWidth);
        // A non-finite or non-positive maxWidth leaves the width uncapped.
        if (!KillPolicy.IsFinite(maxWidth) || maxWidth <= 0f)
            return fit;
        return Math.Min(fit, maxWidth);
    }

    // width(configured, screenHeight, screenWidth) = clamp(configured)
    // x clamp(screenHeight / 1080, 0.75, 1.6), then capped at
    // screenWidth x FillAlpha so no screen resolution produces an offscreen bar.
    internal static float ResolutionScale(int screenHeight)
        => FeedbackPolicy.Clamp(screenHeight / 1080f, 0.75f, 1.6f, 1f);

    internal static float Width(float configured, int screenHeight, int screenWidth)
    {
        float scaled = FeedbackPolicy.Clamp(configured, MinWidth, MaxWidth, DefaultWidth)
            * ResolutionScale(screenHeight);
        // FillAlpha (0.9) is reused as the width cap. For example, 420 at 2160 rows scales to 672,
        // and a 640-wide screen caps it to 576. A zero width skips the cap.
        float maximum = screenWidth > 0 ? screenWidth * FillAlpha : scaled;
        if (scaled > maximum)
            scaled = maximum;
        return scaled > 0f ? scaled : DefaultWidth;
    }

    internal static float Height(float configured, int screenHeight)
        => FeedbackPolicy.Clamp(configured, MinHeight, MaxHeight, DefaultHeight)
            * ResolutionScale(screenHeight);

    internal static float NumberSize(float configured, int screenHeight)
        => FeedbackPolicy.Clamp(configured, MinNumberSize, MaxNumberSize, DefaultNumberSize)
            * ResolutionScale(screenHeight);

    internal static float HeadOffset(float configured)
        => FeedbackPolicy.Clamp(configured, MinHeadOffsetMetres, MaxHeadOffsetMetres,
            DefaultHeadOffsetMetres);

    internal static float VerticalOffset(float configured)
        => FeedbackPolicy.Clamp(configured, MinVerticalOffset, MaxVerticalOffset,
            DefaultVerticalOffset);

    internal static float MaxDistance(float configured)
        => FeedbackPolicy.Clamp(configured, MinRange, MaxRange, DefaultMaxDistance);

    internal static float Opacity(float configured)
        => FeedbackPolicy.Clamp(configured, MinOpacity, MaxOpacity, DefaultOpacity);

    // Screen-mode vertical anchor: the configured fraction of the viewport,
    // 0 at the top edge. Non-finite or out-of-range fractions use the default.
    internal static float ScreenAnchorY(float fraction, int screenHeight)
        => FeedbackPolicy.Clamp(fraction, 0.05f, 0.95f, DefaultScreenAnchorFraction)
            * screenHeight;

    // Vertical anchor clamp between the configured minimum and maximum
    // viewport fractions; defaults are 10%..46%. A non-finite anchor takes the
    // minimum. A reversed band is swapped.
    internal static float AnchorY(float anchoredY, int screenHeight,
        float minFraction, float maxFraction)
    {
        // The minimum fraction is clamped to 0.02..0.9, reusing FillAlpha as the upper bound. With
        // the defaults on 1080 rows, the band is 108..496.8.
        float low = FeedbackPolicy.Clamp(minFraction, 0.02f, FillAlpha,
            DefaultMinScreenFraction) * screenHeight;
        float high = FeedbackPolicy.Clamp(maxFraction, 0.05f, 0.95f,
            DefaultMaxScreenFraction) * screenHeight;
        if (high < low)
        {
            float swap = low;
            low = high;
            high = swap;
        }

        float anchor = KillPolicy.IsFinite(anchoredY) ? anchoredY : low;
        if (anchor < low)
            return low;
        if (anchor > high)
            return high;
        return anchor;
    }

    // Horizontal clamp inside the viewport, leaving room for the floating
    // header or health number widened outward from the bar.
    internal static float AnchorX(float centredX, float barWidth, int screenWidth, int screenHeight)
    {
        if (screenWidth <= 0)
            return 0f;

        // The label room is the default number size, 12 px at 1080 rows. A 200 px bar then stays
        // between x = 112 and screenWidth - 112.
        float labelRoom = DefaultNumberSize * ResolutionScale(screenHeight);
        float half = barWidth * 0.5f;
        float min = half + labelRoom;
        float max = screenWidth - half - labelRoom;
        float x = KillPolicy.IsFinite(centredX) ? centredX : screenWidth * 0.5f;

        // A viewport narrower than the widened bar centres it rather than
        // pinning it to one edge.
        if (max < min)
            return screenWidth * 0.5f;
        if (x < min)
            return min;
        return x > max ? max : x;
    }

    // Linear ghost decay from `value` toward `floor` at GhostDecayPerSecond,
    // clamped at the floor. Zero and negative deltas move nothing.
    internal static float GhostDecay(float value, float floor, float deltaSeconds)
    {
        float bottom = KillPolicy.IsFinite(floor) ? floor : 0f;
        if (!KillPolicy.IsFinite(value))
            return bottom;
        if (!KillPolicy.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
            return value < bottom ? bottom : value;

        // Example: a value of 1 with a 0.1 s delta decays to 0.74.
        float decayed = value - GhostDecayPerSecond * deltaSeconds;
        return decayed < bottom ? bottom : decayed;
    }

    internal static float AlphaFor(bool visible, float sinceShown, float sinceLost)
    {
        if (visible)
        {
            if (!KillPolicy.IsFinite(sinceShown) || sinceShown <= 0f)
                return 0f;

            // Example: 0.05 s after showing, alpha is 0.5.
            float fadeIn = sinceShown / FadeInSeconds;
            return fadeIn >= 1f ? 1f : fadeIn;
        }

        if (!KillPolicy.IsFinite(sinceLost) || sinceLost < 0f)
            return 0f;
        // After loss: full alpha through 0.15 s, 0.5 at 0.25 s, and 0 from 0.35 s on.
        if (sinceLost <= HoldSeconds)
            return 1f;

        float fadeOut = (sinceLost - HoldSeconds) / FadeOutSeconds;
        return fadeOut >= 1f ? 0f : 1f - fadeOut;
    }

    // Seconds after which a target with no pending hit counts as lost: the
    // hold plus 0.2 s.
    internal static float DroppedLostSeconds => HoldSeconds + 0.2f;

    // Nothing is painted at (near-)zero alpha, or with neither a target nor
    // an anchor.
    internal static bool ShouldDraw(bool haveTarget, bool hasAnchor, float alpha)
        => alpha > 0.002f && (haveTarget || hasAnchor);

    // Position of internal tick `index` along the bar: equal segments, 0..1.
    internal static float TickFraction(int index, int count)
    {
        // -1 marks no tick. The bar ends and a single segment draw none. For example, index 1 of 4
        // sits at 0.25.
        if (count < 2 || index <= 0 || index >= count)
            return -1f;

        return (float)index / count;
    }

    // Distance gating against the clamped configured maximum distance.
    internal static bool ShouldShow(bool hasTarget, float distance, float maxDistance)
    {
        if (!hasTarget)
            return false;
        if (!KillPolicy.IsFinite(distance) || distance < 0f)
            return false;

        // A 0.01 m slack keeps a target at exactly the range visible. For example, 60.005 against
        // the default 60 still shows.
        return distance <= MaxDistance(maxDistance) + 0.01f;
    }

    // Any value but the exact "Screen" string selects head mode, case
    // insensitively - so a mistyped or stale "Head" still anchors to the enemy
    // rather than silently vanishing in screen mode.
    internal static bool IsHeadMode(string anchor)
        => !string.Equals(anchor, "Screen", StringComparison.OrdinalIgnoreCase);

    // Part-break tag foreground: pale mint ink #78dca0.
    internal static void StaggerInk(out float red, out float green, out float blue)
    {
        red = StaggerTextRed;
        green = StaggerTextGreen;
        blue = StaggerTextBlue;
    }

    // Micro, light and heavy hitreacts count as a limb-break hitreact.
    internal static bool LimbBreakIsHitreact(int hitreactOnLimbDestruction)
        => hitreactOnLimbDestruction == HitreactMicro || hitreactOnLimbDestruction == HitreactLight
            || hitreactOnLimbDestruction == HitreactHeavy;

    internal enum StaggerBodyGroup
    {
        Unknown = 0,
        Limbs = 1,
        Torso = 2,
    }

    internal static StaggerBodyGroup BodyGroup(int bodyPart)
    {
        switch (bodyPart)
        {
            case PartArmUpperRight:
            case PartArmLowerRight:
            case PartArmUpperLeft:
            case PartArmLowerLeft:
            case PartLegUpperRight:
            case PartLegLowerRight:
            case PartLegUpperLeft:
            case PartLegLowerLeft:
                return StaggerBodyGroup.Limbs;
            case PartChest:
            case PartStomach:
            case PartHips:
                return StaggerBodyGroup.Torso;
            default:
                // Head and Unspecified belong to neither group.
                return StaggerBodyGroup.Unknown;
        }
    }

    // Shortest "G" spelling that round-trips; non-finite or non-positive is
    // empty so callers can omit the token.
    internal static string ThresholdValue(float value)
    {
        if (!KillPolicy.IsFinite(value) || value <= 0f)
            return string.Empty;

        // A value that does not parse back to itself gives an empty token rather than a misleading
        // number. For example, 1.5 gives "1.5".
        string text = value.ToString("G", CultureInfo.InvariantCulture);
        if (text.Length == 0)
            return string.Empty;

        float roundTrip;
        if (!float.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out roundTrip) || roundTrip != value)
            return string.Empty;
        return text;
    }

    internal static bool IsUsableThreshold(float value)
        => KillPolicy.IsFinite(value) && value > 0f;

    internal readonly struct StaggerGroupValues
    {
        internal readonly bool HasValue;
        internal readonly float Max;

        internal StaggerGroupValues(bool hasValue, float max)
        {
            HasValue = hasValue;
            Max = max;
        }

        internal static StaggerGroupValues None
            => new StaggerGroupValues(false, 0f);
    }

    internal struct StaggerGroupBuilder
    {
        private bool _has;
        private float _max;

        /// <summary>
        /// Keeps the largest finite positive capacity. If nothing usable is added, Build returns
        /// None.
        /// </summary>
        internal void Add(float capacity)
        {
            if (!KillPolicy.IsFinite(capacity) || capacity <= 0f)
                return;
            if (!_has)
            {
                _has = true;
                _max = capacity;
            }
            else if (capacity > _max)
            {
                _max = capacity;
            }
        }

        internal StaggerGroupValues Build()
            => _has ? new StaggerGroupValues(true, _max)
                    : StaggerGroupValues.None;
    }

    internal static string GroupValue(StaggerGroupValues group)
    {
        if (!group.HasValue)
            return string.Empty;
        return ThresholdValue(group.Max);
    }

    // Bracketed limb, torso and normal-hitreact tokens; a group without a
    // usable value gives an empty token.
    internal static void StaggerTokens(StaggerValues values, string language,
        out string limbs, out string torso, out string normal)
    {
        bool cn = KillPolicy.IsChinese(language);
        string limbValue = GroupValue(values.Limbs);
        string torsoValue = GroupValue(values.Torso);
        string normalValue = values.HasNormal
            ? ThresholdValue(values.NormalThreshold) : string.Empty;
        // Example: a limb value of 150 gives "[Limb 150]" in English and "[四肢：150]" in Chinese.
        limbs = limbValue.Length == 0 ? string.Empty
            : (cn ? "[四肢：" + limbValue + "]" : "[Limb " + limbValue + "]");
        torso = torsoValue.Length == 0 ? string.Empty
            : (cn ? "[躯体：" + torsoValue + "]" : "[Torso " + torsoValue + "]");
        normal = normalValue.Length == 0 ? string.Empty
            : (cn ? "[普通(阈值)：" + normalValue + "]"
                  : "[Hitreact(max) " + normalValue + "]");
    }

    internal static int StaggerTokenCount(StaggerValues values)
        => (values.Limbs.HasValue ? 1 : 0)
            + (values.Torso.HasValue ? 1 : 0)
            + (values.HasNormal ? 1 : 0);

    internal static string StaggerLine(StaggerValues values, string language)
    {
        string limbs, torso, normal;
        StaggerTokens(values, language, out limbs, out torso, out normal);
        // The tokens are joined with no separator, since each one carries its own brackets.
        return limbs + torso + normal;
    }

    internal readonly struct StaggerValues
    {
        internal readonly StaggerGroupValues Limbs;
        internal readonly StaggerGroupValues Torso;
        internal readonly bool HasNormal;
        internal readonly float NormalThreshold;

        internal StaggerValues(StaggerGroupValues limbs,
            StaggerGroupValues torso, bool hasNormal, float normalThreshold)
        {
            Limbs = limbs;
            Torso = torso;
            HasNormal = hasNormal;
            NormalThreshold = normalThreshold;
        }

        internal static StaggerValues None
            => new StaggerValues(StaggerGroupValues.None,
                StaggerGroupValues.None, false, 0f);
    }

    // Origin X for a text rect under left, centre or right alignment; unknown
    // alignments take Left. Non-finite or negative widths and paddings count
    // as zero.
    internal static float TextOriginX(float rectX, float rectWidth,
        float contentWidth, float paddingLeft, float paddingRight,
        float contentOffsetX, int alignment)
    {
        if (!KillPolicy.IsFinite(rectX))
            rectX = 0f;
        if (!KillPolicy.IsFinite(rectWidth) || rectWidth < 0f)
            rectWidth = 0f;
        if (!KillPolicy.IsFinite(contentWidth) || contentWidth < 0f)
            contentWidth = 0f;
        float padLeft = KillPolicy.IsFinite(paddingLeft) && paddingLeft > 0f
            ? paddingLeft : 0f;
        float padRight = KillPolicy.IsFinite(paddingRight) && paddingRight > 0f
            ? paddingRight : 0f;
        float offset = KillPolicy.IsFinite(contentOffsetX) ? contentOffsetX : 0f;

        float inner = rectWidth - padLeft - padRight;
        if (inner < 0f)
            inner = 0f;
        float leftEdge = rectX + padLeft + offset;

        if (alignment == TextAlignCenter)
            return leftEdge + System.Math.Max(0f, (inner - contentWidth) * 0.5f);
        if (alignment == TextAlignRight)
            return leftEdge + inner - contentWidth;
        return leftEdge;
    }

    // Font pixels for the stagger row: the rounded scaled number size, never
    // below StaggerMinFontPixels.
    internal static int StaggerFontPixels(float configured, int screenHeight)
    {
        int number = (int)System.Math.Round(
            NumberSize(configured, screenHeight), System.MidpointRounding.AwayFromZero);
        int staggerFloor = StaggerMinFontPixels(screenHeight);
        // Examples: at 720 rows a configured 12 gives 9, above the floor of 7. A configured 8
        // gives 6 and is raised to 7.
        return number >= staggerFloor ? number : staggerFloor;
    }

    // Lowest readable floor for the stagger row.
    internal static int StaggerMinFontPixels(int screenHeight)
        => System.Math.Max(7, (int)System.Math.Round(
            8f * ResolutionScale(screenHeight), System.MidpointRounding.AwayFromZero));

    // Left/right safety margin for the stagger row, in pixels.
    internal static float StaggerRowMargin(int screenHeight)
        => 6f * ResolutionScale(screenHeight);

    // Horizontal budget available to a row whose anchored left edge is `left`.
    // Clamps the left edge against the configured margin so a left-anchored
    // row (x=0..) gets the same safety inset as a centred one. A screenWidth
    // of zero means "no screen yet" and gives no width, like the AnchorX
    // zero-width guard.
    internal static float StaggerAvailableWidth(float left, int screenWidth, int screenHeight)
    {
        if (screenWidth <= 0)
            return 0f;
        float margin = StaggerRowMargin(screenHeight);
        float desiredLeft = KillPolicy.IsFinite(left) ? System.Math.Max(left, margin) : margin;
        // Example: a 1920 x 1080 screen has a 6 px margin, so a left edge of 0 gets 1920 - 6 - 6 =
        // 1908.
        return System.Math.Max(0f, screenWidth - margin - desiredLeft);
    }

    // Effective number of display rows for the given measured widths.
    // 3 tokens  -> 1 if they all fit inside `available`, else 2 if the first
    //              line's width and the widest single-token width both fit,
    //              else 3 (overflow accepted, no further wrapping).
    // 2 tokens  -> 1 if they all fit, else 2.
    // 1 token   -> always 1.
    // 0 tokens  -> 0.
    // Callers pass measured widths rather than raw character counts so font
    // size and language stay in the estimate.
    internal static int StaggerRows(float available, float fullWidth,
        float firstLineWidth, float widestTokenWidth, int tokens)
    {
        // The token count is clamped to 0..MaxStaggerTokens. An unusable budget then gives one row
        // per token.
        int safeTokens = tokens < 0 ? 0
            : tokens > MaxStaggerTokens ? MaxStaggerTokens : tokens;
        if (safeTokens <= 1)
            return safeTokens;
        if (!KillPolicy.IsFinite(available) || available <= 0f)
            return safeTokens;
        if (KillPolicy.IsFinite(fullWidth) && fullWidth <= available)
            return 1;
        if (safeTokens == 2)
            return 2;
        if (KillPolicy.IsFinite(firstLineWidth)
            && firstLineWidth <= available
            && KillPolicy.IsFinite(widestTokenWidth)
            && widestTokenWidth <= available)
            return 2;
        return safeTokens;
    }

    // Clamps a row's left edge inside the screen with the shared margin.
    internal static float StaggerRowLeft(float desiredLeft, float width,
        int screenWidth, int screenHeight)
    {
        float margin = StaggerRowMargin(screenHeight);
        float rowWidth = KillPolicy.IsFinite(width) && width > 0f ? width : 0f;
        // Example: 1920 wide with a 300 px row gives maxLeft 1614. A row too wide for the screen
        // pins to the margin.
        float maxLeft = screenWidth - margin - rowWidth;
        if (maxLeft < margin)
            return margin;
        float left = KillPolicy.IsFinite(desiredLeft) ? desiredLeft : margin;
        if (left < margin)
            return margin;
        return left > maxLeft ? maxLeft : left;
    }

    // Gap between the bar and the top stagger row, scaled with the rest of
    // the UI.
    internal static float StaggerRowY(float barBottom, int screenHeight)
        => barBottom + 2f * ResolutionScale(screenHeight);
}
