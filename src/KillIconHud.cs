/*
 * Keeps a bounded queue of kill icons, each frozen at a world point when the kill is credited, and
 * paints them near the head on every IMGUI pass. Add and AddPreview both go through Push, which
 * takes a fresh token from the queue. Tick reloads the three tier textures and ages slots out by
 * lifetime. Draw collects enemy occluder boxes once per pass, then projects, fades, places and
 * paints each real slot and then each preview slot. A list of hidden tokens, reset at the start of
 * every Draw, lets IsPresenting report an icon as absent when the latest pass hid it behind a
 * body.
 */
using System;
using System.IO;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    // Head-anchored kill icons. A normal kill uses the light tier icon, an
    // elite uses the medium tier icon and a boss uses the heavy tier icon.
    // Flying kills add a small flight badge (wings for a flyer, a plate for
    // an armoured flyer); the badge never tints the tier icons.
    // The world anchor is frozen at credit time and projected every frame.
    // Heads that are behind the camera or outside the screen are skipped
    // outright. A visible head is checked against the captured enemy
    // colliders; the icon is hidden when the occluder scan is incomplete or
    // no placement is free.
    internal static class KillIconHud
    {
        /// <summary>
        /// Holds both real and preview slots and is sized to the hard ceiling of 12; Push passes
        /// the configured limit separately on each real push.
        /// </summary>
        private static readonly KillIconQueue Queue =
            new KillIconQueue(KillIconPolicy.MaxIconsCeiling);
        /// <summary>
        /// Texture store keyed by tier icon key and fed with file paths; TickIcons polls it on
        /// every Tick and copies the results into _light, _medium and _heavy.
        /// </summary>
        private static readonly IconTextureCache Icons = new IconTextureCache();
        /// <summary>
        /// Wings and plates each have their own cache, and ColorFor resolves each one from its own
        /// config string with its own fallback colour.
        /// </summary>
        private static readonly HexColorCache WingColor = new HexColorCache();
        private static readonly HexColorCache PlateColor = new HexColorCache();
        /// <summary>
        /// Scratch array that KillIconOccluders.Collect fills once per Draw; only the first
        /// _occluderCount entries are valid for that pass.
        /// </summary>
        private static readonly ScreenBox[] Occluders = new ScreenBox[KillIconOccluders.MaxCandidates];
        /// <summary>
        /// Records the tokens hidden during the current Draw pass; once all 32 entries are taken,
        /// Hide drops any further tokens.
        /// </summary>
        private static readonly int[] HiddenTokens = new int[32];

        /// <summary>
        /// The icon root and the three tier paths are resolved on the first TickIcons call and
        /// reused after that.
        /// </summary>
        private static string _root;
        private static string _lightPath;
        private static string _mediumPath;
        private static string _heavyPath;
        /// <summary>
        /// Holds the textures last read from Icons; a null texture means that tier is neither drawn
        /// nor reported as presenting.
        /// </summary>
        private static Texture2D _light;
        private static Texture2D _medium;
        private static Texture2D _heavy;
        /// <summary>
        /// One-shot flags, so the icon-slot, frozen-anchor and fallback-anchor lines are each
        /// logged at most once until the process restarts.
        /// </summary>
        private static bool _iconsLogged;
        private static bool _frozenLogged;
        private static bool _fallbackLogged;
        /// <summary>
        /// Counts every Warn call; only the first five produce a log line.
        /// </summary>
        private static int _warnings;
        /// <summary>
        /// Running total of icons actually painted; it grows by one per drawn slot per pass and
        /// nothing here resets it.
        /// </summary>
        private static int _shown;
        /// <summary>
        /// Written by Draw from the occluder scan and read by DrawSlot; while the scan is
        /// incomplete, every visible icon is hidden.
        /// </summary>
        private static bool _occludersComplete;
        private static int _occluderCount;
        private static int _hiddenCount;
        /// <summary>
        /// Last placement reason logged for each token, so LogPlacement writes again only when the
        /// outcome changes; only Reset clears it.
        /// </summary>
        private static readonly Dictionary<int, PlacementReason> Placements = new Dictionary<int, PlacementReason>();

        internal static int ActiveCount
        {
            get { return Queue.Count; }
        }

        internal static int Shown
        {
            get { return _shown; }
        }

        internal static int RealCount
        {
            get { return Queue.RealCount; }
        }

        internal static int PreviewCount
        {
            get { return Queue.PreviewCount; }
        }

        /// <summary>
        /// Drops all queued icons and the placement log; textures, one-shot log flags and counters
        /// are left as they are.
        /// </summary>
        internal static void Reset(string reason)
        {
            Queue.Clear();
            Placements.Clear();
            var plugin = Plugin.Instance;
            if (plugin != null)
            {
                plugin.Log.LogInfo("[KILLICON] cleared (" + reason + ")");
            }
        }

        /// <summary>
        /// Credits one kill and returns the token from Push, or 0 when any anchor co-ordinate is
        /// non-finite, so callers can follow the icon through IsPresenting.
        /// </summary>
        internal static int Add(
            Enemies.EnemyAgent agent,
            Vector3 anchor,
            KillPresentation presentation,
            float clearance,
            float now,
            string anchorSource)
        {
            // The world anchor has no fallback centre. If the head/origin
            // cannot be read, NaN co-ordinates make every projection fail, so
            // no card or stale geometry can be substituted as an icon source.
            if (!KillPolicy.IsFinite(anchor.x) ||
                !KillPolicy.IsFinite(anchor.y) ||
                !KillPolicy.IsFinite(anchor.z))
            {
                return 0;
            }
            // Identity only: do NOT dereference the enemy.
            var pointer = IntPtr.Zero;
            // The pointer is read inside try, so a wrapper that fails on access falls back to
            // IntPtr.Zero instead of aborting the credit.
            try
            {
                if (agent != null)
                {
                    pointer = agent.Pointer;
                }
            }
            catch (Exception)
            {
                pointer = IntPtr.Zero;
            }
            int newToken = Push(
                pointer, anchor, clearance, presentation, now, false);
            // Only a pushed slot is logged, so a rejected credit never uses up the one-time log.
            if (newToken > 0)
            {
                LogFrozenAnchor(anchorSource, presentation, clearance);
            }
            return newToken;
        }

        private static void LogFrozenAnchor(
            string source, KillPresentation presentation, float clearance)
        {
            // A blank source is treated as the head source, so it can never trigger the fallback
            // line.
            string safeSource = string.IsNullOrWhiteSpace(source)
                ? KillIconPolicy.AnchorSourceHead
                : source;
            var plugin = Plugin.Instance;
            // The first logged anchor always uses the frozen line, even when it came from a
            // fallback source; the fallback line can only appear on a later credit.
            if (!_frozenLogged)
            {
                _frozenLogged = true;
                plugin?.Log.LogInfo(
                    "[KILLICON] anchor=frozen;when=credit;source=" +
                    safeSource +
                    ";tier=" + presentation.Tier +
                    ";flight=" + presentation.Flight +
                    ";kind=" + presentation.Kind +
                    ";clearance=" + clearance.ToString("0.00") +
                    "m;follow=none;projection=per-frame;budget=once");
            }
            else if (safeSource != KillIconPolicy.AnchorSourceHead && !_fallbackLogged)
            {
                _fallbackLogged = true;
                plugin?.Log.LogInfo(
                    "[KILLICON] anchor=fallback;source=" + safeSource +
                    ";reason=head-unavailable-at-credit" +
                    ";note=lethal-event-point,never-screen-centre,budget=once");
            }
        }

        /// <summary>
        /// Replaces all previews with the nine tier and flight combinations, laid out as a grid six
        /// metres in front of the current camera.
        /// </summary>
        internal static void AddPreview(float now)
        {
            var camera = CameraManager.GetCurrentCamera();
            if (camera == null)
            {
                return;
            }
            try
            {
                var transform = camera.transform;
                Vector3 forward = transform.forward;
                Vector3 right = transform.right;
                Vector3 up = transform.up;
                Vector3 anchor = transform.position + forward * 6f;
                // Old previews are cleared first, so repeated calls do not stack copies.
                Queue.ResetPreviews();
                for (int i = 0; i < KillIconPolicy.PreviewCombos; i++)
                {
                    KillTier tier;
                    KillFlight flight;
                    KillIconPolicy.PreviewCombo(i, out tier, out flight);
                    // Tier values 0, 1 and 2 place the preview 1.15 m left of the centre, at it,
                    // or right of it, and flight values 0, 1 and 2 place it 0.35 m up, level, or
                    // 0.35 m down. Combo 7 has tier 2 and flight 1, so it sits 1.15 m right at
                    // anchor height.
                    Vector3 point = anchor + right * (((int)tier - 1) * 1.15f) +
                        up * (0.35f - (int)flight * 0.35f);
                    // Previews carry no enemy pointer and zero clearance, and the token Push
                    // returns for them is discarded.
                    Push(
                        IntPtr.Zero,
                        point,
                        0f,
                        new KillPresentation(
                            KillKind.Normal, tier, flight),
                        now,
                        true);
                }
            }
            catch (Exception ex)
            {
                Warn("preview", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds a slot from the frozen anchor and the presentation. A refused preview yields 0. A
        /// real slot always returns its token; the queue receives the configured limit through
        /// MaxIcons, which is 6 when unset or not positive and at most 12.
        /// </summary>
        private static int Push(
            IntPtr pointer,
            Vector3 anchor,
            float clearance,
            KillPresentation presentation,
            float now,
            bool preview)
        {
            var slot = new KillIconSlot
            {
                Pointer = pointer,
                X = anchor.x,
                Y = anchor.y,
                Z = anchor.z,
                Clearance = clearance,
                Tier = presentation.Tier,
                Flight = presentation.Flight,
                At = now,
                Preview = preview,
                Token = Queue.NextToken()
            };
            if (preview)
            {
                return Queue.PushPreview(in slot) ? slot.Token : 0;
            }
            Queue.PushReal(
                in slot,
                KillIconPolicy.MaxIcons(
                    Plugin.KillIconMax != null
                        ? Plugin.KillIconMax.Value
                        : KillIconPolicy.DefaultMaxIcons));
            return slot.Token;
        }

        /// <summary>
        /// Returns false when the token was hidden in the latest Draw pass, is no longer queued,
        /// has no tier texture, or has faded to zero alpha. Projection is not checked here, so an
        /// icon that is only off screen still counts as presenting.
        /// </summary>
        internal static bool IsPresenting(int token)
        {
            if (IsHidden(token))
            {
                return false;
            }
            int index;
            bool preview;
            if (!Queue.TryFind(token, out index, out preview))
            {
                return false;
            }
            KillIconSlot slot = preview ? Queue.PreviewAt(index) : Queue.RealAt(index);
            if (TextureFor(slot.Tier) == null)
            {
                return false;
            }
            float lifetime = KillIconPolicy.Lifetime(
                Plugin.KillIconLifetime != null ? Plugin.KillIconLifetime.Value : KillIconPolicy.DefaultLifetimeSeconds);
            return KillIconPolicy.Alpha(
                Time.unscaledTime - slot.At, lifetime) > 0f;
        }

        /// <summary>
        /// Textures are refreshed before expiry. The queue receives the raw configured lifetime,
        /// while drawing clamps it through KillIconPolicy.Lifetime.
        /// </summary>
        internal static void Tick(float now)
        {
            TickIcons(now);
            float life = Plugin.KillIconLifetime != null
                ? Plugin.KillIconLifetime.Value : KillIconPolicy.DefaultLifetimeSeconds;
            Queue.TickReal(now, life);
            Queue.TickPreview(now, life);
        }

        /// <summary>
        /// Every call polls all three tier entries and re-reads their textures, so the tier fields
        /// always match what the cache holds now.
        /// </summary>
        private static void TickIcons(float now)
        {
            try
            {
                // _root also acts as the init flag; if IconRoot throws, it stays null and the next
                // tick tries again.
                if (_root == null)
                {
                    _root = IconTextureCache.IconRoot();
                    _lightPath = Path.Combine(
                        _root, KillIconPolicy.TierIconFile(KillTier.Minor));
                    _mediumPath = Path.Combine(
                        _root, KillIconPolicy.TierIconFile(KillTier.Elite));
                    _heavyPath = Path.Combine(
                        _root, KillIconPolicy.TierIconFile(KillTier.Boss));
                }
                Icons.Tick(
                    KillIconPolicy.TierIconKey(KillTier.Minor), _lightPath, now);
                Icons.Tick(
                    KillIconPolicy.TierIconKey(KillTier.Elite), _mediumPath, now);
                Icons.Tick(
                    KillIconPolicy.TierIconKey(KillTier.Boss), _heavyPath, now);
                _light = Icons.Texture(KillIconPolicy.TierIconKey(KillTier.Minor));
                _medium = Icons.Texture(KillIconPolicy.TierIconKey(KillTier.Elite));
                _heavy = Icons.Texture(KillIconPolicy.TierIconKey(KillTier.Boss));
                // The slot line is logged once, after the first poll that completes without an
                // exception.
                if (_iconsLogged)
                {
                    return;
                }
                _iconsLogged = true;
                var plugin = Plugin.Instance;
                plugin?.Log.LogInfo(
                    "[KILLICON] icon slots registered light=" +
                    HotReloadPolicy.SafeFileName(_lightPath) +
                    ";medium=" + HotReloadPolicy.SafeFileName(_mediumPath) +
                    ";heavy=" + HotReloadPolicy.SafeFileName(_heavyPath) +
                    ";anchor=frozen-at-credit");
            }
            catch (Exception ex)
            {
                Warn("icon tick", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Any tier other than Boss or Elite, including unexpected values, uses the light texture.
        /// </summary>
        private static Texture2D TextureFor(KillTier tier)
        {
            switch (tier)
            {
                case KillTier.Boss:
                    return _heavy;
                case KillTier.Elite:
                    return _medium;
                default:
                    return _light;
            }
        }

        // Called once per IMGUI pass.
        internal static void Draw()
        {
            // Hidden tokens are cleared before any early return, so IsPresenting never sees hides
            // from an older pass, even when the queue is empty or head drawing is off.
            ResetHidden();
            if (Queue.Count == 0)
            {
                return;
            }
            bool visible = Plugin.KillIconHeadEnabled != null &&
                           Plugin.KillIconHeadEnabled.Value;
            var camera = CameraManager.GetCurrentCamera();
            // Drawing needs the head toggle on and a camera present.
            if (!KillViewPolicy.HeadVisible(visible, true, camera != null))
            {
                return;
            }
            // Occluders are collected once and shared by every slot in this pass.
            _occluderCount = KillIconOccluders.Collect(
                camera, Occluders, out _occludersComplete);
            float now = Time.unscaledTime;
            float life = KillIconPolicy.Lifetime(
                Plugin.KillIconLifetime != null ? Plugin.KillIconLifetime.Value : KillIconPolicy.DefaultLifetimeSeconds);
            // Scales with screen height against 1080 px, clamped to 0.75..1.6; at 1440 px the
            // factor is 1.333, so a 46 px icon draws at about 61 px.
            float resolution = Mathf.Clamp(
                Screen.height / 1080f,
                0.75f, 1.6f);
            float size = KillIconPolicy.Size(
                Plugin.IconSize != null
                    ? Plugin.IconSize.Value
                    : 46f) * resolution;
            float badge = KillIconPolicy.BadgeSize(size);
            float badgeGap = KillIconPolicy.BadgeGap(size);
            // GUI.color is restored in finally, so the per-slot fade never leaks into later IMGUI
            // drawing, even after an exception.
            var previous = GUI.color;
            try
            {
                // Real slots are painted before previews, so previews draw on top where they
                // overlap.
                for (int i = 0; i < Queue.RealCount; i++)
                {
                    KillIconSlot slot = Queue.RealAt(i);
                    DrawSlot(
                        in slot, camera, now, life,
                        size, badge, badgeGap);
                }
                for (int i = 0; i < Queue.PreviewCount; i++)
                {
                    KillIconSlot slot = Queue.PreviewAt(i);
                    DrawSlot(
                        in slot, camera, now, life,
                        size, badge, badgeGap);
                }
            }
            finally
            {
                GUI.color = previous;
            }
        }

        /// <summary>
        /// Runs fade, texture, projection, occluder placement and then painting for one slot; any
        /// early exit leaves _shown unchanged.
        /// </summary>
        private static void DrawSlot(
            in KillIconSlot slot,
            Camera camera,
            float now,
            float lifetime,
            float size,
            float badge,
            float badgeGap)
        {
            // Combines the lifetime fade with the configured head opacity; a slot that is fully
            // faded or at zero opacity is skipped before any projection.
            var fade = KillViewPolicy.CompositeAlpha(
                KillIconPolicy.Alpha(now - slot.At, lifetime),
                Plugin.KillIconHeadOpacity != null
                    ? Plugin.KillIconHeadOpacity.Value
                    : KillViewPolicy.DefaultOpacity);
            if (fade <= 0f)
            {
                return;
            }
            Texture2D sprite = TextureFor(slot.Tier);
            if (sprite == null)
            {
                return;
            }
            // No enemy-object dereference here — see Add().
            var world = new Vector3(slot.X, slot.Y, slot.Z);
            Vector3 screen;
            try
            {
                screen = camera.WorldToScreenPoint(world);
            }
            catch (Exception)
            {
                return;
            }
            // Unity screen points have a bottom-left origin, while IMGUI rectangles use a top-left
            // origin, so y is flipped.
            float screenY = Screen.height - screen.y;
            if (!HitMarkerPolicy.IsProjectable(
                    screen.z, screen.x, screenY,
                    Screen.width, Screen.height, 0f))
            {
                return; // behind the camera or off screen
            }
            // With an incomplete scan no placement can be proven free, so every projectable icon
            // is hidden and its token recorded for IsPresenting.
            if (!_occludersComplete)
            {
                Hide(slot.Token);
                return;
            }
            // Reserves room below the icon when a badge will be drawn, using the same test as
            // DrawFlightMark; at size 46 the badge is 13.8 px with a 4.6 px gap, so 18.4 px is
            // added.
            float markVertical = KillIconPolicy.MarkFor(slot.Flight) !=
                                 FlightMark.None && badge > 1f
                ? badgeGap + badge
                : 0f;
            ScreenBox iconBox = new ScreenBox(
                screen.x - size * 0.5f,
                screenY - size * 0.5f,
                screen.x + size * 0.5f,
                screenY + size * 0.5f + markVertical);
            // Placement may leave the icon where it is, lift it above an enemy box, or hide it;
            // placement.Top gives the final top edge, while x stays at the box's left edge.
            IconPlacement placement = KillViewPolicy.ResolvePlacement(
                iconBox,
                Occluders,
                _occluderCount,
                0f,
                Screen.height);
            // Logged before the hidden check, so hidden outcomes are recorded too.
            LogPlacement(slot, placement);
            if (placement.Hidden)
            {
                Hide(slot.Token);
                return;
            }
            var rect = new Rect(
                iconBox.Left, placement.Top, size, size);
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.DrawTexture(
                rect, sprite, ScaleMode.ScaleToFit, true);
            // The badge is centred one gap below the drawn icon's bottom, so it moves with any
            // lift.
            DrawFlightMark(
                slot.Flight, iconBox.CentreX, rect.yMax + badgeGap, badge, fade);
            _shown++;
        }

        /// <summary>
        /// Builds the badge from white quads tinted with the flight colour at the slot's fade;
        /// badges of 1 px or less are skipped.
        /// </summary>
        internal static void DrawFlightMark(
            KillFlight flight,
            float centreX,
            float top,
            float badge,
            float alpha)
        {
            FlightMark mark = KillIconPolicy.MarkFor(flight);
            if (mark == FlightMark.None || badge <= 1f)
            {
                return;
            }
            var colour = ColorFor(flight);
            GUI.color = new Color(
                colour.r, colour.g, colour.b, alpha);
            // Stroke width is 16% of the badge size, but never below 1 px.
            float thickness = Mathf.Max(1f, badge * 0.16f);
            // The plate is a hollow rectangle made of top, bottom, left and right strips, with
            // height 72% of the width.
            if (mark == FlightMark.ArmorPlate)
            {
                float width = badge;
                float height = badge * 0.72f;
                GUI.DrawTexture(
                    new Rect(
                        centreX - width * 0.5f,
                        top,
                        width,
                        thickness),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(
                    new Rect(
                        centreX - width * 0.5f,
                        top + height - thickness,
                        width,
                        thickness),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(
                    new Rect(
                        centreX - width * 0.5f,
                        top,
                        thickness,
                        height),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(
                    new Rect(
                        centreX + width * 0.5f - thickness,
                        top,
                        thickness,
                        height),
                    Texture2D.whiteTexture);
            }
            else
            {
                // Each side has three bars, each 20% wide and 16% tall relative to the badge. Bar
                // i moves one bar width toward the centre and one bar height lower, so the outer
                // bars sit highest. With badge 20, the right bars span 6..10, 2..6 and -2..2 px
                // from centre, and the last pair overlaps in the middle.
                float wingWidth = badge * 0.20f;
                float wingHeight = badge * 0.16f;
                for (int i = 0; i < 3; i++)
                {
                    float innerOffset = badge * 0.5f -
                                        wingWidth * (i + 1);
                    float lift = wingHeight * i;
                    GUI.DrawTexture(
                        new Rect(
                            centreX - innerOffset - wingWidth,
                            top + lift,
                            wingWidth,
                            wingHeight),
                        Texture2D.whiteTexture);
                    GUI.DrawTexture(
                        new Rect(
                            centreX + innerOffset,
                            top + lift,
                            wingWidth,
                            wingHeight),
                        Texture2D.whiteTexture);
                }
            }
        }

        /// <summary>
        /// Armoured flyers use the plate colour and every other flight value uses the wing colour;
        /// the config alpha is dropped, because DrawFlightMark applies the slot fade as alpha.
        /// </summary>
        private static Color ColorFor(KillFlight flight)
        {
            if (flight == KillFlight.ArmoredFlying)
            {
                PlateColor.Resolve(
                    Plugin.KillIconArmorFlyerColor != null
                        ? Plugin.KillIconArmorFlyerColor.Value
                        : null,
                    0.902f, 0.671f, 0.341f, 1f);
                return new Color(
                    PlateColor.Red, PlateColor.Green, PlateColor.Blue, 1f);
            }
            WingColor.Resolve(
                Plugin.KillIconFlyerColor != null
                    ? Plugin.KillIconFlyerColor.Value
                    : null,
                0.561f, 0.827f, 0.910f, 1f);
            return new Color(
                WingColor.Red, WingColor.Green, WingColor.Blue, 1f);
        }

        private static void ResetHidden()
        {
            _hiddenCount = 0;
        }

        /// <summary>
        /// Says once per kill icon and outcome whether it was placed clear, lifted above a body or
        /// hidden.
        /// </summary>
        private static void LogPlacement(KillIconSlot slot, IconPlacement placement)
        {
            // Preview slots never log, and a real token logs again only when its placement reason
            // differs from the last one logged.
            if (slot.Preview || (Placements.TryGetValue(slot.Token, out var last) && last == placement.Reason))
            {
                return;
            }
            Placements[slot.Token] = placement.Reason;
            Plugin.Instance?.Log.LogInfo(
                "[KILLICON] placement=" + placement.Reason +
                ";token=" + slot.Token +
                ";lift=" + placement.LiftPx.ToString("0") +
                "px;occluders=" + placement.Occluders);
        }

        private static void Hide(int token)
        {
            if (_hiddenCount < HiddenTokens.Length)
            {
                HiddenTokens[_hiddenCount++] = token;
            }
        }

        /// <summary>
        /// A linear scan over at most 32 entries.
        /// </summary>
        private static bool IsHidden(int token)
        {
            for (int i = 0; i < _hiddenCount; i++)
            {
                if (HiddenTokens[i] == token)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Warn(string stage, string detail)
        {
            // The counter grows on every call, so after five warnings it keeps counting but writes
            // nothing.
            if (_warnings++ >= 5)
            {
                return;
            }
            var plugin = Plugin.Instance;
            if (plugin != null)
            {
                plugin.Log.LogWarning("[KILLICON] " + stage + ": " + detail);
            }
        }
    }
}
