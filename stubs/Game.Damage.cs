// Stand-in for the game's agents and enemy damage path (Agent, agent modifiers, Dam_EnemyDamageBase,
// Dam_EnemyDamageLimb, pBulletDamageData): plain replacement so the plugin runs; not the real game code.
// Damage really lowers health, decides hitreacts, kills, and shows the crosshair indicators during the call.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public bool Alive { get; set; } = true;
    }

    public enum AgentModifier { ReceivedBulletDamage = 1, ReceivedMeleeDamage }

    /// <summary>Per-agent additive modifier values: a value v turns damage d into d * (1 + v).</summary>
    public static class AgentModifierManager
    {
        /// <summary>No agent carries a damage modifier in the stand-in, so the value passes unchanged.</summary>
        public static float ApplyModifier(Agent agent, AgentModifier modifier, float value) => value;
    }
}

public enum eLimbDamageType { Normal, Weakspot, Armor }

/// <summary>A replicated agent reference.</summary>
public struct pAgent
{
    private Agent? m_agent;

    public void Set(Agent? agent) => m_agent = agent;

    public bool TryGet(out Agent agent)
    {
        agent = m_agent!;
        return m_agent != null;
    }
}

public struct pBulletDamageData
{
    public pAgent source;
    public int limbID;
    public uint gearCategoryId;
    public float damage;
    public Vector3 position;
    public Vector3 direction;
}

public class Dam_EnemyDamageBase : MonoBehaviour
{
    public EnemyAgent Owner;
    public float Health;
    public float HealthMax;
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs;
    /// <summary>Damage gathered toward the next hitreact; emptied when one triggers.</summary>
    public float m_damBuildToHitreact;
    public float DamageUntilHitreact;
    public float m_glueTolerance;
    /// <summary>On a client: damage sent to the master and not yet replicated back as health.</summary>
    public float m_pendingMasterDamage;

