/*
 * Holds mutable per-hit records: DamageRoot gathers one hit's enemy, health before the hit,
 * source, limb and outcome flags, and DamageScope chains scopes through Previous.
 */
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

internal sealed class DamageRoot {
    internal nint EnemyPointer;
    internal float HealthBefore;
    internal bool LocalSource;
    internal bool LimbObserved;
    internal bool Weakspot;
    internal bool Credited;
    internal bool HitRecorded;
    internal bool HasValue;
    internal bool Processed;
    internal ulong PlayerLookup;
    internal HitKind Kind;
    internal float Damage;
    internal Vector3 Position;
    internal Vector3 Direction;
}

internal sealed class DamageScope {
    internal DamageScope? Previous;
    internal DamageRoot Root = null!;
}
