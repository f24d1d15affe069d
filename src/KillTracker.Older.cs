/*
 * Tracks the local player's damage to enemies to feed kill cards, floating damage numbers and
 * burst totals. Each patched damage call opens a DamageScope through a Begin method, and that
 * scope becomes the thread's active scope. A death hook completes the scope while it is still
 * open. End completes it on normal return and restores the previous scope. Ledger, cards, bursts,
 * damage numbers and corpse feedback are shared static state that Reset clears together, and
 * records are keyed by the enemy's native pointer.
 */
using System;
using Agents;
using Enemies;
using Gear;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

internal static partial class KillTracker
{
    static readonly KillLedger Ledger = new();
    static readonly KillCardQueue Cards = new();
    static readonly BurstHistory Bursts = new();
    /// <summary>
    /// Innermost open scope for this thread. Scopes link back through Previous, so nested damage
    /// calls unwind in order. A death hook completes a scope only if its root targets the dying
    /// enemy.
    /// </summary>
    [ThreadStatic] static DamageScope _active;

    internal static void Reset()
    {
        Ledger.Reset();
        Cards.Clear();
        Bursts.Clear();
        _active = null;
        DamageNumbers.Clear();
        CorpseFeedback.Reset();
    }

    /// <summary>
    /// Records are keyed by native pointer, so a newly set-up enemy drops anything stored under its
    /// pointer before new hits arrive.
    /// </summary>
    internal static void Spawned(Dam_EnemyDamageBase enemy)
    {
        if (enemy == null) return;
        long pointer = enemy.Pointer.ToInt64();
        Ledger.Forget(pointer);
        Bursts.Remove(pointer);
    }

    internal static DamageScope BeginLimb(Dam_EnemyDamageLimb limb, float damage, Agent source, Vector3 position, Vector3 direction, float precision, bool behind, bool melee, float backstabber = 1, float sleeper = 1)
    {
        Dam_EnemyDamageBase agent = limb != null ? limb.m_base : null;
        DamageScope scope = Begin(agent, source, limb != null ? limb.m_limbID : -1, position, direction);
        DamageRoot root = scope.Root;
        // Predicted damage is computed only for a local source hitting a living enemy. Otherwise
        // the scope keeps what Begin gave it, and RecordHit falls back to the health drop.
        if (!root.LocalSource || root.HealthBefore <= 0 || agent == null || limb == null) return scope;
        try
        {
            // Mirror the native limb pipeline.
            float finite = AgentModifierManager.ApplyModifier(agent.Owner, melee ? AgentModifier.MeleeDamage : AgentModifier.ProjectileDamage, damage);
            // The sleeper multiplier applies only to melee hits on a hibernating enemy, before the
            // weakspot, armor and behind bonuses.
            if (melee && agent.Owner.Locomotion.CurrentStateEnum == Enemies.ES_StateEnum.Hibernate) finite *= sleeper;
            finite = limb.ApplyWeakspotAndArmorModifiers(finite, precision);
            if (behind) finite = limb.ApplyDamageFromBehindBonus(finite, position, direction, backstabber);
            root.Damage = Dam_EnemyDamageBase.RoundDamage(finite);
            // A negative or non-finite result leaves HasValue false, so the observed health drop
            // is used instead.
            root.HasValue = KillPolicy.IsFinite(root.Damage) && root.Damage >= 0;
        }
        catch (Exception exception) { Note("modifier capture unavailable: " + exception.GetType().Name); }
        return scope;
    }

    internal static DamageScope BeginBullet(Dam_EnemyDamageBase enemy, pBulletDamageData data)
    {
        Agent source = null;
        // A failed source lookup leaves source null instead of aborting the capture.
        try { data.source.TryGet(out source); } catch { }
        return Begin(enemy, source, data.limbID, enemy != null ? enemy.transform.position + Vector3.up : Vector3.zero, Vector3.zero);
    }

    internal static DamageScope BeginProcessedDamage(Dam_EnemyDamageBase enemy, Agent source, float damage, Vector3 position, Vector3 direction, int limbId)
    {
        DamageScope scope = Begin(enemy, source, limbId, position, direction);
        // The damage passed in is taken as final. RecordHit zeroes it if the enemy's health did
        // not actually drop.
        scope.Root.Processed = true;
        scope.Root.Damage = damage;
        scope.Root.HasValue = KillPolicy.IsFinite(damage) && damage >= 0;
        scope.Root.Position = position;
        scope.Root.Direction = direction;
        return scope;
    }

    /// <summary>
    /// Picks the amount in order: the captured value, else the health drop clamped at zero. For
    /// example, with no captured value, HealthBefore 100 and Health 70 give 30. HitRecorded stops a
    /// root from being counted twice.
    /// </summary>
    static void RecordHit(Dam_EnemyDamageBase enemy, DamageRoot root)
    {
        if (root.HitRecorded || !root.LocalSource || root.HealthBefore <= 0) return;
        root.HitRecorded = true;
        float amount = root.HasValue ? root.Damage : Math.Max(0, root.HealthBefore - enemy.Health);
        if (!KillPolicy.IsFinite(amount) || amount < 0) return;
        if (root.Processed && enemy.Health >= root.HealthBefore) amount = 0;
        if (amount > 0) Bursts.Add(root.EnemyPointer.ToInt64(), Time.unscaledTime, amount);
        // Armor hits show a number even at zero; other zero hits are dropped.
        if (amount > 0 || root.Kind == HitKind.Armor)
        {
            DamageNumbers.Add(root.Position, amount, root.Kind, false);
            Note($"number={amount:0.####};kind={root.Kind};source={(root.Processed ? "final-settlement" : root.HasValue ? "native-modifiers" : "health-delta")}");
        }
    }

