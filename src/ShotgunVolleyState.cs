/*
 * Holds the single current shotgun volley and decides, for each hit, whether it merges into that
 * volley's batch, is suppressed, or is drawn at once. BeginShot runs for each fire: it drains any
 * previous volley through End, then, when allowed, opens a scope on the given stack and adopts it.
 * Capture tests each hit against the volley's time window, categories, origin and shooter before
 * adding it to the batch, and Describe explains why a non-shotgun bullet hit was not captured.
 * ShouldEnd is polled to count quiet ticks and decide when End should drain the volley.
 */
namespace SelroTra.GTFOKillFeed;


/// <summary>
/// The shotgun-volley facts behind the merge-vs-immediate decisions.
/// Owns the current volley scope.
/// </summary>
internal sealed class ShotgunVolleyState
{
    /// <summary>
    /// The only reference to the current volley; End, Forget and Clear release it, and Adopt
    /// replaces it.
    /// </summary>
    private ShotgunDamageNumberScope? _scope;

    internal ShotgunDamageNumberScope? Scope => _scope;

    /// <summary>The still-open fire's own continuing clip, not a new one.</summary>
    internal bool IsSameShot(long ownerHandle, int frame)
        => _scope is not null
            && ownerHandle != 0
            && _scope.OwnerHandle == ownerHandle
            && _scope.FireFrame == frame;

    /// <summary>Makes the given scope the current volley.</summary>
    internal void Adopt(ShotgunDamageNumberScope scope)
    {
        // Adopt does not drain the scope it replaces, which is why BeginShot calls End before
        // adopting.
        _scope = scope;
    }

    /// <summary>
    /// A fresh clip whose shooter differs from the pinned volley owner.
    /// </summary>
    internal bool IsForeignShot(long fireOwnerHandle)
        => _scope is not null
           && FeedbackPolicy.IsForeignVolleyOwner(_scope.OwnerHandle, fireOwnerHandle);

    /// <summary>Releases the current volley if it is the given scope.</summary>
    internal void Forget(ShotgunDamageNumberScope? scope)
    {
        // The reference comparison means a stale scope cannot release a newer volley that has
        // already replaced it.
        if (ReferenceEquals(_scope, scope))
        {
            _scope = null;
        }
    }

    /// <summary>
    /// Whether a hit of the given category and origin still belongs to the
    /// current volley's capture window.
    /// </summary>
    internal bool IsWindowOpen(
        float now,
        uint gearCategoryId,
        DamageOrigin origin,
        ulong shooterLookup = 0,
        bool nestedSameShot = false)
        => _scope is not null && FeedbackPolicy.IsVolleyHit(
            FeedbackPolicy.IsPelletCaptureWindow(_scope.StartTime, now, _scope.Drained),
            _scope.GearCategoryId,
            _scope.PelletCategoryId,
            gearCategoryId,
            origin,
            nestedSameShot,
            _scope.ShooterLookup,
            shooterLookup);

    /// <summary>The given fire scope is the current, not yet drained volley.</summary>
    internal bool IsBodyHit(ShotgunDamageNumberScope? fireScope)
        => fireScope is not null && !fireScope.Drained && ReferenceEquals(_scope, fireScope);

    /// <summary>
    /// Passes frame 0, so the frame delta is reported as 0, and keeps only whether the hit was
    /// taken.
    /// </summary>
    internal bool TryCapture(
        long enemyIdentity,
        float x,
        float y,
        float z,
        float damage,
        HitKind kind,
        uint gearCategoryId,
        DamageOrigin origin,
        float now,
        ulong shooterLookup = 0,
        bool nestedSameShot = false,
        float staggerDamage = 0f)
        => Capture(
            enemyIdentity,
            x,
            y,
            z,
            damage,
            kind,
            gearCategoryId,
            origin,
            shooterLookup,
            nestedSameShot,
            now,
            0,
            staggerDamage).Taken;

