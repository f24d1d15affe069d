namespace SelroTra.GTFOKillFeed;


/// <summary>
/// Every visible hit is represented here before it is drawn.
/// <see cref="Immediate"/> is drawn at once;
/// <see cref="Merged"/> and <see cref="Suppressed"/> are captured shotgun
/// pellets; <see cref="Dropped"/> is the display-off case.
/// </summary>
internal enum DamageNumberRoute
{
    Immediate,
    Dropped,
    Merged,
    Suppressed,
}

/// <summary>Outcome of one shotgun registration, from <see cref="ShotgunVolleyState.BeginShot"/>.</summary>
internal enum ShotOpenResult
{
    /// <summary>Same owner and fire frame: the fire's own continuing clip.</summary>
    SameShot,

    /// <summary>The fire has no owner to attribute it to; the previous
    /// volley was drained.</summary>
    Unattributable,

    /// <summary>A fresh window was opened and adopted.</summary>
    Opened,

    /// <summary>The previous volley was drained without opening a new one.</summary>
    SettledOnly,
}

/// <summary>Result of deciding how one damage display should be handled.</summary>
internal readonly struct DamageNumberDecision
{
    internal DamageNumberDecision(DamageNumberRoute route, PelletCaptureDecision capture, bool isShotgun)
    {
        Route = route;
        Capture = capture;
        IsShotgun = isShotgun;
    }

    internal readonly DamageNumberRoute Route;
    internal readonly PelletCaptureDecision Capture;
    internal readonly bool IsShotgun;

    /// <summary>True only for a diagnostic that must remain observable:
    /// an uncaptured shotgun hit with a refusal, or a non-shotgun hit that is
    /// unclassified or from a foreign shooter.</summary>
    internal bool NeedsReport => !Capture.Taken && Capture.Refusal != PelletRefusal.None
        && (IsShotgun
            || Capture.Refusal == PelletRefusal.NotClassified
            || Capture.Refusal == PelletRefusal.Shooter);
}

/// <summary>Pure routing policy for damage-number display handlers.</summary>
internal static class DamageNumberRouter
{
    /// <summary>
    /// Classifies the hit, applies the display settings, then either draws it at once or offers it
    /// to the current volley.
    /// </summary>
    internal static DamageNumberDecision Decide(
        bool masterEnabled,
        bool showShotgunNumbers,
        bool preview,
        DamageOrigin origin,
        uint hitCategory,
        bool knownShotgunCategory,
        bool activeFireCategory,
        ulong shooterLookup,
        bool nestedSameShot,
        ShotgunVolleyState? volley,
        long target,
        float x,
        float y,
        float z,
        float damage,
        HitKind kind,
        float now,
        int frame,
        float staggerDamage = 0f)
    {
        var shotgun = FeedbackPolicy.IsShotgunDamageNumber(preview, origin, knownShotgunCategory, activeFireCategory);
        if (!FeedbackPolicy.ShouldDisplayDamageNumber(masterEnabled, showShotgunNumbers, shotgun))
        {
            // Dropped hits carry no capture data.
            return new DamageNumberDecision(DamageNumberRoute.Dropped, default, shotgun);
        }

        // Previews and non-shotgun hits are never captured, nor is anything captured without
        // volley state.
        if (!shotgun || preview || volley is null)
        {
            return new DamageNumberDecision(DamageNumberRoute.Immediate,
                !shotgun && !preview && volley is not null && origin == DamageOrigin.Bullet
                    ? volley.Describe(
                        target,
                        hitCategory,
                        origin,
                        shooterLookup,
                        nestedSameShot,
                        now,
                        frame)
                    : default,
                shotgun);
        }

        var capture = volley.Capture(
            target,
            x,
            y,
            z,
            damage,
            kind,
            hitCategory,
            origin,
            shooterLookup,
            nestedSameShot,
            now,
            frame,
            staggerDamage);
        // Refused shotgun hits are drawn at once and keep their refusal for reporting.
        if (!capture.Taken)
        {
            return new DamageNumberDecision(DamageNumberRoute.Immediate, capture, true);
        }

        // Both routes mean the hit is not drawn now. Merged pellets appear later with the drained
        // batch.
        return new DamageNumberDecision(
            capture.Suppressed ? DamageNumberRoute.Suppressed : DamageNumberRoute.Merged,
            capture,
            true);
    }
}
