/*
 * Draws a health bar for the enemy the player is focused on, using Unity's immediate-mode GUI.
 * Tick runs every frame. It asks EnemyFocus for the focused enemy, then stores that enemy's
 * health, name, weakspot or foam tag and stagger values in static fields, and eases a trailing
 * "ghost" fraction toward the live fill. Draw reads only those fields. It places the bar at a
 * fixed screen position or at the projected head, then paints the border, track, ghost, fill,
 * segment ticks, focus outline, header label and stagger rows. Tick and Draw share all state, and
 * Draw shows whatever the latest Tick stored. Reset clears everything, including EnemyFocus.
 */
using System;
using BepInEx.Configuration;
using Enemies;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    internal static partial class EnemyBar
    {
        /// <summary>
        /// Minimum time between re-reads of the weakspot tag, foam tag and stagger values while the
        /// target, language and weapon stay the same. Tick compares now - _weakspotRefreshAt
        /// against it; for example, a refresh at 10.0 is followed by the next one no earlier than
        /// 10.35.
        /// </summary>
        private const float WeakspotRefreshSeconds = 0.35f;

        /// <summary>
        /// Each colour's last config string, which ConfigColor compares against. They start null,
        /// so when an option is absent (value null) the first read matches and returns the default
        /// colour the matching cache field was initialised with.
        /// </summary>
        private static string _nameColorSource;
        private static string _weakspotColorSource;
        private static string _healthTextColorSource;
        private static string _fillColorSource;
        private static string _fillYellowColorSource;
        private static string _fillRedColorSource;
        private static string _ghostColorSource;
        private static string _trackColorSource;
        private static string _borderColorSource;
        /// <summary>
        /// Created once by EnsureStyles on the first Draw; a null _nameStyle means none exist yet.
        /// SetFontSize and MeasureAt change their font sizes in place.
        /// </summary>
        private static GUIStyle _nameStyle;
        private static GUIStyle _weakspotStyle;
        private static GUIStyle _numbersStyle;
        private static GUIStyle _staggerStyle;
        /// <summary>
        /// Screen x where the drawn name text actually begins. DrawLabel sets it, and
        /// DrawStaggerRow reads it to line the stagger row up under the name, but only when
        /// _nameOriginValid was set in the same frame.
        /// </summary>
        private static float _nameOriginX;
        private static bool _nameOriginValid;
        /// <summary>
        /// The live focused enemy, or null once focus is lost. Draw only projects a head position
        /// while this and _haveTarget are both set.
        /// </summary>
        private static EnemyAgent _target;
        /// <summary>
        /// Language the current weakspot tag and stagger line were built in. Tick compares it
        /// case-insensitively, and a change forces a refresh.
        /// </summary>
        private static string _partLanguage;
        /// <summary>
        /// Whether the glue gun was wielded at the last refresh. In this mode the foam tag replaces
        /// the weakspot tag and the label uses the foam colour.
        /// </summary>
        private static bool _glueMode;
        private static float _health;
        private static float _maxHealth;
        /// <summary>
        /// Fraction from 0 to 1 for the trailing ghost segment. It is never below the live fill
        /// fraction when drawn, and it eases down to the fill after damage.
        /// </summary>
        private static float _ghost;
        /// <summary>
        /// Seconds since the current target was acquired and since focus was lost. Both feed
        /// BarPolicy.AlphaFor for the fade in and fade out.
        /// </summary>
        private static float _shownFor;
        private static float _lostFor;
        private static bool _haveTarget;
        /// <summary>
        /// Focus state at the last LogFocus call, so that only transitions are logged.
        /// </summary>
        private static bool _wasFocused;
        /// <summary>
        /// Time passed to the previous Tick. Zero or less means there was no previous frame, and
        /// the first delta becomes 0.
        /// </summary>
        private static float _lastNow;
        /// <summary>
        /// Last bar position computed while a target was live. It keeps the bar in place while the
        /// bar fades out after focus is lost; Drop and retargeting clear it.
        /// </summary>
        private static bool _hasAnchor;
        private static float _anchorX;
        private static float _anchorY;
        /// <summary>
        /// The inputs the cached label strings were last built from. EnsureLabel rebuilds the
        /// strings only when one of them differs.
        /// </summary>
        private static string _labelSourceName;
        private static string _labelSourcePart;
        private static bool _labelNamed;
        private static bool _labelPartVisible;
        private static bool _labelNumbered;
        private static bool _labelFoamMode;

        /// <summary>
        /// Returns every field to its starting value. Ids and cached label health use int.MinValue
        /// so that any real value compares unequal. _nameRevision = -1 forces a name resolve on the
        /// next focused Tick.
        /// </summary>
        internal static void Reset()
        {
            _target = null;
            _name = string.Empty;
            _weakspotPart = string.Empty;
            _foamTag = string.Empty;
            _glueMode = false;
            _partLanguage = null;
            // Negative infinity makes now - _weakspotRefreshAt infinite, so the timed weakspot and
            // stagger refresh fires on the very next focused Tick.
            _weakspotRefreshAt = float.NegativeInfinity;
            _nameRevision = -1;
            _targetId = int.MinValue;
            _health = 0f;
            _maxHealth = 0f;
            _ghost = 0f;
            _shownFor = 0f;
            _lostFor = 0f;
            _haveTarget = false;
            _hasAnchor = false;
            _labelName = string.Empty;
            _labelPart = string.Empty;
            _labelNumbers = string.Empty;
            _labelSourceName = null;
            _labelSourcePart = null;
            _labelHealth = int.MinValue;
            _labelMaxHealth = int.MinValue;
            _labelNamed = false;
            _labelPartVisible = false;
            _labelNumbered = false;
            _labelFoamMode = false;
            _stagger = BarPolicy.StaggerValues.None;
            _labelStagger = string.Empty;
            _staggerTargetId = int.MinValue;
            _nameOriginValid = false;
            _nameOriginX = 0f;
            EnemyFocus.Reset();
        }

        /// <summary>
        /// Called every frame. Derives the frame delta (clamped to 0.25 s), resolves the focused enemy
        /// within the configured distance, refreshes its name, weakspot/foam tag and stagger state,
        /// and updates health and the damage ghost. Has to run on the main thread.
        /// </summary>
        internal static void Tick(float now, bool hudVisible)
        {
            // Any exception drops the target and logs a rate-limited warning, so a bad enemy read
            // costs at most one frame of bar.
            try
            {
                // Frame delta, clamped to between 0 and 0.25 s. On the first call _lastNow is 0,
                // giving a delta of 0. A jump from 9.5 to 10.0 gives 0.25, not 0.5, and a clock
                // that runs backwards gives 0.
                var delta = _lastNow <= 0f ? 0f : Mathf.Clamp(now - _lastNow, 0f, 0.25f);
                _lastNow = now;

                // If the plugin or the bar is disabled, or the HUD is hidden, Drop sets the lost
                // timer straight to its cap instead of letting it count up from zero.
                if (Plugin.Enabled == null || !Plugin.Enabled.Value
                    || Plugin.EnemyBarEnabled == null || !Plugin.EnemyBarEnabled.Value
                    || !hudVisible)
                {
                    Drop();
                    return;
                }

                // EnemyFocus searches within the configured distance. ShouldShow then checks the
                // reported distance against the same limit before the enemy counts as focused.
                EnemyFocus.Update(Plugin.EnemyBarMaxDistance.Value);
                var enemy = EnemyFocus.Target;
                var focused = enemy != null && BarPolicy.ShouldShow(true, EnemyFocus.Distance, Plugin.EnemyBarMaxDistance.Value);
                LogFocus(focused);
                // On the first unfocused frame _haveTarget is cleared and the lost timer restarts
                // at 0. Later frames add delta until the timer reaches DroppedLostSeconds. Health,
                // ghost and anchor are kept so Draw can fade out the last bar.
                if (!focused)
                {
                    _target = null;
                    if (_haveTarget)
                    {
                        _haveTarget = false;
                        _lostFor = 0f;
                    }
                    else if (_lostFor < BarPolicy.DroppedLostSeconds)
                    {
                        _lostFor += delta;
                    }
                    return;
                }

                // SafeId returns int.MinValue when the instance id can't be read.
                var id = SafeId(enemy);
                // Retarget when no target is held, or when both ids are known and differ. Holding
                // 42 and seeing 57 retargets; holding 42 and seeing int.MinValue keeps the current
                // target.
                var retarget = !_haveTarget || (id != int.MinValue && _targetId != int.MinValue && id != _targetId);
                // Language falls back to "zh" when the option is absent.
                var language = Plugin.Language != null ? Plugin.Language.Value : "zh";
                if (retarget)
                {
                    _shownFor = 0f;
                    _hasAnchor = false;
                    _stagger = BarPolicy.StaggerValues.None;
                    _labelStagger = string.Empty;
                    _staggerTargetId = int.MinValue;
                    ReadHealth(enemy, out _health, out _maxHealth);
                    _ghost = BarPolicy.FillFraction(_health, _maxHealth);
                }

                // The display name is resolved again on retarget, or when EnemyNames.Revision has
                // moved past the revision the current name was resolved at.
                if (retarget || _nameRevision != EnemyNames.Revision)
                {
                    _name = EnemyNames.Resolve(SafeDataId(enemy), EnemyFocus.RawNameOf(enemy));
                    _nameRevision = EnemyNames.Revision;
                }

                // Starts out null, so the first focused frame always counts as a language change.
                var languageChanged = !string.Equals(_partLanguage, language, StringComparison.OrdinalIgnoreCase);
                var glueMode = EnemyFocus.GlueGunWielded;
                var weaponChanged = glueMode != _glueMode;
                // Besides the timed refresh, the values are re-read at once on a new target, a
                // language change, or a switch to or from the glue gun. They are also re-read when
                // _staggerTargetId no longer matches, which happens after Reset or retargeting set
                // it to int.MinValue.
                if (retarget || _staggerTargetId != id || languageChanged || weaponChanged
                    || now - _weakspotRefreshAt >= WeakspotRefreshSeconds)
                {
                    _glueMode = glueMode;
                    // With the glue gun the weakspot tag is cleared and a foam tag is built from
                    // the enemy's glue tolerance. Otherwise the foam tag is cleared.
                    if (_glueMode)
                    {
                        _weakspotPart = string.Empty;
                        _foamTag = BarPolicy.CfoamTag(EnemyFocus.GlueToleranceOf(enemy));
                    }
                    else
                    {
                        var resolved = EnemyFocus.ResolveWeakspotParts(enemy, language);
                        if (!string.Equals(_weakspotPart, resolved, StringComparison.Ordinal))
                        {
                            _weakspotPart = resolved;
                        }
                        _foamTag = string.Empty;
                    }
                    _partLanguage = language;
                    // Stagger values and their text line are refreshed on the same schedule as the
                    // weakspot tag, in the language just used.
                    _stagger = ReadStagger(enemy);
                    _labelStagger = BarPolicy.StaggerLine(_stagger, language);
                    _staggerTargetId = id;
                    _weakspotRefreshAt = now;
                }

                // The acquisition log line is written only on retarget, and only when
                // FocusAcquiredBudget.TryUse(12) allows it.
                if (retarget && FocusAcquiredBudget.TryUse(12))
                {
                    var current = Plugin.Instance;
                    if (current != null)
                    {
                        current.Log.LogInfo($"[BAR] focus=acquired;enemyId={SafeDataId(enemy)};name={_name};weakspotTags={_weakspotPart};distance={EnemyFocus.Distance:0.0}m;health={BarPolicy.DisplayValue(_health)};maxHealth={BarPolicy.DisplayValue(_maxHealth)}");
                    }
                }

                // Commit the target. _shownFor grows each focused frame and drives the fade-in.
                _targetId = id;
                _target = enemy;
                _haveTarget = true;
                _lostFor = 0f;
                _shownFor += delta;

                // Health is read every focused frame, so on a retarget frame it is read twice. The
                // ghost below starts from the second read.
                ReadHealth(enemy, out _health, out _maxHealth);
                // Ghost example: ghost 0.8 and fill 0.5 decay from 0.8 toward 0.5. Ghost 0.4 and
                // fill 0.6 start at 0.6, so the ghost never lags below the fill.
                var fraction = BarPolicy.FillFraction(_health, _maxHealth);
                // Ghost always catches the live level (covers healing and max-health growth); after
                // a drop it settles down to it.
                _ghost = BarPolicy.GhostDecay(_ghost > fraction ? _ghost : fraction, fraction, delta);
            }
            catch (Exception exception)
            {
                // Same outcome as disabling: the target is dropped and the lost timer is capped.
                Drop();
                Warn("tick", exception.Message);
            }
        }

        /// <summary>
        /// Draws the bar. Anchored either at a configured screen position or at the targeted head's
        /// WorldToScreenPoint, then clamped to the screen. Sizes follow the actual screen height
        /// through <see cref="BarPolicy.ResolutionScale"/>.
        /// </summary>
        internal static void Draw()
        {
            // Opacity comes from the fade timers. ShouldDraw also needs either a live target or a
            // stored anchor to place the bar.
            var alpha = BarPolicy.AlphaFor(_haveTarget, _shownFor, _lostFor);
            if (!BarPolicy.ShouldDraw(_haveTarget, _hasAnchor, alpha))
            {
                return;
            }

            // A zero-sized screen would give degenerate sizes, so nothing is drawn.
            var viewportWidth = Screen.width;
            var viewportHeight = Screen.height;
            if (viewportWidth <= 0 || viewportHeight <= 0)
            {
                return;
            }

            // Fill and DrawLabelText overwrite GUI.color, so the caller's colour is restored in
            // the finally block.
            var savedColor = GUI.color;
            try
            {
                // The styles copy GUI.skin.label, so they are built on the first draw rather than
                // when the class loads.
                EnsureStyles();
                var border = ConfigColor(Plugin.EnemyBarBorderColor, ref _borderColorSource, ref _borderColor, DefaultBorder);
                var track = ConfigColor(Plugin.EnemyBarTrackColor, ref _trackColorSource, ref _trackColor, DefaultTrack);
                var ghost = ConfigColor(Plugin.EnemyBarGhostColor, ref _ghostColorSource, ref _ghostColor, DefaultGhost);
                // The normal fill falls back to the text colour, not to a separate green or white.
                var normalFill = ConfigColor(Plugin.EnemyBarFillColor, ref _fillColorSource, ref _fillColor, DefaultText);
                var yellowFill = ConfigColor(Plugin.EnemyBarFillYellowColor, ref _fillYellowColorSource, ref _fillYellowColor, DefaultFillYellow);
                var redFill = ConfigColor(Plugin.EnemyBarFillRedColor, ref _fillRedColorSource, ref _fillRedColor, DefaultFillRed);
                var width = BarPolicy.Width(Plugin.EnemyBarWidth.Value, viewportHeight, viewportWidth);
                var height = BarPolicy.Height(Plugin.EnemyBarHeight.Value, viewportHeight);
                // The configured opacity is multiplied by the fade alpha; every layer below
                // multiplies its own alpha by this value.
                var opacity = BarPolicy.Opacity(Plugin.EnemyBarOpacity.Value) * alpha;

                var verticalOffset = BarPolicy.VerticalOffset(Plugin.EnemyBarVerticalOffset.Value);
                float centreX;
                float anchorY;
                // No usable anchor, such as a head behind the camera, skips the whole frame.
                if (!TryResolveAnchor(viewportWidth, viewportHeight, verticalOffset, out centreX, out anchorY))
                {
                    return;
                }

                // Vertical position is clamped to the configured band of screen fractions, and the
                // centre is kept so the bar stays on screen.
                anchorY = BarPolicy.AnchorY(anchorY, viewportHeight, Plugin.EnemyBarMinScreenFraction.Value, Plugin.EnemyBarMaxScreenFraction.Value);
                centreX = BarPolicy.AnchorX(centreX, width, viewportWidth, viewportHeight);
                // The anchor is stored only while the target is live, so a fading bar stays at its
                // last live position.
                if (_haveTarget)
                {
                    _anchorX = centreX;
                    _anchorY = anchorY;
                    _hasAnchor = true;
                }

                // Bar rectangle centred on centreX, with its top edge at anchorY.
                var bar = new Rect(centreX - width * 0.5f, anchorY, width, height);
                var fraction = BarPolicy.FillFraction(_health, _maxHealth);
                // Unsmoothed health fraction used to pick the colour band; NaN when health is not
                // finite or max health is not positive. For example, 300 of 1200 gives 0.25.
                var trueHealthFraction = KillPolicy.IsFinite(_health) && KillPolicy.IsFinite(_maxHealth) && _maxHealth > 0f ? Mathf.Clamp01(_health / _maxHealth) : float.NaN;
                var yellowThreshold = Plugin.EnemyBarYellowThresholdPercent != null ? Plugin.EnemyBarYellowThresholdPercent.Value : BarPolicy.DefaultYellowThresholdPercent;
                var redThreshold = Plugin.EnemyBarRedThresholdPercent != null ? Plugin.EnemyBarRedThresholdPercent.Value : BarPolicy.DefaultRedThresholdPercent;
                var healthBand = BarPolicy.HealthColorBand(trueHealthFraction, yellowThreshold, redThreshold);
                // The red band wins over yellow; anything else uses the normal fill.
                var activeFill = healthBand == BarPolicy.HealthBand.Red ? redFill : healthBand == BarPolicy.HealthBand.Yellow ? yellowFill : normalFill;
                // The ghost is clamped between the fill and 1, so it is never drawn under the
                // fill.
                var ghostFraction = Mathf.Clamp(_ghost, fraction, 1f);
                // Border and tick thickness: a bar height of 10 gives round(3.6) = 4, and a height
                // of 2 gives round(0.72) = 1, which is also the minimum.
                var edge = Mathf.Max(1f, Mathf.Round(height * 0.36f));

                // Painted from back to front: the border rectangle (the bar grown by edge on each
                // side), then the track, ghost, fill and finally the ticks.
                Fill(new Rect(bar.x - edge, bar.y - edge, bar.width + edge * 2f, bar.height + edge * 2f), WithAlpha(border, BarPolicy.BorderAlpha * opacity));
                Fill(bar, WithAlpha(track, BarPolicy.TrackAlpha * opacity));
                if (ghostFraction > fraction)
                {
                    Fill(new Rect(bar.x, bar.y, bar.width * ghostFraction, bar.height), WithAlpha(ghost, BarPolicy.GhostAlpha * opacity));
                }
                if (fraction > 0f)
                {
                    Fill(new Rect(bar.x, bar.y, bar.width * fraction, bar.height), WithAlpha(activeFill, BarPolicy.FillAlpha * opacity));
                }

                // Dividers for segments 1 to Segments-1, each edge pixels wide. A negative
                // TickFraction skips that divider.
                for (var i = 1; i < BarPolicy.Segments; i++)
                {
                    var tick = BarPolicy.TickFraction(i, BarPolicy.Segments);
                    if (tick < 0f)
                    {
                        continue;
                    }
                    Fill(new Rect(bar.x + bar.width * tick, bar.y, edge, bar.height), WithAlpha(border, BarPolicy.TickAlpha * opacity));
                }

                // These run after the bar because they use its rectangle. DrawLabel must come
                // before DrawStaggerRow, because it sets the name origin the stagger row aligns
                // to.
                DrawFocusOutline(bar, edge, height, opacity);
                DrawLabel(bar, viewportWidth, viewportHeight, opacity, border);
                DrawStaggerRow(bar, viewportWidth, viewportHeight, opacity, border);
            }
            catch (Exception exception)
            {
                // Draw errors only warn; the target stays, and the next frame tries again.
                Warn("draw", exception.Message);
            }
            finally
            {
                GUI.color = savedColor;
            }
        }

        /// <summary>
        /// Draws a ring just outside the bar's border when the focus state calls for one. It is
        /// either one solid colour or an animated prismatic frame made of coloured cells.
        /// </summary>
        private static void DrawFocusOutline(Rect rect, float edge, float barHeight, float opacity)
        {
            // A missing option counts as enabled.
            var enabled = Plugin.EnemyBarFocusOutlineEnabled == null || Plugin.EnemyBarFocusOutlineEnabled.Value;
            // The outline kind depends on whether the view is from behind (judged from
            // EnemyFocus.BackDot) and whether the hit is on a weakspot.
            var kind = FocusOutlinePolicy.Classify(FocusOutlinePolicy.IsBehind(EnemyFocus.BackDot), EnemyFocus.HitIsWeakspot);
            if (!FocusOutlinePolicy.ShouldDraw(enabled, kind))
            {
                return;
            }
            var thickness = kind == FocusOutlineKind.Prismatic ? FocusOutlinePolicy.FoilThickness(barHeight) : FocusOutlinePolicy.Thickness(barHeight);
            // The animation phase follows unscaled time, so it keeps moving when the game's time
            // scale changes.
            var phase = DamageFxPolicy.PhaseFor(Time.unscaledTime);
            // The outer rectangle grows the bar by edge plus thickness on each side. A bar at x =
            // 100 with edge 4 and thickness 2 starts at 94.
            var left = rect.x - edge - thickness;
            var top = rect.y - edge - thickness;
            var totalW = rect.width + (edge + thickness) * 2f;
            var totalH = rect.height + (edge + thickness) * 2f;
            // A plain ring is four strips (top, bottom, left, right); the corner squares are
            // painted twice with the same colour.
            if (kind != FocusOutlineKind.Prismatic)
            {
                FocusOutlinePolicy.OutlineColor(kind, phase, out var or, out var og, out var ob);
                var ring = WithAlpha(new Color(or, og, ob), opacity);
                Fill(new Rect(left, top, totalW, thickness), ring);
                Fill(new Rect(left, top + totalH - thickness, totalW, thickness), ring);
                Fill(new Rect(left, top, thickness, totalH), ring);
                Fill(new Rect(left + totalW - thickness, top, thickness, totalH), ring);
                return;
            }
            // The prismatic frame splits each side into 5 cells and indexes colours 0 to 19 around
            // the frame. Top runs 0 to 4 left to right, right runs 5 to 9 downward, bottom runs 10
            // to 14 right to left, and left runs 15 to 19 upward, so the sequence is continuous
            // around the frame.
            const int foilCells = 5;
            var cycle = foilCells * 4;
            var cellWidth = totalW / foilCells;
            var cellHeight = totalH / foilCells;
            for (var i = 0; i < foilCells; i++)
            {
                FocusOutlinePolicy.FoilFrameColor(i, cycle, phase, out var tr, out var tg, out var tb);
                // The extra 0.5 px makes neighbouring cells overlap, so fractional cell widths
                // leave no gaps.
                Fill(new Rect(left + i * cellWidth, top, cellWidth + 0.5f, thickness), WithAlpha(new Color(tr, tg, tb), opacity));
                FocusOutlinePolicy.FoilFrameColor(2 * foilCells + i, cycle, phase, out var br, out var bg, out var bb);
                Fill(new Rect(left + totalW - (i + 1) * cellWidth, top + totalH - thickness, cellWidth + 0.5f, thickness), WithAlpha(new Color(br, bg, bb), opacity));
                FocusOutlinePolicy.FoilFrameColor(foilCells + i, cycle, phase, out var rr, out var rg, out var rb);
                Fill(new Rect(left + totalW - thickness, top + i * cellHeight, thickness, cellHeight + 0.5f), WithAlpha(new Color(rr, rg, rb), opacity));
                FocusOutlinePolicy.FoilFrameColor(3 * foilCells + i, cycle, phase, out var lr, out var lg, out var lb);
                Fill(new Rect(left, top + totalH - (i + 1) * cellHeight, thickness, cellHeight + 0.5f), WithAlpha(new Color(lr, lg, lb), opacity));
            }
        }

        /// <summary>
        /// In head mode the bar is projected from the head's world position through the current
        /// <see cref="CameraManager"/> camera each frame. A failure (point behind the camera, no camera)
        /// suppresses the frame. Without a live target the last stored anchor is reused.
        /// </summary>
        private static bool TryResolveAnchor(int width, int height, float offset, out float centreX, out float topY)
        {
            // Outputs are zeroed so every false return leaves them defined.
            centreX = 0f;
            topY = 0f;
            if (_haveTarget && _target != null)
            {
                // In screen mode the bar is centred horizontally at the configured anchor height,
                // plus the offset.
                if (!BarPolicy.IsHeadMode(Plugin.EnemyBarAnchor.Value))
                {
                    centreX = width * 0.5f;
                    topY = BarPolicy.ScreenAnchorY(Plugin.EnemyBarScreenAnchor.Value, height) + offset;
                    return true;
                }
                try
                {
                    var camera = CameraManager.GetCurrentCamera();
                    if (camera == null)
                    {
                        return false;
                    }
                    if (!EnemyFocus.TryGetHeadWorld(_target, BarPolicy.HeadOffset(Plugin.EnemyBarHeadOffset.Value), out var head))
                    {
                        return false;
                    }
                    var point = camera.WorldToScreenPoint(head);
                    // A depth of 0.1 or less means the head is behind, or nearly at, the camera
                    // plane, where the projection can't be used.
                    if (point.z <= 0.1f)
                    {
                        return false;
                    }
                    centreX = point.x;
                    // WorldToScreenPoint measures y from the bottom, while the GUI measures it
                    // from the top. With a height of 1080 and point.y of 700, the top is 380 plus
                    // the offset.
                    topY = height - point.y + offset;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            // Without a live target the anchor stored during the last live frame is reused, so the
            // fade-out draws in place.
            if (!_hasAnchor)
            {
                return false;
            }

            centreX = _anchorX;
            topY = _anchorY;
            return true;
        }

        private static void DrawLabel(Rect bar, int screenWidth, int screenHeight, float opacity, Color shadowColor)
        {
            // Cleared first, so every early return leaves the stagger row aligned to the bar
            // instead of a stale name position.
            _nameOriginValid = false;
            _nameOriginX = 0f;
            // A missing option counts as enabled.
            var showName = Plugin.EnemyBarShowName == null || Plugin.EnemyBarShowName.Value;
            var showWeakspot = Plugin.EnemyBarShowWeakspotPart == null || Plugin.EnemyBarShowWeakspotPart.Value;
            var showNumbers = Plugin.EnemyBarShowNumbers == null || Plugin.EnemyBarShowNumbers.Value;
            // The weakspot part or foam tag is only shown alongside the name.
            var targetTag = BarPolicy.SelectEnemyTag(_glueMode, showWeakspot, _weakspotPart, _foamTag);
            var showPart = showName && targetTag.Length > 0;
            EnsureLabel(showName, showPart, showNumbers, targetTag);
            // When all three strings are empty there is no header to draw.
            if (_labelName.Length == 0 && _labelPart.Length == 0 && _labelNumbers.Length == 0)
            {
                return;
            }

            var scale = BarPolicy.ResolutionScale(screenHeight);
            // Font size comes from the configured number size scaled to the screen. Shrinking
            // stops at max(7, round(8 x scale)); for example, a scale of 1.5 gives a floor of 12.
            var size = Mathf.RoundToInt(BarPolicy.NumberSize(Plugin.EnemyBarNumberSize.Value, screenHeight));
            var minimum = Mathf.Max(7, Mathf.RoundToInt(8f * scale));
            SetFontSize(size);
            NameContent.text = _labelName;
            PartContent.text = _labelPart;
            NumbersContent.text = _labelNumbers;
            var sideGap = 7f * scale;
            var partGap = 6f * scale;
            var headerMargin = 6f * scale;
            // The header may span the screen width minus a margin on each side, and never less
            // than 1.
            var maxHeaderWidth = Mathf.Max(1f, screenWidth - headerMargin * 2f);
            var nameWidth = Measure(NameContent, _nameStyle);
            var partWidth = Measure(PartContent, _weakspotStyle);
            var numbersWidth = Measure(NumbersContent, _numbersStyle);
            // Natural width, with a bar width of 0 and no cap, decides whether the font must
            // shrink.
            var naturalHeaderWidth = BarPolicy.HeaderWidth(0f, nameWidth, partWidth, numbersWidth, sideGap, partGap, float.PositiveInfinity);
            // All three styles shrink one pixel at a time and are re-measured, until the header
            // fits or the minimum size is reached.
            while (naturalHeaderWidth > maxHeaderWidth && _nameStyle.fontSize > minimum)
            {
                SetFontSize(_nameStyle.fontSize - 1);
                nameWidth = Measure(NameContent, _nameStyle);
                partWidth = Measure(PartContent, _weakspotStyle);
                numbersWidth = Measure(NumbersContent, _numbersStyle);
                naturalHeaderWidth = BarPolicy.HeaderWidth(0f, nameWidth, partWidth, numbersWidth, sideGap, partGap, float.PositiveInfinity);
            }

            // If the minimum font is still too wide, only the name is trimmed. Its budget
            // subtracts the part, the numbers, two side gaps and one part gap per other item
            // present. For 400 px, part 80, numbers 90, sideGap 7 and partGap 6, that is 400 - 184
            // - 12 = 204.
            if (nameWidth > 0f && naturalHeaderWidth > maxHeaderWidth)
            {
                var maximumName = maxHeaderWidth
                    - (partWidth + numbersWidth + sideGap * 2f)
                    - Mathf.Max(0, (partWidth > 0f ? 1 : 0) + (numbersWidth > 0f ? 1 : 0)) * partGap;
                var maximumNameWidth = Mathf.Max(0f, maximumName);
                var characters = _labelName.Length;
                // The name drops one character at a time but keeps at least one. Each step
                // rebuilds the text from the full _name through TrimName.
                while (characters > 1 && nameWidth > maximumNameWidth)
                {
                    characters--;
                    NameContent.text = BarPolicy.TrimName(_name, characters);
                    nameWidth = Measure(NameContent, _nameStyle);
                }
            }

            // In glue mode the part text uses the fixed foam colour instead of the weakspot colour
            // option.
            var nameColor = ConfigColor(Plugin.EnemyBarNameColor, ref _nameColorSource, ref _nameColor, DefaultText);
            var partColor = _glueMode ? DefaultCfoamTag : ConfigColor(Plugin.EnemyBarWeakspotColor, ref _weakspotColorSource, ref _weakspotColor, DefaultWeakspot);
            var numbersColor = ConfigColor(Plugin.EnemyBarHealthTextColor, ref _healthTextColorSource, ref _healthTextColor, DefaultText);
            numbersWidth = Measure(NumbersContent, _numbersStyle);
            // Final header width, with the bar width and the width cap passed to HeaderWidth this
            // time.
            var headerWidth = BarPolicy.HeaderWidth(bar.width, nameWidth, partWidth, numbersWidth, sideGap, partGap, maxHeaderWidth);

            // The header row sits above the bar: its top is bar.y minus the row height minus 2 x
            // scale.
            var rowHeight = _nameStyle.fontSize + 8f * scale;
            var header = new Rect(bar.center.x - headerWidth * 0.5f,
                                  bar.y - (_nameStyle.fontSize + 8f * scale) - 2f * scale,
                                  headerWidth,
                                  rowHeight);
            // The header is kept inside the side margins. The outer Max keeps the clamp range
            // valid when the header is wider than the space left.
            header.x = Mathf.Clamp(header.x, headerMargin, Mathf.Max(headerMargin, screenWidth - headerMargin - headerWidth));
            header.y = Mathf.Max(header.y, 4f * scale);
            // The name and part are laid out left to right from the left side gap; the numbers are
            // placed against the right side gap.
            var cursor = header.x + sideGap;
            if (NameContent.text.Length > 0)
            {
                // One extra scale of width leaves room for the shadow, which is drawn offset by
                // that amount.
                var r = new Rect(cursor, header.y, nameWidth + scale, header.height);
                _nameOriginX = TextOriginX(r, _nameStyle, nameWidth);
                _nameOriginValid = true;
                DrawLabelText(NameContent, r, _nameStyle, nameColor, shadowColor, opacity, scale);
                cursor += nameWidth + (PartContent.text.Length > 0 ? partGap : 0f);
            }

            if (PartContent.text.Length > 0)
            {
                DrawLabelText(PartContent, new Rect(cursor, header.y, partWidth + scale, header.height), _weakspotStyle, partColor, shadowColor, opacity, scale);
            }

            if (NumbersContent.text.Length > 0)
            {
                // The numbers sit flush right inside the header.
                var left = header.xMax - sideGap - numbersWidth;
                DrawLabelText(NumbersContent, new Rect(left, header.y, numbersWidth + scale, header.height), _numbersStyle, numbersColor, shadowColor, opacity, scale);
            }
        }

        /// <summary>
        /// Asks BarPolicy for the x where the text inside the rectangle begins, from the style's
        /// padding, content offset and alignment.
        /// </summary>
        private static float TextOriginX(Rect rect, GUIStyle style, float contentWidth)
        {
            return BarPolicy.TextOriginX(rect.x, rect.width, contentWidth,
                                         style.padding.left, style.padding.right, style.contentOffset.x,
                                         AlignmentCode(style.alignment));
        }

        /// <summary>
        /// Reduces Unity's nine text anchors to BarPolicy's three horizontal alignment codes;
        /// upper, middle and lower rows map alike.
        /// </summary>
        private static int AlignmentCode(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    return BarPolicy.TextAlignCenter;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    return BarPolicy.TextAlignRight;
                default:
                    return BarPolicy.TextAlignLeft;
            }
        }

        private static void EnsureLabel(bool showName, bool showPart, bool showNumbers, string targetTag)
        {
            // Health is compared as rounded display values, so changes below the displayed
            // precision don't rebuild the label.
            var health = BarPolicy.DisplayValue(_health);
            var max = BarPolicy.DisplayValue(_maxHealth);
            // The label strings below are rebuilt only when one of their inputs changes.
            if (health == _labelHealth && max == _labelMaxHealth && showName == _labelNamed
                && showPart == _labelPartVisible && showNumbers == _labelNumbered
                && _glueMode == _labelFoamMode
                && string.Equals(_labelSourceName, _name, StringComparison.Ordinal)
                && string.Equals(_labelSourcePart, targetTag, StringComparison.Ordinal))
            {
                return;
            }

            _labelHealth = health;
            _labelMaxHealth = max;
            _labelNamed = showName; _labelPartVisible = showPart; _labelNumbered = showNumbers; _labelFoamMode = _glueMode;
            _labelSourceName = _name;
            _labelSourcePart = targetTag;
            // The cached name passes through TrimName; DrawLabel may trim it further for width.
            _labelName = showName ? BarPolicy.TrimName(_name) : string.Empty;
            _labelPart = showPart ? targetTag : string.Empty;
            _labelNumbers = showNumbers ? BarPolicy.Readout(_health, _maxHealth) : string.Empty;
        }

        /// <summary>
        /// Styles are built once. The weakspot style copies the bold left-aligned name style, the
        /// numbers are right-aligned in normal weight, and the stagger style is a non-wrapping
        /// normal-weight copy. Rich text is off, so tags in names render literally.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_nameStyle != null)
            {
                return;
            }

            _nameStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip,
                richText = false
            };
            _weakspotStyle = new GUIStyle(_nameStyle);
            _numbersStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Clip,
                richText = false
            };
            _staggerStyle = new GUIStyle(_nameStyle)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Normal,
                wordWrap = false
            };
        }

        /// <summary>
        /// The three header styles always share one size. The stagger style is null-checked here,
        /// though EnsureStyles creates it with the others.
        /// </summary>
        private static void SetFontSize(int size)
        {
            _nameStyle.fontSize = size;
            _weakspotStyle.fontSize = size;
            _numbersStyle.fontSize = size;
            if (_staggerStyle != null)
            {
                _staggerStyle.fontSize = size;
            }
        }

        /// <summary>
        /// Empty or null content measures 0, so absent items add no width to the header sums.
        /// </summary>
        private static float Measure(GUIContent content, GUIStyle style)
        {
            return content != null && !string.IsNullOrEmpty(content.text) ? style.CalcSize(content).x : 0f;
        }

        /// <summary>
        /// Draws a shadow copy offset by scale pixels right and down at 0.76 opacity, then the text
        /// itself at 0.96, both scaled by the fade opacity.
        /// </summary>
        private static void DrawLabelText(GUIContent content, Rect rect, GUIStyle style, Color color, Color shadow, float opacity, float scale)
        {
            if (content == null || string.IsNullOrEmpty(content.text) || rect.width <= 0f)
            {
                return;
            }
            GUI.color = WithAlpha(shadow, 0.76f * opacity);
            GUI.Label(new Rect(rect.x + scale, rect.y + scale, rect.width, rect.height), content, style);
            GUI.color = WithAlpha(color, 0.96f * opacity);
            GUI.Label(rect, content, style);
        }

        private static Color ConfigColor(ConfigEntry<string> entry, ref string source, ref Color cached, Color fallback)
        {
            // The option holds a hex string; the parsed colour is cached against the last string read,
            // so an unchanged value costs only a string comparison.
            var value = entry != null ? entry.Value : null;
            if (string.Equals(value, source, StringComparison.Ordinal))
            {
                return cached;
            }

            // A string that won't parse, including null, caches the fallback against that string,
            // so the bad value isn't parsed again every frame.
            source = value;
            if (!BarPolicy.TryParseHexColor(value, out var red, out var green, out var blue, out var opacity))
            {
                cached = fallback;
                return cached;
            }
            return cached = new Color(red, green, blue, opacity);
        }

        /// <summary>
        /// Scales the colour's existing alpha rather than replacing it, so a configured translucent
        /// colour stays translucent: an alpha of 0.5 times 0.8 gives 0.4.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, color.a * alpha);
        }

        /// <summary>
        /// Zero-sized rectangles are skipped. Otherwise the white texture is tinted by GUI.color,
        /// which stays changed after the call.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
        }

        /// <summary>
        /// The stagger status row under the bar: up to three lines, shrunk to fit the available width,
        /// merged into fewer rows where they fit, and drawn in the neutral stagger ink.
        /// </summary>
        private static void DrawStaggerRow(Rect bar, int screenWidth, int screenHeight, float opacity, Color shadowColor)
        {
            // && binds tighter than ||, so this returns when the option exists and is off, or when
            // there is no live target. The stagger row is therefore not drawn while the bar fades
            // out.
            if (Plugin.EnemyBarShowStaggerLine != null && !Plugin.EnemyBarShowStaggerLine.Value || !_haveTarget)
            {
                return;
            }
            if (string.IsNullOrEmpty(_labelStagger) || _staggerStyle == null || screenWidth <= 0 || screenHeight <= 0)
            {
                return;
            }

            var scale = BarPolicy.ResolutionScale(screenHeight);
            // The row starts under the name text when it is shown, otherwise at the bar's left edge.
            var desiredLeft = (Plugin.EnemyBarShowName == null || Plugin.EnemyBarShowName.Value) && _nameOriginValid
                                ? _nameOriginX : bar.x;
            // Width available from the chosen left edge; zero or less means that origin leaves no
            // room.
            var available = BarPolicy.StaggerAvailableWidth(desiredLeft, screenWidth, screenHeight);
            if (available <= 0f)
            {
                // No room from that origin: fall back to the row margin.
                desiredLeft = BarPolicy.StaggerRowMargin(screenHeight);
                available = BarPolicy.StaggerAvailableWidth(desiredLeft, screenWidth, screenHeight);
                if (available <= 0f)
                {
                    return;
                }
            }

            // One line per present category, in order: limb, torso, normal hitreact.
            var language = _partLanguage ?? "zh";
            // Localised tokens per category; an empty token means that category has nothing to
            // show.
            BarPolicy.StaggerTokens(_stagger, language, out var limbLabel, out var torsoLabel, out var normalLabel);
            var lineCount = 0;
            if (limbLabel.Length > 0) { StaggerLines[lineCount++] = limbLabel; }
            if (torsoLabel.Length > 0) { StaggerLines[lineCount++] = torsoLabel; }
            if (normalLabel.Length > 0) { StaggerLines[lineCount++] = normalLabel; }
            if (lineCount == 0)
            {
                return;
            }
            // The full stagger text, used when every line fits on one row.
            var combined = _labelStagger;

            // Shrink until the combined line fits (down to the minimum), then decide how many rows are needed.
            var size = BarPolicy.StaggerFontPixels(Plugin.EnemyBarNumberSize != null ? Plugin.EnemyBarNumberSize.Value : BarPolicy.DefaultNumberSize, screenHeight);
            var minimumPixels = BarPolicy.StaggerMinFontPixels(screenHeight);
            // The font shrinks one pixel at a time until the combined text fits or the minimum
            // size is reached; the line layout is then decided at that size.
            while (size > minimumPixels && MeasureAt(combined, size) > available)
            {
                size--;
            }

            var combinedWidth = MeasureAt(combined, size);
            var widestLine = 0f;
            for (var i = 0; i < lineCount; i++)
            {
                var lineWidth = MeasureAt(StaggerLines[i], size);
                if (lineWidth > widestLine) { widestLine = lineWidth; }
            }
            // The width of the first two lines joined. With two or fewer lines that is simply the
            // combined text.
            var pairWidth = lineCount <= 2 ? combinedWidth : MeasureAt(StaggerLines[0] + StaggerLines[1], size);
            var rows = BarPolicy.StaggerRows(available, combinedWidth, pairWidth, widestLine, lineCount);
            if (rows <= 1)
            {
                // One row shows the combined text.
                StaggerLines[0] = combined;
                lineCount = 1;
            }
            else if (rows == 2 && lineCount > 2)
            {
                // With two rows and three lines, the first two lines merge and the third goes on
                // the second row.
                StaggerLines[0] = StaggerLines[0] + StaggerLines[1]; StaggerLines[1] = StaggerLines[2]; lineCount = 2;
            }
            var maximumWidth = 0f;
            for (var i = 0; i < lineCount; i++)
            {
                // Any line still too wide is cut with an ellipsis. The widest result sets the
                // width shared by every row.
                StaggerLines[i] = ClampToWidth(StaggerLines[i], size, available);
                var lineWidth = MeasureAt(StaggerLines[i], size);
                if (lineWidth > maximumWidth) { maximumWidth = lineWidth; }
            }

            _staggerStyle.fontSize = size;
            var rowHeight = size + 8f * scale;
            var lineStride = rowHeight;
            var blockHeight = lineStride * lineCount;
            // Rows start below the bar. If the block would run past the bottom margin it moves up,
            // but never above one pixel below the bar.
            var rowTop = BarPolicy.StaggerRowY(bar.yMax, screenHeight);
            var verticalLimit = screenHeight - BarPolicy.StaggerRowMargin(screenHeight);
            if (rowTop + blockHeight > verticalLimit)
            {
                rowTop = Mathf.Max(bar.yMax + 1f, verticalLimit - blockHeight);
            }
            // The style's left padding and content offset are subtracted so the glyphs, not the
            // rectangle, start at desiredLeft; the result is kept at 0 or more.
            var rowX = BarPolicy.StaggerRowLeft(desiredLeft, maximumWidth, screenWidth, screenHeight)
                       - (_staggerStyle.padding.left + _staggerStyle.contentOffset.x);
            if (rowX < 0f) { rowX = 0f; }
            BarPolicy.StaggerInk(out var inkR, out var inkG, out var inkB);
            var staggerColor = new Color(inkR, inkG, inkB, 1f);
            // StaggerContent is reused for each row, overwritten just before each draw.
            for (var i = 0; i < lineCount; i++)
            {
                StaggerContent.text = StaggerLines[i];
                DrawLabelText(StaggerContent, new Rect(rowX, rowTop + i * lineStride, maximumWidth + scale, rowHeight),
                              _staggerStyle, staggerColor, shadowColor, opacity, scale);
            }
        }

        // Width of one candidate string at one size, with the plain stagger style.
        private static float MeasureAt(string text, int fontSize)
        {
            // Sets the stagger style's font size and StaggerContent's text as a side effect;
            // DrawStaggerRow sets both again before drawing.
            if (string.IsNullOrEmpty(text)) { return 0f; }
            _staggerStyle.fontSize = fontSize;
            StaggerContent.text = text;
            return _staggerStyle.CalcSize(StaggerContent).x;
        }

        // Ellipsis for a line still wider than the available width. Binary-searches the longest fitting prefix.
        private static string ClampToWidth(string text, int fontSize, float maxWidth)
        {
            // A non-finite or non-positive width, or empty text, yields an empty string.
            if (string.IsNullOrEmpty(text) || !KillPolicy.IsFinite(maxWidth) || maxWidth <= 0f) { return string.Empty; }
            if (MeasureAt(text, fontSize) <= maxWidth) { return text; }
            // Searches for the longest prefix that fits together with the ellipsis. Rounding mid
            // up ensures low always advances. If prefixes up to 6 fit in a 10-char text, the mids
            // 5, 8, 6, 7 end at 6.
            int low = 0, high = text.Length;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                StaggerContent.text = text.Substring(0, mid) + "…";
                if (_staggerStyle.CalcSize(StaggerContent).x <= maxWidth) { low = mid; } else { high = mid - 1; }
            }
            // When no prefix fits, only the ellipsis is returned.
            return low > 0 ? text.Substring(0, low) + "…" : "…";
        }

        /// <summary>
        /// Both values stay 0 when the damage component is missing or reading it throws.
        /// </summary>
        private static void ReadHealth(EnemyAgent enemy, out float health, out float maxHealth)
        {
            health = 0f;
            maxHealth = 0f;
            try
            {
                var damage = enemy.Damage;
                if (damage == null)
                {
                    return;
                }
                health = damage.Health;
                maxHealth = damage.HealthMax;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The stagger line's values: per body group the largest fixed break limit among intact
        /// destructible parts whose break is a Micro, Light or Heavy hitreact, and the normal
        /// hitreact budget. Any failure reads as None.
        /// </summary>
        private static BarPolicy.StaggerValues ReadStagger(EnemyAgent enemy)
        {
            // Limbs that are destroyed or have no destruction setup are skipped. Each other limb
            // adds its m_healthMax to the limb or torso group, chosen by its body part, if its
            // break triggers a qualifying hitreact.
            try
            {
                var damage = enemy.Damage;
                if (damage == null)
                {
                    return BarPolicy.StaggerValues.None;
                }
                var limbGroup = new BarPolicy.StaggerGroupBuilder();
                var torsoGroup = new BarPolicy.StaggerGroupBuilder();
                var limbs = damage.DamageLimbs;
                for (var i = 0; limbs != null && i < limbs.Length; i++)
                {
                    var limb = limbs[i];
                    var destruction = limb?.m_destruction;
                    if (limb == null || limb.IsDestroyed || destruction == null || !destruction.HasDestruction())
                    {
                        continue;
                    }
                    // Body part and hitreact are cast to int for BarPolicy's classifiers and for
                    // logging.
                    var part = (int)destruction.m_bodyPart;
                    var hitreact = (int)limb.HitreactOnLimbDestruction;
                    // A part whose break is no Micro, Light or Heavy hitreact joins neither group.
                    var group = BarPolicy.LimbBreakIsHitreact(hitreact) ? BarPolicy.BodyGroup(part) : BarPolicy.StaggerBodyGroup.Unknown;
                    if (group == BarPolicy.StaggerBodyGroup.Limbs)
                    {
                        limbGroup.Add(limb.m_healthMax);
                    }
                    else if (group == BarPolicy.StaggerBodyGroup.Torso)
                    {
                        torsoGroup.Add(limb.m_healthMax);
                    }
                    // Per-part diagnostics, gated by LogStaggerPartBudget.TryUse(24).
                    if (LogStaggerPartBudget.TryUse(24))
                    {
                        Plugin.Instance?.Log.LogInfo($"[BAR] stagger=part;enemyId={SafeDataId(enemy)};limb={i};bodyPart={part};hitreact={hitreact};group={group};healthMax={limb.m_healthMax}");
                    }
                }

                // The normal hitreact threshold is included only when BarPolicy considers it
                // usable; otherwise 0 is stored with the flag off.
                var threshold = damage.DamageUntilHitreact;
                var hasNormal = BarPolicy.IsUsableThreshold(threshold);
                var values = new BarPolicy.StaggerValues(limbGroup.Build(), torsoGroup.Build(), hasNormal, hasNormal ? threshold : 0f);
                if (LogStaggerBudget.TryUse(8))
                {
                    // The log line is always built in English, whatever the display language.
                    Plugin.Instance?.Log.LogInfo($"[BAR] stagger=read;enemyId={SafeDataId(enemy)};line={BarPolicy.StaggerLine(values, "en")};damageUntilHitreact={threshold}");
                }
                return values;
            }
            catch (Exception exception)
            {
                if (LogStaggerBudget.TryUse(8))
                {
                    Plugin.Instance?.Log.LogInfo($"[BAR] stagger=none;reason={exception.Message}");
                }
                return BarPolicy.StaggerValues.None;
            }
        }

        /// <summary>
        /// int.MinValue marks an unreadable id; Tick treats it as "same target" rather than as a
        /// new one.
        /// </summary>
        private static int SafeId(EnemyAgent enemy)
        {
            try
            {
                return enemy.GetInstanceID();
            }
            catch
            {
                return int.MinValue;
            }
        }

        /// <summary>
        /// 0 marks an unreadable data id; it still goes to EnemyNames.Resolve and the log lines.
        /// </summary>
        private static uint SafeDataId(EnemyAgent enemy)
        {
            try
            {
                return enemy.EnemyDataID;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Clears the live target and stored anchor, and sets the lost timer to its cap rather than
        /// 0, so no fade-out is counted up from zero.
        /// </summary>
        private static void Drop()
        {
            _target = null;
            _haveTarget = false;
            _hasAnchor = false;
            _shownFor = 0f;
            _lostFor = BarPolicy.DroppedLostSeconds;
        }

        /// <summary>
        /// Only focus changes are logged. _wasFocused updates even when logging is off, so turning
        /// it on later doesn't report an old transition.
        /// </summary>
        private static void LogFocus(bool focused)
        {
            if (focused == _wasFocused)
            {
                return;
            }
            _wasFocused = focused;
            if (Plugin.EnemyBarLogFocus == null || !Plugin.EnemyBarLogFocus.Value)
            {
                return;
            }
            if (FocusChangeBudget.TryUse(16))
            {
                var current = Plugin.Instance;
                if (current != null)
                {
                    current.Log.LogInfo($"[BAR] reason={EnemyFocus.Reason};focused={focused};hits={EnemyFocus.HitsSeen};enemyHits={EnemyFocus.EnemyHits};mask=0x{EnemyFocus.MaskValue:X8};distance={EnemyFocus.Distance:0.0}m");
                }
            }
        }

        /// <summary>
        /// Warnings carry the stage name ("tick" or "draw") and are gated by
        /// WarningBudget.TryUse(5).
        /// </summary>
        private static void Warn(string stage, string detail)
        {
            if (WarningBudget.TryUse(5))
            {
                Plugin.Instance?.Log.LogWarning($"[BAR] {stage}: {detail}");
            }
        }

        /// <summary>
        /// Fallback colours used when a colour option is absent or unparseable. The foam tag colour
        /// comes from BarPolicy constants and has no config option.
        /// </summary>
        private static readonly Color DefaultBorder = new Color(0.043f, 0.055f, 0.062f, 1f);
        private static readonly Color DefaultTrack = new Color(0.086f, 0.100f, 0.110f, 1f);
        private static readonly Color DefaultGhost = new Color(0.660f, 0.690f, 0.700f, 1f);
        private static readonly Color DefaultText = new Color(0.910f, 0.925f, 0.920f, 1f);
        private static readonly Color DefaultWeakspot = new Color(0.937f, 0.298f, 0.298f, 1f);
        private static readonly Color DefaultCfoamTag = new Color(BarPolicy.CfoamTagRed, BarPolicy.CfoamTagGreen, BarPolicy.CfoamTagBlue, 1f);
        private static readonly Color DefaultFillYellow = new Color(0.902f, 0.722f, 0.298f, 1f);
        private static readonly Color DefaultFillRed = new Color(0.937f, 0.298f, 0.298f, 1f);
        /// <summary>
        /// Parsed-colour caches, paired with the *ColorSource strings above and updated only
        /// through ConfigColor.
        /// </summary>
        private static Color _nameColor = DefaultText;
        private static Color _weakspotColor = DefaultWeakspot;
        private static Color _healthTextColor = DefaultText;
        private static Color _fillColor = DefaultText;
        private static Color _fillYellowColor = DefaultFillYellow;
        private static Color _fillRedColor = DefaultFillRed;
        private static Color _ghostColor = DefaultGhost;
        private static Color _trackColor = DefaultTrack;
        private static Color _borderColor = DefaultBorder;
        /// <summary>
        /// Shared content objects whose text is overwritten before each measure or draw.
        /// </summary>
        private static readonly GUIContent NameContent = new GUIContent();
        private static readonly GUIContent PartContent = new GUIContent();
        private static readonly GUIContent NumbersContent = new GUIContent();
        private static readonly GUIContent StaggerContent = new GUIContent();

        // Fixed three-slot scratch for the rendered stagger lines, reused every frame.
        private static readonly string[] StaggerLines = new string[BarPolicy.MaxStaggerTokens];
        /// <summary>
        /// Stagger values for the current target. _labelStagger is their combined text line, and
        /// _staggerTargetId records which target they were read from.
        /// </summary>
        private static BarPolicy.StaggerValues _stagger = BarPolicy.StaggerValues.None;
        private static string _labelStagger = string.Empty;
        private static int _staggerTargetId = int.MinValue;

        // Weakspot, foam tag and stagger state are refreshed at most once per WeakspotRefreshSeconds
        // unless the target, language or weapon changes.
        private static string _name = string.Empty;
        /// <summary>
        /// Current weakspot tag and foam tag. At most one is non-empty after a refresh, depending
        /// on glue mode.
        /// </summary>
        private static string _weakspotPart = string.Empty;
        private static string _foamTag = string.Empty;
        /// <summary>
        /// EnemyNames revision the current _name was resolved at; -1 forces a resolve.
        /// </summary>
        private static int _nameRevision = -1;
        private static float _weakspotRefreshAt = float.NegativeInfinity;
        private static int _targetId = int.MinValue;
        /// <summary>
        /// Separate budgets so each log category is rate-limited on its own.
        /// </summary>
        private static readonly DiagnosticBudget WarningBudget = new DiagnosticBudget();
        private static readonly DiagnosticBudget LogStaggerBudget = new DiagnosticBudget();
        private static readonly DiagnosticBudget LogStaggerPartBudget = new DiagnosticBudget();
        private static readonly DiagnosticBudget FocusChangeBudget = new DiagnosticBudget();
        private static readonly DiagnosticBudget FocusAcquiredBudget = new DiagnosticBudget();

        // The visible label, cached by its inputs.
        private static string _labelName = string.Empty;
        /// <summary>
        /// Cached part and health strings, with the integer display health they were built from.
        /// </summary>
        private static string _labelPart = string.Empty;
        private static string _labelNumbers = string.Empty;
        private static int _labelHealth = int.MinValue;
        private static int _labelMaxHealth = int.MinValue;
    }
}