    internal PelletCaptureDecision Capture(
        long enemyIdentity,
        float x,
        float y,
        float z,
        float damage,
        HitKind kind,
        uint gearCategoryId,
        DamageOrigin origin,
        ulong shooterLookup,
        bool nestedSameShot,
        float now,
        int frame,
        float staggerDamage = 0f)
    {
        // Checks run in a fixed order and the first failure sets the refusal: no volley, closed
        // window, non-volley hit, hidden numbers, merging off, then batch rejection. Only a hit
        // that passes all of them changes the batch or the scope's counters.
        var scope = _scope;
        if (scope is null)
        {
            return new PelletCaptureDecision(
                PelletDecision.Immediate,
                PelletRefusal.NoVolley,
                false,
                0,
                gearCategoryId,
                origin,
                0f,
                0,
                0,
                enemyIdentity != 0,
                nestedSameShot,
                0,
                ShooterState(null, shooterLookup));
        }

        var age = now - scope.StartTime;
        // A frame of 0 or less means no frame is known and gives a delta of 0; frame 105 against
        // fire frame 100 gives 5.
        var frameDelta = frame > 0 ? frame - scope.FireFrame : 0;
        var targetKnown = enemyIdentity != 0;
        var shooter = ShooterState(scope, shooterLookup);
        // The scope's Drained flag goes into the window test, so a volley already ended by End is
        // refused here even while it is still held.
        if (!FeedbackPolicy.IsPelletCaptureWindow(scope.StartTime, now, scope.Drained))
        {
            return Refuse(PelletRefusal.Window, scope, gearCategoryId, origin, age, frameDelta, targetKnown, nestedSameShot, shooter);
        }

        if (!FeedbackPolicy.IsVolleyHit(
            true,
            scope.GearCategoryId,
            scope.PelletCategoryId,
            gearCategoryId,
            origin,
            nestedSameShot,
            scope.ShooterLookup,
            shooterLookup))
        {
            // For a non-volley hit, a non-bullet origin is reported first, then a shooter key that
            // differs from the pinned one, and otherwise a category mismatch.
            return Refuse(
                origin != DamageOrigin.Bullet ? PelletRefusal.Origin :
                shooter == PelletShooter.Foreign ? PelletRefusal.Shooter :
                PelletRefusal.Category,
                scope,
                gearCategoryId,
                origin,
                age,
                frameDelta,
                targetKnown,
                nestedSameShot,
                shooter);
        }

        // With numbers hidden, the hit is Suppressed, so it is taken and not drawn, but nothing is
        // added to the batch and the pellet count is not advanced.
        if (FeedbackPolicy.ShouldSuppressShotgunDamageNumber(true, false, scope.ShowNumbers))
        {
            return new PelletCaptureDecision(
                PelletDecision.Suppressed,
                PelletRefusal.Hidden,
                true,
                scope.GearCategoryId,
                gearCategoryId,
                origin,
                age,
                frameDelta,
                scope.PelletHits,
                targetKnown,
                nestedSameShot,
                scope.PelletCategoryId,
                shooter);
        }

        // With merging off, the hit is refused and drawn immediately even though it belongs to the
        // volley.
        if (!FeedbackPolicy.ShouldMergeShotgunDamageNumbers(true, scope.MergePellets))
        {
            return Refuse(PelletRefusal.NotMerging, scope, gearCategoryId, origin, age, frameDelta, targetKnown, nestedSameShot, shooter);
        }

        // A false return means a zero enemy identity (Target) or a non-finite or negative value
        // (Value); the router then draws the hit immediately.
        if (!scope.Batch.Add(enemyIdentity, x, y, z, damage, kind, staggerDamage))
        {
            return Refuse(
                targetKnown ? PelletRefusal.Value : PelletRefusal.Target,
                scope,
                gearCategoryId,
                origin,
                age,
                frameDelta,
                targetKnown,
                nestedSameShot,
                shooter);
        }

        // Learn the pellet category only from a nested same-fire hit or one
        // that carries the fire's own gear category.
        if (scope.PelletCategoryId == 0 && gearCategoryId != 0
            && (nestedSameShot || gearCategoryId == scope.GearCategoryId))
        {
            // This is set once per volley; later captures keep the first learned category, which
            // IsVolleyHit then receives.
            scope.PelletCategoryId = gearCategoryId;
        }

        if (nestedSameShot)
        {
            scope.NestedHits++;
        }

        // NotePellet bumps PelletHits, stamps LastPelletAt and resets QuietTicks, which restarts
        // the silence timing in ShouldEnd. The VolleyPellets value returned below already includes
        // this hit.
        scope.NotePellet(now);
        return new PelletCaptureDecision(
            PelletDecision.Merged,
            PelletRefusal.None,
            true,
            scope.GearCategoryId,
            gearCategoryId,
            origin,
            age,
            frameDelta,
            scope.PelletHits,
            targetKnown,
            nestedSameShot,
            scope.PelletCategoryId,
            shooter);
    }