    public static float RoundDamage(float dam) => MathF.Round(dam * 100f) / 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBulletDamage(pBulletDamageData data)
    {
        data.source.TryGet(out var source);
        ProcessReceivedDamage(source, data.damage, data.position, data.direction, data.limbID, data.gearCategoryId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveFireDamage(Agent? source, float dam)
    {
        ProcessReceivedDamage(source!, dam, transform.position + Vector3.up, Vector3.zero, -1, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePushDamage(Agent? source, float dam, Vector3 direction)
    {
        ProcessReceivedDamage(source!, dam, transform.position + Vector3.up, direction, -1, 0);
    }

    /// <summary>The master's settlement: lowers health, decides the hitreact, kills on crossing 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessReceivedDamage(Agent damageSource, float damage, Vector3 position, Vector3 direction, int limbID, uint gearCategoryId)
    {
        if (Owner == null || !Owner.Alive || Health <= 0f) return;
        float dealt = MathF.Max(0f, damage);
        Health = MathF.Max(0f, Health - dealt);
        if (DamageLimbs != null && limbID >= 0 && limbID < DamageLimbs.Length && DamageLimbs[limbID] != null)
            DamageLimbs[limbID].m_health = MathF.Max(0f, DamageLimbs[limbID].m_health - dealt);
        if (Health <= 0f)
        {
            InstantDead();
            return;
        }
        if (dealt <= 0f) return;
        var decided = ES_HitreactType.None;
        m_damBuildToHitreact += dealt;
        if (!Owner.Locomotion.Hitreact.HitreactForbidden && DamageUntilHitreact > 0f && m_damBuildToHitreact >= DamageUntilHitreact)
        {
            decided = m_damBuildToHitreact >= DamageUntilHitreact * 2f ? ES_HitreactType.Heavy : ES_HitreactType.Light;
            m_damBuildToHitreact = 0f;
        }
        Owner.OnTakeDamage(decided);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstantDead()
    {
        if (Owner == null || !Owner.Alive) return;
        Health = 0f;
        Owner.OnDead();
    }

    /// <summary>A client receives the master's health; a crossing to 0 kills outside any damage call.</summary>
    public void ReceiveSetHealth(float health)
    {
        bool wasAlive = Health > 0f;
        Health = MathF.Max(0f, health);
        if (wasAlive && Health <= 0f && Owner != null && Owner.Alive) Owner.OnDead();
    }
}

public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageBase m_base;
    public int m_limbID;
    public eLimbDamageType m_type;
    public CharacterDestruction.CD_CharacterDestructionCollider? m_destruction;
    public float m_health;
    public float m_healthMax;
    public float m_weakspotDamageMulti = 2f;
    public float m_armorDamageMulti = 1f;
    public ES_HitreactType HitreactOnLimbDestruction = ES_HitreactType.Light;
    /// <summary>The hitbox name, e.g. "Head" or "Back".</summary>
    public string DebugName = "";
    /// <summary>True once the limb was torn off (hides UnityEngine.Object.IsDestroyed, as the game's field does).</summary>
    public new bool IsDestroyed { get; private set; }

    public float ApplyWeakspotAndArmorModifiers(float dam, float precisionMulti) => m_type switch
    {
        eLimbDamageType.Weakspot => dam * MathF.Max(m_weakspotDamageMulti * precisionMulti, 1f),
        eLimbDamageType.Armor => dam * m_armorDamageMulti,
        _ => dam,
    };

    /// <summary>A hit travelling along the enemy's facing lands on its back and takes the backstab multiplier.</summary>
    public float ApplyDamageFromBehindBonus(float dam, Vector3 position, Vector3 direction, float backstabberMulti)
    {
        var owner = m_base != null ? m_base.Owner : null;
        if (owner == null) return dam;
        return Vector3.Dot(owner.transform.forward, direction.normalized) > 0.5f ? dam * backstabberMulti : dam;
    }

    public void DestroyLimb(CharacterDestruction.sDestructionEventData data)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        m_health = 0f;
        var collider = GetComponent<Collider>();
        if (collider != null) collider.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float precisionMulti, bool allowDirectionalBonus, uint gearCategoryId)
    {
        if (m_base == null || m_base.Owner == null || !m_base.Owner.Alive) return;
        var owner = m_base.Owner;
        float damage = AgentModifierManager.ApplyModifier(owner, AgentModifier.ReceivedBulletDamage, dam);
        damage = ApplyWeakspotAndArmorModifiers(damage, precisionMulti);
        if (allowDirectionalBonus) damage = ApplyDamageFromBehindBonus(damage, position, direction, 1f);
        damage = Dam_EnemyDamageBase.RoundDamage(damage);
        if (SNet.IsMaster)
        {
            var data = new pBulletDamageData { limbID = m_limbID, gearCategoryId = gearCategoryId, damage = damage, position = position, direction = direction };
            data.source.Set(sourceAgent);
            m_base.ReceiveBulletDamage(data);
        }
        else m_base.m_pendingMasterDamage += damage;
        LocalFeedback(sourceAgent, position, damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float precisionMulti, float backstabberMulti, float sleeperMulti, uint gearCategoryId)
    {
        if (m_base == null || m_base.Owner == null || !m_base.Owner.Alive) return;
        var owner = m_base.Owner;
        float damage = AgentModifierManager.ApplyModifier(owner, AgentModifier.ReceivedMeleeDamage, dam);
        if (owner.Locomotion.CurrentStateEnum == ES_StateEnum.Sleeping) damage *= sleeperMulti;
        damage = ApplyWeakspotAndArmorModifiers(damage, precisionMulti);
        damage = ApplyDamageFromBehindBonus(damage, position, direction, backstabberMulti);
        damage = Dam_EnemyDamageBase.RoundDamage(damage);
        if (SNet.IsMaster) m_base.ProcessReceivedDamage(sourceAgent, damage, position, direction, m_limbID, gearCategoryId);
        else m_base.m_pendingMasterDamage += damage;
        LocalFeedback(sourceAgent, position, damage);
    }

    /// <summary>The local shooter's hit sound and crosshair indicator, still inside the damage call.</summary>
    private void LocalFeedback(Agent sourceAgent, Vector3 position, float damage)
    {
        var player = sourceAgent != null ? sourceAgent.TryCast<PlayerAgent>() : null;
        if (player == null || player.Owner == null || !player.Owner.IsLocal) return;
        bool weakspot = m_type == eLimbDamageType.Weakspot;
        CellSound.Post(weakspot ? AK.EVENTS.BULLETHITENEMYWEAKSPOTLOCAL : AK.EVENTS.BULLETHITENEMYLOCAL, position);
        CellSound.Post(weakspot ? AK.EVENTS.BULLETHITENEMYWEAKSPOTLOCALINDICATOR : AK.EVENTS.BULLETHITENEMYLOCALINDICATOR);
        var crosshair = GuiManager.CrosshairLayer;
        if (crosshair == null) return;
        if (!m_base.Owner.Alive) crosshair.ShowDeathIndicator(position);
        else crosshair.ShowHitIndicator(position, weakspot, false, damage <= 0f);
    }
}
