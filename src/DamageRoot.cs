/*
 * Plain mutable records with no behaviour of their own. DamageRoot gathers the fields for one
 * damage event on an enemy pointer: health before the hit, source and limb flags, credit and
 * processing flags, hit geometry, and stagger values captured before the hit. DamageScope and
 * DamageOriginScope each hold a Previous reference, so instances can be chained as linked stacks.
 */
namespace SelroTra.GTFOKillFeed;

internal sealed class DamageRoot
{
    internal nint EnemyPointer;
    internal float HealthBefore;
    internal bool LocalSource;
    internal bool LimbObserved;
    internal bool Weakspot;
    internal bool Credited;
    internal bool HitRecorded;
    internal bool HasValue;
    internal bool Processed;
    internal bool ClientHitSeen;
    internal bool SourceKnown;
    internal ulong PlayerLookup;
    internal HitKind Kind;
    internal DamageOrigin Origin;
    internal float Damage;
    internal UnityEngine.Vector3 Position;
    internal UnityEngine.Vector3 Direction;
    internal uint GearCategoryId;
    internal bool StaggerSeen;
    internal int StaggerDecidedType;
    internal bool StaggerBeforeCaptured;
    internal bool StaggerAccumulatorKnown;
    internal float StaggerAccumulatorBefore;
    internal bool StaggerForbidden;
    internal bool StaggerReactionKnown;
    internal int StaggerReactionBefore;
}

internal sealed class DamageScope
{
    internal DamageScope Previous;
    internal DamageRoot Root;
    internal int ImpactId;
}

internal sealed class DamageOriginScope
{
    internal DamageOriginScope Previous;
    internal nint EnemyPointer;
    internal DamageOrigin Origin;
}
