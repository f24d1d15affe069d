/*
 * Accumulates shotgun pellet hits per enemy and turns them into one merged damage number per
 * enemy. Add checks a hit, creates an accumulator the first time an enemy is seen, and otherwise
 * sums that hit's position, damage and trigger share into the existing accumulator. A list keeps
 * first-hit order while a dictionary finds the same accumulator by enemy identity. Drain emits one
 * record per enemy in that order, averaging positions over the pellet count, and then empties both
 * collections so the batch can be reused for the next volley.
 */
namespace SelroTra.GTFOKillFeed;

using System;
using System.Collections.Generic;

/// <summary>
/// One enemy's merged result: the averaged hit position, the summed damage and the number of
/// pellets folded into it.
/// </summary>
internal readonly struct MergedShotgunDamageNumber
{
    internal MergedShotgunDamageNumber(
        long enemyIdentity,
        float x,
        float y,
        float z,
        float damage,
        HitKind kind,
        int pelletHits,
        float triggerDamage = 0f)
    {
        EnemyIdentity = enemyIdentity;
        X = x;
        Y = y;
        Z = z;
        Damage = damage;
        Kind = kind;
        PelletHits = pelletHits;
        TriggerDamage = triggerDamage;
    }

    internal readonly long EnemyIdentity;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float Damage;
    internal readonly HitKind Kind;
    internal readonly int PelletHits;
    // Trigger share of the merged amount. Summed across merged pellets the
    // same way Damage is, clamped to the capped Damage by Drain().
    internal readonly float TriggerDamage;
}

internal sealed class ShotgunDamageNumberBatch
{
    /// <summary>
    /// Both collections hold the same Accumulator objects; they are added to together and cleared
    /// together, so TargetCount also equals the number of distinct enemies.
    /// </summary>
    private readonly List<Accumulator> _entries = new();
    private readonly Dictionary<long, Accumulator> _byEnemy = new();

    internal int TargetCount => _entries.Count;

    internal bool Add(
        long enemyIdentity,
        float x,
        float y,
        float z,
        float damage,
        HitKind kind,
        float triggerDamage = 0f)
    {
        // Enemy identity 0, non-finite coordinates or damage, and negative damage are rejected
        // with false and leave the batch unchanged; Capture turns that false into a Target or
        // Value refusal.
        if (enemyIdentity == 0 || !KillPolicy.IsFinite(x) || !KillPolicy.IsFinite(y)
            || !KillPolicy.IsFinite(z) || !KillPolicy.IsFinite(damage) || damage < 0)
        {
            return false;
        }

        // The trigger share is capped at this pellet's own damage, and a non-finite or
        // non-positive trigger counts as 0; for example damage 12 with trigger 20 adds 12.
        var trigger = KillPolicy.IsFinite(triggerDamage) && triggerDamage > 0
            ? Math.Min(triggerDamage, damage)
            : 0f;
        if (!_byEnemy.TryGetValue(enemyIdentity, out var accumulator))
        {
            accumulator = new Accumulator(enemyIdentity, x, y, z, damage, kind, trigger);
            _byEnemy.Add(enemyIdentity, accumulator);
            _entries.Add(accumulator);
            return true;
        }

        // Positions are summed here and only averaged in Drain; two pellets at x = 1 and x = 3
        // give a sum of 4 and a drained x of 2.
        accumulator.PositionX += x;
        accumulator.PositionY += y;
        accumulator.PositionZ += z;
        accumulator.Damage += damage;
        accumulator.TriggerDamage += trigger;
        accumulator.PelletHits++;
        // MixedKinds is sticky: once two kinds differ, Kind stays Normal for the rest of the batch
        // even when later pellets match the first kind.
        if (accumulator.Kind != kind)
        {
            accumulator.MixedKinds = true;
        }

        if (accumulator.MixedKinds)
        {
            accumulator.Kind = HitKind.Normal;
        }

        return true;
    }

    internal MergedShotgunDamageNumber[] Drain()
    {
        if (_entries.Count == 0)
        {
            return Array.Empty<MergedShotgunDamageNumber>();
        }

        var result = new MergedShotgunDamageNumber[_entries.Count];
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            // Sums are kept as double and clamped to float.MaxValue before narrowing, so a huge
            // total becomes the largest float rather than infinity; PelletHits is at least 1, so
            // the position division is always defined.
            var damage = (float)Math.Min(entry.Damage, float.MaxValue);
            // Clamp so the trigger share never exceeds the merged damage.
            var trigger = (float)Math.Min(entry.TriggerDamage, damage);
            result[i] = new MergedShotgunDamageNumber(
                entry.EnemyIdentity,
                (float)(entry.PositionX / entry.PelletHits),
                (float)(entry.PositionY / entry.PelletHits),
                (float)(entry.PositionZ / entry.PelletHits),
                damage,
                entry.Kind,
                entry.PelletHits,
                trigger);
        }

        // After clearing, a later Add for the same enemy starts a fresh accumulator with
        // PelletHits 1.
        _entries.Clear();
        _byEnemy.Clear();
        return result;
    }

    private sealed class Accumulator
    {
        internal readonly long EnemyIdentity;
        internal double PositionX;
        internal double PositionY;
        internal double PositionZ;
        internal double Damage;
        internal double TriggerDamage;
        internal HitKind Kind;
        internal int PelletHits;
        internal bool MixedKinds;

        internal Accumulator(
            long enemyIdentity,
            float x,
            float y,
            float z,
            float damage,
            HitKind kind,
            float triggerDamage)
        {
            EnemyIdentity = enemyIdentity;
            PositionX = x;
            PositionY = y;
            PositionZ = z;
            Damage = damage;
            TriggerDamage = triggerDamage > 0f ? triggerDamage : 0d;
            Kind = kind;
            PelletHits = 1;
        }
    }
}
