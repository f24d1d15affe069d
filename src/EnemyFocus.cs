using System;
using System.Collections.Generic;
using Enemies;
using Player;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// The enemy under the crosshair for the health bar, read once per frame by a ray from the current
/// camera. No member throws: a throw would drop the bar.
/// </summary>
internal static class EnemyFocus
{
    // Room between the measured model top and the head anchor, before the caller's offset.
    private const float HeadMarginMetres = 0.1f;

    private static readonly HeadBoundsCache HeadCache = new HeadBoundsCache();
    private static int _worldLayer = -1;

    internal static EnemyAgent? Target { get; private set; }
    internal static float Distance { get; private set; }
    internal static float BackDot { get; private set; } = float.NaN;
    internal static bool HitIsWeakspot { get; private set; }
    internal static bool GlueGunWielded { get; private set; }
    internal static string Reason { get; private set; } = "reset";
    internal static int HitsSeen { get; private set; }
    internal static int EnemyHits { get; private set; }
    internal static int MaskValue { get; private set; }

    internal static void Reset()
    {
        Clear("reset");
        GlueGunWielded = false;
        HeadCache.Clear();
    }

    /// <summary>
    /// Casts along the camera forward up to the clamped distance. Hits are taken nearest first: world
    /// geometry before any enemy limb blocks the ray, and the first limb of a living enemy wins.
    /// </summary>
    internal static void Update(float maxDistance)
    {
        Clear("no-hit");
        try
        {
            GlueGunWielded = GlueGunWield.IsHeld(PlayerManager.GetLocalPlayerAgent()?.FPItemHolder);
            if (MaskValue == 0)
            {
                _worldLayer = LayerMask.NameToLayer("Default");
                MaskValue = LayerMask.GetMask("Default", "EnemyDamagable");
            }
            var camera = CameraManager.GetCurrentCamera();
            if (camera == null)
            {
                Reason = "no-camera";
                return;
            }

            var eye = camera.transform;
            var hits = Physics.RaycastAll(eye.position, eye.forward, BarPolicy.MaxDistance(maxDistance), MaskValue);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                HitsSeen++;
                var collider = hit.collider;
                if (collider == null)
                {
                    continue;
                }
                var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
                if (limb == null)
                {
                    if (collider.gameObject.layer == _worldLayer)
                    {
                        Reason = "blocked";
                        return;
                    }
                    continue;
                }

                EnemyHits++;
                var enemy = limb.m_base != null ? limb.m_base.Owner : null;
                if (enemy == null || !enemy.Alive)
                {
                    Reason = "dead-limb";
                    continue;
                }

                var body = enemy.transform;
                var forward = body.forward;
                var toHit = hit.point - body.position;
                Target = enemy;
                Distance = hit.distance;
                HitIsWeakspot = limb.m_type == eLimbDamageType.Weakspot;
                BackDot = FocusOutlinePolicy.DirectionDot(forward.x, forward.y, forward.z, toHit.x, toHit.y, toHit.z);
                Reason = "enemy";
                return;
            }
        }
        catch (Exception exception)
        {
            Clear("error:" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// The data-block name, then the agent name, as the kill card reads it; the name policy turns a
    /// blank one into "Unknown".
    /// </summary>
    internal static string RawNameOf(EnemyAgent enemy) => KillTracker.ResolveEnemyName(enemy);

    /// <summary>
    /// NaN when the tolerance cannot be read.
    /// </summary>
    internal static float GlueToleranceOf(EnemyAgent enemy)
    {
        try
        {
            var damage = enemy.Damage;
            return damage != null ? damage.m_glueTolerance : float.NaN;
        }
        catch
        {
            return float.NaN;
        }
    }

    /// <summary>
    /// One tag per weakspot limb, its part label with its current damage multiplier; empty when there
    /// are none.
    /// </summary>
    internal static string ResolveWeakspotParts(EnemyAgent enemy, string language)
    {
        try
        {
            var limbs = enemy.Damage?.DamageLimbs;
            if (limbs == null)
            {
                return string.Empty;
            }
            var parts = new List<WeakspotPartMultiplier>();
            for (var i = 0; i < limbs.Length; i++)
            {
                var limb = limbs[i];
                if (limb != null && limb.m_type == eLimbDamageType.Weakspot)
                {
                    parts.Add(new WeakspotPartMultiplier(BarPolicy.PartLabel(limb.DebugName, language), limb.m_weakspotDamageMulti));
                }
            }
            return BarPolicy.WeakspotTags(parts, language);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Above the agent's position at the model top plus the margin and offsetMetres. The model top is
    /// kept per agent as a height over its position and measured again after 0.35 s.
    /// </summary>
    internal static bool TryGetHeadWorld(EnemyAgent agent, float offsetMetres, out Vector3 head)
    {
        head = default;
        try
        {
            if (agent == null || agent.MainModelGO == null)
            {
                return false;
            }
            var position = agent.transform.position;
            var top = HeadCache.Top(agent.GetInstanceID(), Time.unscaledTime, () => ModelTop(agent) - position.y);
            head = new Vector3(position.x, position.y + top + HeadMarginMetres + offsetMetres, position.z);
            return KillPolicy.IsFinite(head.x) && KillPolicy.IsFinite(head.y) && KillPolicy.IsFinite(head.z);
        }
        catch
        {
            return false;
        }
    }

    // Highest world point of the enabled renderers under the main model; NaN when there are none.
    private static float ModelTop(EnemyAgent agent)
    {
        var top = float.NaN;
        var renderers = agent.MainModelGO.GetComponentsInChildren<Renderer>(false);
        for (var i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }
            var y = renderer.bounds.max.y;
            if (float.IsNaN(top) || y > top)
            {
                top = y;
            }
        }
        return top;
    }

    private static void Clear(string reason)
    {
        Target = null;
        Distance = 0f;
        BackDot = float.NaN;
        HitIsWeakspot = false;
        HitsSeen = 0;
        EnemyHits = 0;
        Reason = reason;
    }
}