    internal static void CompleteFromAgent(EnemyAgent agent)
    {
        // A death outside a captured damage call for this enemy completes nothing.
        if (agent?.Damage != null && _active?.Root?.EnemyPointer == agent.Damage.Pointer)
            Complete(agent.Damage, _active);
    }

    internal static void CompleteFromActive(Dam_EnemyDamageBase enemy)
    {
        if (enemy != null && _active?.Root?.EnemyPointer == enemy.Pointer) Complete(enemy, _active);
    }

    internal static Exception End(Dam_EnemyDamageBase enemy, DamageScope scope, Exception error)
    {
        // Completes only when the original call did not throw. Capture errors are logged and
        // swallowed, and the incoming error is returned unchanged so the game's own exception
        // still propagates. The active scope is popped only if it is still this scope.
        try { if (error == null) Complete(enemy, scope); }
        catch (Exception exception) { Note("capture skipped: " + exception.Message); }
        finally { if (ReferenceEquals(_active, scope)) _active = scope?.Previous; }
        return error;
    }

    internal static VisibleKillCard[] Snapshot(float now) => Cards.Snapshot(now, Plugin.CardLifetime.Value, Plugin.FadeSeconds.Value, ClampCards(Plugin.MaxCards.Value));
    /// <summary>
    /// Enqueues a fixed sample card, weakspot or normal, on the unscaled clock with the same
    /// lifetime, fade and card limit as real cards.
    /// </summary>
    internal static void AddPreview(bool weakspot)
    {
        Cards.Enqueue(new KillCard(
            weakspot ? KillKind.Weakspot : KillKind.Normal,
            KillTier.Minor,
            weakspot ? "大壮" : "小白",
            weakspot ? 13 : 27,
            weakspot ? 120 : 80,
            Time.unscaledTime,
            999), Time.unscaledTime, Plugin.CardLifetime.Value, Plugin.FadeSeconds.Value, ClampCards(Plugin.MaxCards.Value));
    }

    internal static void ObserveState(eGameStateName state) { if (state != eGameStateName.InLevel) Reset(); }
    /// <summary>
    /// Note logs only the first twelve messages; Reset does not restore this counter.
    /// </summary>
    static int _diagnosticBudget = 12;
    static void Note(string message) { if (_diagnosticBudget-- > 0) Plugin.Instance?.Log.LogInfo("[FEEDBACK] " + message); }
    internal static void LogPatchReceipts(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log)
    {
        foreach (System.Reflection.MethodBase method in harmony.GetPatchedMethods())
        {
            HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(method);
            log.LogInfo($"[DIAG] patch {method.DeclaringType.Name}.{method.Name}: pre={patches.Prefixes.Count},post={patches.Postfixes.Count},final={patches.Finalizers.Count}");
        }
    }
    /// <summary>
    /// For example, 0 becomes 1 and 10 becomes 6.
    /// </summary>
    static int ClampCards(int value) => Math.Max(1, Math.Min(6, value));
    /// <summary>
    /// Returns true with the owner's lookup id only for a player agent owned by the local player.
    /// Any other source, or a failed cast, yields false and zero.
    /// </summary>
    static (bool Local, ulong SteamId) ResolveSource(Agent source)
    {
        try
        {
            SNetwork.SNet_Player player = source?.TryCast<PlayerAgent>()?.Owner;
            return player != null && player.IsLocal ? (true, player.Lookup) : (false, 0);
        }
        catch { return (false, 0); }
    }
    /// <summary>
    /// Prefers a non-blank data block name, then the Unity object's name, then a fixed fallback.
    /// </summary>
    static string ResolveEnemyName(EnemyAgent agent)
    {
        try
        {
            EnemyDataBlock block = GameDataBlockBase<EnemyDataBlock>.GetBlock(agent.EnemyDataID);
            if (block != null && !string.IsNullOrWhiteSpace(block.name)) return block.name;
        }
        catch { }
        try { return agent.name; } catch { return "Unknown"; }
    }

    internal static DamageScope Guard(Func<DamageScope> capture)
    {
        DamageScope parent = _active;
        try { return capture(); }
        catch (Exception exception) { _active = parent; Note("capture unavailable: " + exception.Message); return null; }
    }

    internal static void GuardAction(Action action)
    {
        try { action(); }
        catch (Exception exception) { Note("feedback skipped: " + exception.Message); }
    }

    internal static Exception EndLimb(Dam_EnemyDamageLimb limb, DamageScope scope, Exception error)
    {
        Dam_EnemyDamageBase agent = null;
        // Reading m_base is guarded so that a failing limb still ends its scope, with a null
        // enemy.
        try { agent = limb?.m_base; } catch { }
        return End(agent, scope, error);
    }
}