    /// <summary>
    /// Explains a hit without touching the batch or counters. The router calls this only for
    /// non-shotgun, non-preview bullet hits. With no volley or a closed window, the refusal is
    /// None, so NeedsReport is false. Otherwise the refusal is Shooter or NotClassified, both of
    /// which NeedsReport surfaces.
    /// </summary>
    internal PelletCaptureDecision Describe(
        long enemyIdentity,
        uint hitCategoryId,
        DamageOrigin origin,
        ulong shooterLookup,
        bool nestedSameShot,
        float now,
        int frame)
    {
        var scope = _scope;
        if (scope is null || !FeedbackPolicy.IsPelletCaptureWindow(scope.StartTime, now, scope.Drained))
        {
            return new PelletCaptureDecision(
                PelletDecision.Immediate,
                PelletRefusal.None,
                false,
                0,
                hitCategoryId,
                origin,
                0f,
                0,
                0,
                enemyIdentity != 0,
                false,
                0,
                PelletShooter.Unknown);
        }

        var shooter = ShooterState(scope, shooterLookup);
        var refusal = shooter == PelletShooter.Foreign
            ? PelletRefusal.Shooter
            : PelletRefusal.NotClassified;
        return new PelletCaptureDecision(
            PelletDecision.Immediate,
            refusal,
            true,
            scope.GearCategoryId,
            hitCategoryId,
            origin,
            now - scope.StartTime,
            frame > 0 ? frame - scope.FireFrame : 0,
            scope.PelletHits,
            enemyIdentity != 0,
            nestedSameShot,
            scope.PelletCategoryId,
            shooter);
    }

    /// <summary>
    /// Unknown whenever either side lacks a shooter key (0); otherwise it is an exact key
    /// comparison.
    /// </summary>
    private static PelletShooter ShooterState(ShotgunDamageNumberScope? scope, ulong hitShooterLookup)
    {
        if (scope is null || scope.ShooterLookup == 0 || hitShooterLookup == 0)
        {
            return PelletShooter.Unknown;
        }
        return scope.ShooterLookup == hitShooterLookup ? PelletShooter.Same : PelletShooter.Foreign;
    }

    /// <summary>
    /// The hit stays Immediate, but the volley's categories and pellet count are still recorded so
    /// the diagnostic shows what the hit was compared against.
    /// </summary>
    private static PelletCaptureDecision Refuse(
        PelletRefusal refusal,
        ShotgunDamageNumberScope scope,
        uint hitCategory,
        DamageOrigin origin,
        float age,
        int frameDelta,
        bool targetKnown,
        bool nestedSameShot,
        PelletShooter shooter)
        => new(
            PelletDecision.Immediate,
            refusal,
            true,
            scope.GearCategoryId,
            hitCategory,
            origin,
            age,
            frameDelta,
            scope.PelletHits,
            targetKnown,
            nestedSameShot,
            scope.PelletCategoryId,
            shooter);

