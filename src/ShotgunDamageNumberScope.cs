namespace SelroTra.GTFOKillFeed;

using System;

/// <summary>One shotgun fire's damage-number attribution state.</summary>
/// <remarks>
/// Non-owning: <see cref="ShotgunVolleyState"/> adopts/forgets scopes;
/// <see cref="ShotgunDamageNumberScopeStack"/> links them through
/// <see cref="Previous"/>.
/// </remarks>
internal sealed class ShotgunDamageNumberScope
{
    internal readonly ShotgunDamageNumberScope Previous;
    internal readonly ShotgunDamageNumberBatch Batch = new();
    internal readonly bool ShowNumbers;
    internal readonly bool MergePellets;
    internal readonly int FireFrame;
    internal readonly float StartTime;
    // Declared pellet count (0 = unknown).
    internal readonly int ExpectedPellets;
    internal readonly long OwnerHandle;
    // Entry this volley was opened with.
    internal readonly VolleyEntry Entry;
    // The fire's gear category.
    internal uint GearCategoryId;
    // Learned from the first merged pellet that is nested in the same fire
    // or carries the fire's own gear category.
    internal uint PelletCategoryId;
    // Lookup key of the firing gun's shooter, pinned at open. 0 = unknown.
    internal readonly ulong ShooterLookup;
    /// <summary>
    /// Counts only merged pellets flagged nestedSameShot, while PelletHits counts every merged
    /// pellet.
    /// </summary>
    internal int NestedHits;
    internal float LastPelletAt;
    internal int PelletHits;
    /// <summary>
    /// Consecutive ShouldEnd calls on which silence had elapsed. NotePellet resets it to 0.
    /// </summary>
    internal int QuietTicks;
    /// <summary>
    /// Set by ShotgunVolleyState.End. IsPelletCaptureWindow receives it, so a drained scope stops
    /// taking pellets.
    /// </summary>
    internal bool Drained;

    internal ShotgunDamageNumberScope(
        ShotgunDamageNumberScope previous,
        bool showNumbers,
        bool mergePellets,
        int fireFrame,
        uint gearCategoryId,
        float startTime = 0f,
        int expectedPellets = 0,
        long ownerHandle = 0,
        VolleyEntry entry = VolleyEntry.Shotgun,
        ulong shooterLookup = 0)
    {
        Previous = previous;
        ShowNumbers = showNumbers;
        MergePellets = mergePellets;
        FireFrame = fireFrame;
        GearCategoryId = gearCategoryId;
        StartTime = startTime;
        // Silence is measured from the fire itself until the first pellet lands.
        LastPelletAt = startTime;
        ExpectedPellets = expectedPellets;
        OwnerHandle = ownerHandle;
        Entry = entry;
        ShooterLookup = shooterLookup;
    }

    internal void NotePellet(float now)
    {
        PelletHits++;
        LastPelletAt = now;
        QuietTicks = 0;
    }

    /// <summary>
    /// Inclusive and at least 1: fired on frame 10 and ended on frame 12 gives 3, while the same
    /// frame or an earlier current frame gives 1.
    /// </summary>
    internal int FrameSpan(int currentFrame)
        => Math.Max(1, currentFrame - FireFrame + 1);
}

/// <summary>
/// Scopes form a singly linked stack through Previous. Begin pushes the new scope on top.
/// </summary>
internal sealed class ShotgunDamageNumberScopeStack
{
    private ShotgunDamageNumberScope? _current;

    internal ShotgunDamageNumberScope? Current => _current;

    internal ShotgunDamageNumberScope Begin(
        bool showNumbers,
        bool mergePellets,
        int fireFrame,
        uint gearCategoryId,
        float startTime = 0f,
        int expectedPellets = 0,
        long ownerHandle = 0,
        VolleyEntry entry = VolleyEntry.Shotgun,
        ulong shooterLookup = 0)
    {
        var scope = new ShotgunDamageNumberScope(
            _current,
            showNumbers,
            mergePellets,
            fireFrame,
            gearCategoryId,
            startTime,
            expectedPellets,
            ownerHandle,
            entry,
            shooterLookup);
        _current = scope;
        return scope;
    }

    internal bool TryEnd(ShotgunDamageNumberScope? scope)
    {
        // Only the top scope can end. Ending any other scope returns false and leaves the stack as
        // it was.
        if (scope is null || !ReferenceEquals(_current, scope))
        {
            return false;
        }

        // Non-owning: the caller drains the batch and owns the scope's lifetime.
        _current = scope.Previous;
        return true;
    }
}

/// <summary>
/// Current focal enemy for one active shotgun body hit.
/// Explicit nesting prevents a nested target's exit from wiping the scope of
/// its parent.
/// </summary>
internal sealed class ShotgunDamageTargetScopeStack
{
    private long _current;

    internal long Current => _current;

    /// <summary>
    /// The returned target must be passed back to Exit so the enclosing target is restored.
    /// </summary>
    internal long Enter(long target)
    {
        var previous = _current;
        _current = target;
        return previous;
    }

    internal void Exit(long previous)
    {
        _current = previous;
    }
}

internal enum VolleyEntry { Shotgun, ShotgunSynced, BulletWeapon, BulletWeaponSynced }
