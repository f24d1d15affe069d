/*
 * Resolves the kill feed's two overlay switches, a head icon and a card, from a small INI file,
 * and migrates the older Display and ViewMode keys into them. It also positions the head icon so
 * it avoids the screen boxes of enemies. Config flows from KillViewConfigFile.Read or Parse into
 * ResolveSwitches, which returns a KillViewSwitches. KillViewConfigApply.Apply then pushes the
 * values that resolution flagged for writing through caller-supplied setters. On the placement
 * side, ProjectBox turns projected points into ScreenBoxes, TryAppendCandidate fills an occluder
 * buffer, and ResolvePlacement lifts or hides the icon, reporting an IconPlacement. Apart from
 * reading the file, the helpers keep no state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SelroTra.GTFOKillFeed
{
    internal static class KillViewConfigApply
    {
        /// <summary>
        /// Calls each setter only when its Write flag is set and the callback is non-null. Returns
        /// true when at least one setter was called, and false for an all-false view or null
        /// callbacks.
        /// </summary>
        internal static bool Apply(KillViewSwitches view, Action<bool> setHead, Action<bool> setCard, Action<string> setMode)
        {
            bool changed = false;
            if (view.WriteHead && setHead != null) { setHead(view.HeadEnabled); changed = true; }
            if (view.WriteCard && setCard != null) { setCard(view.CardEnabled); changed = true; }
            if (view.WriteMode && setMode != null) { setMode(view.ModeToken); changed = true; }
            return changed;
        }
    }

    /// <summary>
    /// Pure config resolution for the two optional overlays. HeadEnabled and CardEnabled are independent,
    /// and zero, one, or two overlays may be active. The retired ViewMode/Display pair is accepted as migration
    /// input when the new switches are absent or match the legacy exclusive state; otherwise explicit booleans win.
    /// </summary>
    internal readonly struct KillViewSwitches
    {
        internal readonly bool HeadEnabled;
        internal readonly bool CardEnabled;
        /// <summary>
        /// Records where each enabled value came from. DefaultMalformed means the key was present
        /// but did not parse, and no legacy Display value was present to fall back on.
        /// </summary>
        internal readonly SwitchOrigin HeadOrigin;
        internal readonly SwitchOrigin CardOrigin;
        internal readonly bool HeadKeyPresent;
        internal readonly bool CardKeyPresent;
        internal readonly bool LegacyKeyPresent;
        internal readonly ViewMode Mode;
        internal readonly KillDisplayLegacy LegacyKind;
        /// <summary>
        /// This is the ViewMode value that resolution settled on: either "Explicit" or a
        /// LegacyToken such as "Legacy:Card".
        /// </summary>
        internal readonly string ModeToken;
        /// <summary>
        /// Each Write flag tells Apply whether to store the matching value. Explicit resolution
        /// writes a switch only when its key is absent, whereas legacy resolution also rewrites a
        /// switch that is malformed or disagrees.
        /// </summary>
        internal readonly bool WriteHead;
        internal readonly bool WriteCard;
        internal readonly bool WriteMode;

        internal KillViewSwitches(bool headEnabled, bool cardEnabled, SwitchOrigin headOrigin, SwitchOrigin cardOrigin,
            bool headKeyPresent, bool cardKeyPresent, bool legacyKeyPresent, ViewMode mode, KillDisplayLegacy legacyKind,
            string modeToken, bool writeHead, bool writeCard, bool writeMode)
        {
            HeadEnabled = headEnabled; CardEnabled = cardEnabled; HeadOrigin = headOrigin; CardOrigin = cardOrigin;
            HeadKeyPresent = headKeyPresent; CardKeyPresent = cardKeyPresent; LegacyKeyPresent = legacyKeyPresent;
            Mode = mode; LegacyKind = legacyKind; ModeToken = modeToken;
            WriteHead = writeHead; WriteCard = writeCard; WriteMode = writeMode;
        }
    }

    /// <summary>
    /// Tiny INI reader for bootstrap config. Section names and keys are case-insensitive.
    /// </summary>
    internal sealed class KillViewConfigFile
    {
        /// <summary>
        /// Sections and keys share one flat map keyed by Compose. The case-insensitive comparer
        /// applies to the whole composite key, so "[card] enabled" and "[Card] Enabled" collide,
        /// and the later line wins.
        /// </summary>
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Instances come only from Read and Parse, so an empty file is the sole "nothing
        /// configured" value.
        /// </summary>
        private KillViewConfigFile() { }
        internal int Count => _values.Count;

        internal static KillViewConfigFile Read(string path)
        {
            // A blank path, a missing file or any read or parse exception all yield an empty file.
            // ResolveSwitches then finds no keys and falls back to its defaults.
            try { return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? new KillViewConfigFile() : Parse(File.ReadAllText(path)); }
            catch (Exception) { return new KillViewConfigFile(); }
        }

        internal static KillViewConfigFile Parse(string text)
        {
            KillViewConfigFile file = new KillViewConfigFile();
            if (text == null) return file;
            // Strips a leading byte-order mark; otherwise it would stick to the first section
            // header or key and break its match.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            string section = string.Empty;
            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF files.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; ++i)
            {
                string trimmed = lines[i].TrimEnd('\r').Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';') continue;
                if (trimmed[0] == '[')
                {
                    // "[Icon] junk" takes the section "Icon" and drops the rest of the line. A
                    // header with no ']' resets to the empty section, which is also where keys
                    // placed before any header live.
                    int end = trimmed.IndexOf(']');
                    section = end > 0 ? trimmed.Substring(1, end - 1).Trim() : string.Empty;
                    continue;
                }
                int split = trimmed.IndexOf('=');
                // Lines with no '=' or starting with '=' are skipped. Only the first '=' splits,
                // so "Mode = a=b" stores key "Mode" with value "a=b".
                if (split <= 0) continue;
                string key = trimmed.Substring(0, split).Trim();
                if (key.Length == 0) continue;
                file._values[Compose(section, key)] = trimmed.Substring(split + 1).Trim();
            }
            return file;
        }

        internal bool Has(string section, string key) => _values.ContainsKey(Compose(section, key));
        /// <summary>
        /// Returns null for an absent key, but "" for a key written as "Display=". Callers use Has
        /// to tell the two apart.
        /// </summary>
        internal string Raw(string section, string key)
        {
            string value;
            return _values.TryGetValue(Compose(section, key), out value) ? value : null;
        }
        /// <summary>
        /// The control-character separator keeps section "a" with key "bc" distinct from section
        /// "ab" with key "c". A null section or key counts as empty.
        /// </summary>
        private static string Compose(string section, string key) => (section ?? string.Empty) + "\u0001" + (key ?? string.Empty);
    }

    internal readonly struct ScreenBox
    {
        internal readonly float Left;
        internal readonly float Top;
        internal readonly float Right;
        internal readonly float Bottom;
        internal ScreenBox(float left, float top, float right, float bottom)
        { Left = left; Top = top; Right = right; Bottom = bottom; }

        /// <summary>
        /// Every edge must be finite, and width and height must be strictly positive, so zero-size
        /// boxes are unusable. Y grows downward, meaning a smaller Top is higher on screen.
        /// </summary>
        internal bool IsUsable => KillViewPolicy.IsFinite(Left) && KillViewPolicy.IsFinite(Top) &&
            KillViewPolicy.IsFinite(Right) && KillViewPolicy.IsFinite(Bottom) && Right > Left && Bottom > Top;
        internal float Width => Right - Left;
        internal float Height => Bottom - Top;
        internal float CentreX => (Left + Right) * 0.5f;
    }

    /// <summary>
    /// LiftPx is how far above the original top the icon moved, or how far it would have needed to
    /// move when hidden for lack of room. Occluders sums the overlaps found across all avoidance
    /// passes.
    /// </summary>
    internal readonly struct IconPlacement
    {
        internal readonly float Top;
        internal readonly bool Hidden;
        internal readonly float LiftPx;
        internal readonly int Occluders;
        internal readonly PlacementReason Reason;
        internal IconPlacement(float top, bool hidden, float liftPx, int occluders, PlacementReason reason)
        { Top = top; Hidden = hidden; LiftPx = liftPx; Occluders = occluders; Reason = reason; }
    }

    internal static class KillViewPolicy
    {
        /// <summary>
        /// With no relevant keys at all, the card is shown and the head icon is not.
        /// </summary>
        internal const bool DefaultHeadEnabled = false;
        internal const bool DefaultCardEnabled = true;
        internal const float DefaultOpacity = 0.50f;
        internal const float MinOpacity = 0f;
        internal const float MaxOpacity = 1f;
        /// <summary>
        /// This is the vertical gap left between a lifted icon's bottom edge and the top of the
        /// occluder it cleared.
        /// </summary>
        internal const float AvoidanceMarginPixels = 2f;
        internal const string SectionCard = "Card";
        internal const string SectionIcon = "KillIcon";
        internal const string KeyCardEnabled = "Enabled";
        internal const string KeyHeadEnabled = "HeadEnabled";
        internal const string KeyHeadOpacity = "Opacity";
        internal const string KeyLegacyDisplay = "Display";
        internal const string KeyViewMode = "ViewMode";
        internal const string ModeExplicit = "Explicit";
        internal const string ModeLegacyPrefix = "Legacy:";
        internal const int MaxAvoidanceIterations = 4;

        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static float Opacity(float configured)
        {
            // NaN or infinity falls back to 0.5; finite values are clamped, so 1.7 becomes 1 and
            // -0.2 becomes 0.
            if (!IsFinite(configured)) return DefaultOpacity;
            return Math.Max(MinOpacity, Math.Min(MaxOpacity, configured));
        }
        internal static float CompositeAlpha(float lifecycleAlpha, float configuredOpacity)
        {
            // A non-finite lifecycle alpha counts as fully transparent rather than defaulting. For
            // example, a lifecycle alpha of 0.8 with a configured opacity of 0.5 gives 0.4.
            float gameplayAlpha = IsFinite(lifecycleAlpha)
                ? Math.Max(MinOpacity, Math.Min(MaxOpacity, lifecycleAlpha))
                : MinOpacity;
            return gameplayAlpha * Opacity(configuredOpacity);
        }
        internal static bool HeadVisible(bool headEnabled, bool gameVisible, bool cameraReady) => headEnabled & gameVisible & cameraReady;
        internal static bool CardVisible(bool cardEnabled, bool gameVisible) => cardEnabled & gameVisible;

        /// <summary>
        /// Only "Card" or "Cards", case-insensitive and trimmed, selects Card. Null, blank or any
        /// other text reads as Head.
        /// </summary>
        internal static KillDisplayLegacy ParseLegacyDisplay(string raw)
        {
            if (!string.IsNullOrWhiteSpace(raw))
            {
                string trimmed = raw.Trim();
                if (string.Equals(trimmed, SectionCard, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmed, "Cards", StringComparison.OrdinalIgnoreCase))
                    return KillDisplayLegacy.Card;
            }
            return KillDisplayLegacy.Head;
        }

        internal static bool TryParseBool(string raw, out bool value)
        {
            value = false;
            if (raw == null) return false;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return false;
            // bool.TryParse accepts only "true" or "false" in any case, so "1" or "yes" is treated
            // as malformed.
            return bool.TryParse(trimmed, out value);
        }

        /// <summary>
        /// "Explicit" gives Explicit. "Legacy:Head", "Legacy:Card" and "Legacy:Cards", with spaces
        /// allowed after the colon, give Legacy and set synced. Anything else, including a bare
        /// "Legacy:", gives Unknown with synced left at Head.
        /// </summary>
        internal static ViewMode ParseMode(string raw, out KillDisplayLegacy synced)
        {
            synced = KillDisplayLegacy.Head;
            if (string.IsNullOrWhiteSpace(raw)) return ViewMode.Unknown;
            string trimmed = raw.Trim();
            if (string.Equals(trimmed, ModeExplicit, StringComparison.OrdinalIgnoreCase)) return ViewMode.Explicit;
            if (trimmed.StartsWith(ModeLegacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string kind = trimmed.Substring(ModeLegacyPrefix.Length).Trim();
                if (string.Equals(kind, "Head", StringComparison.OrdinalIgnoreCase)) { synced = KillDisplayLegacy.Head; return ViewMode.Legacy; }
                if (string.Equals(kind, SectionCard, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kind, "Cards", StringComparison.OrdinalIgnoreCase)) { synced = KillDisplayLegacy.Card; return ViewMode.Legacy; }
            }
            return ViewMode.Unknown;
        }

        /// <summary>
        /// Reading accepts "Cards", but only "Legacy:Card" or "Legacy:Head" is ever written back.
        /// </summary>
        internal static string LegacyToken(KillDisplayLegacy kind) => ModeLegacyPrefix + (kind == KillDisplayLegacy.Card ? SectionCard : "Head");

        /// <summary>
        /// Each switch uses its parsed value when valid. Otherwise it takes fallbackKind when a
        /// legacy value is present, and the default when not. For example, HeadEnabled=maybe with
        /// no Display gives head off, origin DefaultMalformed and WriteHead false, so the bad text
        /// stays in the file.
        /// </summary>
        private static KillViewSwitches ExplicitResult(bool headPresent, bool headValid, bool headRaw,
            bool cardPresent, bool cardValid, bool cardRaw, bool legacyPresent, KillDisplayLegacy fallbackKind,
            KillDisplayLegacy legacyKind, bool modePresent, string modeRaw)
        {
            bool fallbackHead = fallbackKind == KillDisplayLegacy.Head;
            bool fallbackCard = fallbackKind == KillDisplayLegacy.Card;
            bool head = headValid ? headRaw : (legacyPresent ? fallbackHead : DefaultHeadEnabled);
            bool card = cardValid ? cardRaw : (legacyPresent ? fallbackCard : DefaultCardEnabled);
            SwitchOrigin headOrigin = headValid ? SwitchOrigin.Configured : headPresent ? (legacyPresent ? SwitchOrigin.Legacy : SwitchOrigin.DefaultMalformed)
                : (legacyPresent ? SwitchOrigin.Legacy : SwitchOrigin.Default);
            SwitchOrigin cardOrigin = cardValid ? SwitchOrigin.Configured : cardPresent ? (legacyPresent ? SwitchOrigin.Legacy : SwitchOrigin.DefaultMalformed)
                : (legacyPresent ? SwitchOrigin.Legacy : SwitchOrigin.Default);
            // The mode is rewritten unless it already reads "Explicit" after trimming, in any
            // case.
            bool write = !modePresent || !string.Equals(modeRaw == null ? null : modeRaw.Trim(), ModeExplicit, StringComparison.OrdinalIgnoreCase);
            return new KillViewSwitches(head, card, headOrigin, cardOrigin, headPresent, cardPresent, legacyPresent,
                ViewMode.Explicit, legacyKind, ModeExplicit, !headPresent, !cardPresent, write);
        }

        /// <summary>
        /// The legacy kind turns on exactly one overlay. A switch is rewritten when absent,
        /// malformed or out of step with that kind, and both origins are reported as Legacy.
        /// </summary>
        private static KillViewSwitches LegacyResult(KillDisplayLegacy legacyKind, bool headPresent, bool headValid, bool headRaw,
            bool cardPresent, bool cardValid, bool cardRaw, bool modePresent, string modeRaw)
        {
            bool head = legacyKind == KillDisplayLegacy.Head;
            bool card = legacyKind == KillDisplayLegacy.Card;
            bool writeHead = !headPresent || !headValid || headRaw != head;
            bool writeCard = !cardPresent || !cardValid || cardRaw != card;
            string token = LegacyToken(legacyKind);
            bool writeMode = !modePresent || !string.Equals(modeRaw == null ? null : modeRaw.Trim(), token, StringComparison.OrdinalIgnoreCase);
            return new KillViewSwitches(head, card, SwitchOrigin.Legacy, SwitchOrigin.Legacy, headPresent, cardPresent, true,
                ViewMode.Legacy, legacyKind, token, writeHead, writeCard, writeMode);
        }

        internal static KillViewSwitches ResolveSwitches(KillViewConfigFile file)
        {
            // A present Display key counts as legacy input even when blank; a blank value parses
            // as Head.
            bool legacyPresent = file != null && file.Has(SectionIcon, KeyLegacyDisplay);
            KillDisplayLegacy legacyKind = legacyPresent
                ? ParseLegacyDisplay(file.Raw(SectionIcon, KeyLegacyDisplay)) : KillDisplayLegacy.Head;
            bool legacyHead = legacyKind == KillDisplayLegacy.Head;
            bool legacyCard = legacyKind == KillDisplayLegacy.Card;

            bool headPresent = file != null && file.Has(SectionIcon, KeyHeadEnabled);
            bool cardPresent = file != null && file.Has(SectionCard, KeyCardEnabled);
            bool headRaw = DefaultHeadEnabled;
            bool cardRaw = false;
            bool headValid = headPresent && TryParseBool(file.Raw(SectionIcon, KeyHeadEnabled), out headRaw);
            bool cardValid = cardPresent && TryParseBool(file.Raw(SectionCard, KeyCardEnabled), out cardRaw);

            bool modePresent = file != null && file.Has(SectionIcon, KeyViewMode);
            string modeRaw = modePresent ? file.Raw(SectionIcon, KeyViewMode) : null;
            KillDisplayLegacy modeSynced;
            // The ViewMode token sets precedence. A legacy token is checked against the switches,
            // "Explicit" trusts them, and an unknown or absent token defers to whether Display
            // exists.
            ViewMode mode = ParseMode(modeRaw, out modeSynced);

            // With a legacy mode token, every present switch must parse and agree with the token's
            // kind. ViewMode=Legacy:Card with HeadEnabled=true fails this check; the explicit
            // result keeps head on and fills the absent card from Card, so both overlays show.
            // Without a Display value (no key, or the blank one Bind writes) the token's own kind is
            // the legacy state.
            if (mode == ViewMode.Legacy)
            {
                bool modeHead = modeSynced == KillDisplayLegacy.Head;
                bool headCoherent = !headPresent || (headValid && headRaw == modeHead);
                bool cardCoherent = !cardPresent || (cardValid && cardRaw == !modeHead);
                return headCoherent && cardCoherent
                    ? LegacyResult(string.IsNullOrWhiteSpace(file.Raw(SectionIcon, KeyLegacyDisplay)) ? modeSynced : legacyKind, headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, modePresent, modeRaw)
                    : ExplicitResult(headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, true, modeSynced, legacyKind, modePresent, modeRaw);
            }

            // Explicit mode trusts the switches, and Display only fills in a switch that is absent
            // or malformed.
            if (mode == ViewMode.Explicit)
                return ExplicitResult(headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, legacyPresent, legacyKind, legacyKind, modePresent, modeRaw);

            // With no Display key and no recognised mode, unset switches fall back to the defaults
            // rather than to legacy values.
            if (!legacyPresent)
                return ExplicitResult(headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, false,
                    KillDisplayLegacy.Head, legacyKind, modePresent, modeRaw);

            // Display is present but the mode is unknown. The state stays legacy only when both
            // switch keys are absent, or both parse and exactly mirror Display. Display=Head with
            // HeadEnabled=true and Enabled=false stays legacy, whereas Enabled=true goes explicit
            // and shows both overlays.
            bool allBootstrapKeysAbsent = !headPresent && !cardPresent;
            bool allValid = headPresent && cardPresent && headValid && cardValid;
            bool mirrorsLegacy = allValid && headRaw == legacyHead && cardRaw == legacyCard;
            return allBootstrapKeysAbsent || mirrorsLegacy
                ? LegacyResult(legacyKind, headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, modePresent, modeRaw)
                : ExplicitResult(headPresent, headValid, headRaw, cardPresent, cardValid, cardRaw, legacyPresent,
                    legacyKind, legacyKind, modePresent, modeRaw);
        }

        /// <summary>
        /// Strict comparisons mean boxes that only share an edge do not overlap, and an unusable
        /// box never overlaps anything.
        /// </summary>
        internal static bool Overlaps(ScreenBox left, ScreenBox right)
        {
            if (!left.IsUsable || !right.IsUsable) return false;
            return left.Left < right.Right && right.Left < left.Right &&
                left.Top < right.Bottom && right.Top < left.Bottom;
        }

        /// <summary>Encodes enemy-type filtering at the producer boundary. Player/ally proxies
        /// are not candidates no matter how close or high they float.</summary>
        internal static bool ShouldConsiderCandidate(bool isEnemy, bool hasUsableBounds)
            => isEnemy && hasUsableBounds;

        /// <summary>Appends only an enemy candidate with usable bounds. Returns false when the
        /// buffer is missing or full.</summary>
        internal static bool TryAppendCandidate(ScreenBox[] into, ref int count, bool isEnemy, ScreenBox box)
        {
            // A filtered-out candidate leaves count unchanged and still returns true, so false
            // means only a buffer problem.
            if (!ShouldConsiderCandidate(isEnemy, box.IsUsable)) return true;
            if (into == null || count < 0 || count >= into.Length) return false;
            into[count++] = box;
            return true;
        }

        /// <summary>
        /// Finds the smallest Top among the boxes that overlap the icon, which is the highest on
        /// screen. count is clamped to the array length.
        /// </summary>
        private static bool TryHighestOverlap(ScreenBox icon, ScreenBox[] occluders, int count,
            out float highestTop, out int relevant)
        {
            highestTop = float.PositiveInfinity;
            relevant = 0;
            if (occluders == null || count <= 0) return false;
            int limit = Math.Min(count, occluders.Length);
            for (int i = 0; i < limit; ++i)
            {
                ScreenBox box = occluders[i];
                if (!Overlaps(icon, box)) continue;
                ++relevant;
                if (box.Top < highestTop) highestTop = box.Top;
            }
            return relevant > 0;
        }

        internal static IconPlacement ResolvePlacement(ScreenBox icon, ScreenBox[] occluders, int count,
            float screenTop, float screenHeight)
        {
            // An unusable icon or a non-positive or non-finite screen height hides the icon
            // without attempting any avoidance.
            if (!icon.IsUsable) return new IconPlacement(icon.Top, true, 0f, 0, PlacementReason.HiddenInvalidIcon);
            if (!IsFinite(screenHeight) || screenHeight <= 0f) return new IconPlacement(icon.Top, true, 0f, 0, PlacementReason.HiddenInvalidIcon);
            // A non-finite screen top falls back to 0, which becomes the lowest Top a lifted icon
            // may reach.
            float top = IsFinite(screenTop) ? screenTop : 0f;
            ScreenBox candidate = icon;
            int totalRelevant = 0;
            // A replacement position may overlap a second proxy; retry a small bounded number
            // of times. The cap turns pathological churn into an explicit hide, never an unbounded loop.
            for (int iteration = 0; iteration <= MaxAvoidanceIterations; ++iteration)
            {
                float highest;
                int relevant;
                if (!TryHighestOverlap(candidate, occluders, count, out highest, out relevant))
                {
                    bool lifted = candidate.Top < icon.Top;
                    // Worked example: the icon spans 100 to 120 and an occluder starts at 110. The
                    // icon is placed at 110 - 2 - 20 = 88, spanning 88 to 108, which no longer
                    // overlaps. The result is Lifted with LiftPx 12.
                    return new IconPlacement(candidate.Top, false, icon.Top - candidate.Top, totalRelevant, lifted ? PlacementReason.Lifted : PlacementReason.Clear);
                }
                if (iteration == MaxAvoidanceIterations)
                    return new IconPlacement(icon.Top, true, 0f, totalRelevant, PlacementReason.HiddenUnstable);
                totalRelevant += relevant;
                // The lifted icon sits just above the highest overlapping occluder and keeps its
                // height, so each pass can only move it upward.
                float placedTop = highest - AvoidanceMarginPixels - candidate.Height;
                if (!IsFinite(placedTop)) return new IconPlacement(icon.Top, true, 0f, totalRelevant, PlacementReason.HiddenInvalidIcon);
                if (placedTop < top)
                    return new IconPlacement(icon.Top, true, icon.Top - placedTop, totalRelevant, PlacementReason.HiddenNoRoom);
                candidate = new ScreenBox(candidate.Left, placedTop, candidate.Right, placedTop + candidate.Height);
            }
            return new IconPlacement(icon.Top, true, 0f, totalRelevant, PlacementReason.HiddenUnstable);
        }

        /// <summary>Builds a screen box from projected points. Points at or behind the near clip
        /// are skipped before screen clamping, so they cannot invent an edge.</summary>
        internal static bool ProjectBox(float[] xs, float[] ys, float[] zs, int count, float nearClip,
            float screenWidth, float screenHeight, out ScreenBox box)
        {
            // Takes parallel coordinate arrays and reads only up to the shortest of the three
            // arrays and count.
            box = default(ScreenBox);
            if (xs == null || ys == null || zs == null) return false;
            if (!IsFinite(screenWidth) || !IsFinite(screenHeight) || screenWidth <= 0f || screenHeight <= 0f) return false;
            // A non-finite or non-positive near clip becomes 0, so at minimum only points with
            // positive depth contribute.
            float clip = IsFinite(nearClip) && nearClip > 0f ? nearClip : 0f;
            int limit = Math.Min(count, Math.Min(xs.Length, Math.Min(ys.Length, zs.Length)));
            float left = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            int contributed = 0;
            for (int i = 0; i < limit; ++i)
            {
                float depth = zs[i];
                if (!IsFinite(depth) || depth <= clip) continue;
                float x = xs[i];
                float y = ys[i];
                if (!IsFinite(x) || !IsFinite(y)) continue;
                ++contributed;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            if (contributed == 0) return false;
            // Edges are clamped only after min and max are taken. Points all off one side collapse
            // to a single edge: x values of 1930 and 2000 on a 1920-wide screen both become 1920,
            // and the method returns false.
            left = Math.Max(0f, Math.Min(screenWidth, left));
            right = Math.Max(0f, Math.Min(screenWidth, right));
            minY = Math.Max(0f, Math.Min(screenHeight, minY));
            maxY = Math.Max(0f, Math.Min(screenHeight, maxY));
            if (right <= left || maxY <= minY) return false;
            box = new ScreenBox(left, minY, right, maxY); return true;
        }
    }

    internal enum KillDisplayLegacy { Head, Card }

    internal enum ViewMode { Unknown, Explicit, Legacy }

    internal enum SwitchOrigin { Default, Configured, Legacy, DefaultMalformed }

    internal enum PlacementReason { Clear, Lifted, HiddenInvalidIcon, HiddenNoRoom, HiddenUnstable }
}