    /// <summary>Stamps this frame's quiet tick before the drain decision.</summary>
    internal bool ShouldEnd(float now)
    {
        var scope = _scope;
        if (scope is null)
        {
            return false;
        }

        // QuietTicks counts consecutive polls on which silence had elapsed; any poll on which it
        // had not resets the count to 0, and the drain decision below sees the updated count.
        if (FeedbackPolicy.SilenceElapsed(scope.PelletHits, scope.LastPelletAt, now))
        {
            scope.QuietTicks++;
        }
        else
        {
            scope.QuietTicks = 0;
        }

        return FeedbackPolicy.ShouldDrainVolley(
            scope.PelletHits,
            scope.StartTime,
            scope.LastPelletAt,
            now,
            scope.Drained,
            scope.QuietTicks);
    }

    /// <summary>
    /// One shotgun fire's registration.
    /// </summary>
    /// <remarks>
    /// In order:
    /// <list type="number">
    /// <item>A zero owner is unattributable: drain the current volley, then
    /// skip registration.</item>
    /// <item>A repeated, non-foreign owner/frame is the same fire and returns
    /// without a new window.</item>
    /// <item>Otherwise the current volley is drained, and a fresh window is
    /// opened and adopted when the fire opens a volley.</item>
    /// </list></remarks>
    internal ShotOpenResult BeginShot(
        long owner,
        int frame,
        float now,
        uint category,
        int expectedPellets,
        bool show,
        bool merge,
        VolleyEntry entry,
        bool opensVolley,
        ulong shooterLookup,
        ShotgunDamageNumberScopeStack stack,
        out ShotgunDamageNumberScope? opened,
        out ShotgunDamageNumberScope? settled,
        out int settledFrames)
    {
        // The out values are reset first, so every return path leaves them defined.
        opened = null;
        settled = null;
        settledFrames = 0;
        // Owner 0 cannot open a volley, but the running volley is still drained so its pellets are
        // not credited to an unknown fire.
        if (!CanOpenVolley(owner))
        {
            settled = End(frame, out settledFrames);
            return ShotOpenResult.Unattributable;
        }

        // A same owner and frame that is not foreign returns without draining, so the current
        // volley keeps collecting pellets from the same fire.
        if (!IsForeignShot(owner) && IsSameShot(owner, frame))
        {
            return ShotOpenResult.SameShot;
        }

        // Any other fire drains the current volley first, so pellets from an earlier fire never
        // merge with the new one.
        settled = End(frame, out settledFrames);
        if (!opensVolley)
        {
            return ShotOpenResult.SettledOnly;
        }

        // stack.Begin links the new scope to the stack's current one; this state holds it only
        // through Adopt.
        opened = stack.Begin(show, merge, frame, category, now, expectedPellets, owner, entry, shooterLookup);
        Adopt(opened);
        return ShotOpenResult.Opened;
    }

    /// <summary>Drains the scope (frame span taken before ownership is released).</summary>
    internal ShotgunDamageNumberScope? End(int currentFrame, out int frames)
    {
        var scope = _scope;
        frames = 0;
        if (scope is null)
        {
            return null;
        }

        // A torn-down clip may still flush, but none of its pellet
        // hits may attach to a live volley.
        _scope = null;
        // Drained is set before the frame span is taken; it makes IsBodyHit false for this scope
        // and closes its capture window.
        scope.Drained = true;
        // The frame span is inclusive: fire frame 100 ended at frame 102 gives 3, and a current
        // frame at or before the fire frame gives 1.
        frames = scope.FrameSpan(currentFrame);
        return scope;
    }

    internal static bool CanOpenVolley(long ownerHandle)
        => ownerHandle != 0;

    /// <summary>
    /// Unlike End, this drops the volley without marking it Drained or returning it for a flush.
    /// </summary>
    internal void Clear() => _scope = null;
}
