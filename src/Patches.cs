/*
 * Hooks the game's enemy damage, death, spawn, despawn and state-change methods with Harmony. Each
 * damage hook opens a scope in its prefix through KillTracker.Guard and hands it via __state to a
 * finalizer. The finalizer runs even when the original method throws, and it returns the original
 * exception, if any, so that it still propagates. Death postfixes complete the scope still open
 * for the dying enemy. The remaining hooks run inside GuardAction, so their failures are only
 * logged.
 */
using System;
using Agents;
using Enemies;
using Gear;
using HarmonyLib;
using UnityEngine;
using Player;

namespace SelroTra.GTFOKillFeed;

[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
internal static class LocalBulletPatch
{
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageLimb __instance, float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float precisionMulti, bool allowDirectionalBonus, out DamageScope __state)
    {
        // Bullet hits pass allowDirectionalBonus as the behind flag and are never melee.
        __state = KillTracker.Guard(() => KillTracker.BeginLimb(__instance, dam, sourceAgent, position, direction, precisionMulti, allowDirectionalBonus, false));
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Dam_EnemyDamageLimb __instance, DamageScope __state, Exception __exception) =>
        KillTracker.EndLimb(__instance, __state, __exception);
}

[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage))]
internal static class LocalMeleePatch
{
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageLimb __instance, float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float precisionMulti, float backstabberMulti, float sleeperMulti, out DamageScope __state)
    {
        // Melee hits always request the behind bonus and pass the backstab and sleeper multipliers
        // for BeginLimb to apply.
        __state = KillTracker.Guard(() => KillTracker.BeginLimb(__instance, dam, sourceAgent, position, direction, precisionMulti, true, true, backstabberMulti, sleeperMulti));
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Dam_EnemyDamageLimb __instance, DamageScope __state, Exception __exception) =>
        KillTracker.EndLimb(__instance, __state, __exception);
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
internal static class EnemyBulletDamagePatch
{
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageBase __instance, pBulletDamageData data, out DamageScope __state)
    {
        __state = KillTracker.Guard(() => KillTracker.BeginBullet(__instance, data));
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Dam_EnemyDamageBase __instance, DamageScope __state, Exception __exception) =>
        KillTracker.End(__instance, __state, __exception);
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ProcessReceivedDamage))]
internal static class EnemyProcessedDamagePatch
{
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageBase __instance, Agent damageSource, float damage, Vector3 position, Vector3 direction, int limbID, out DamageScope __state)
    {
        // Records the damage value the game has already processed instead of recomputing
        // modifiers.
        __state = KillTracker.Guard(() => KillTracker.BeginProcessedDamage(__instance, damageSource, damage, position, direction, limbID));
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Dam_EnemyDamageBase __instance, DamageScope __state, Exception __exception) =>
        KillTracker.End(__instance, __state, __exception);
}

[HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.InstantDead))]
internal static class EnemyDamageDeathPatch
{
    /// <summary>
    /// Runs after InstantDead, so the kill completes inside the still-open damage scope.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Dam_EnemyDamageBase __instance) =>
        KillTracker.GuardAction(() => KillTracker.CompleteFromActive(__instance));
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
internal static class EnemyAgentDeathPatch
{
    [HarmonyPostfix]
    static void Postfix(EnemyAgent __instance) =>
        KillTracker.GuardAction(() => KillTracker.CompleteFromAgent(__instance));
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
internal static class EnemySpawnPatch
{
    [HarmonyPrefix]
    static void Prefix(EnemyAgent __instance) =>
        KillTracker.GuardAction(() => { CorpseFeedback.Restore(__instance); KillTracker.Spawned(__instance.Damage); });
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
internal static class KillFeedStatePatch
{
    [HarmonyPrefix]
    static void Prefix(eGameStateName nextState) => KillTracker.GuardAction(() => KillTracker.ObserveState(nextState));
}

[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
internal static class EnemyDespawnPatch
{
    /// <summary>
    /// Restores corpse visuals before the enemy despawns.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(EnemyAgent __instance) =>
        KillTracker.GuardAction(() => CorpseFeedback.Restore(__instance));
}
