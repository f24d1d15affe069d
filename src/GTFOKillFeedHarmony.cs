/*
 * Hooks the game's enemy damage, death, spawn and despawn methods, plus its game-state changes,
 * with Harmony, and forwards each event to KillTracker and related helpers. Each damage hook opens
 * a scope object in its prefix, and Harmony passes that object to the matching finalizer through
 * __state. The finalizer runs whether or not the original method throws, and Harmony rethrows
 * whatever exception it returns. Death hooks are postfixes, while spawn, despawn and state hooks
 * are prefixes. Every call except the fire and push origin scopes goes through KillTracker.Guard
 * or GuardAction.
 */
using HarmonyLib;
using System;
using Agents;
using Enemies;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Limb-level bullet hit. BeginLimb gets false and two fixed 1f values in the slots where the
    /// melee patch passes true and its backstab and sleeper multipliers.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
    internal static class LocalBulletPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageLimb __instance, float dam, Agent sourceAgent,
            Vector3 position, Vector3 direction, float precisionMulti,
            bool allowDirectionalBonus, uint gearCategoryId, out DamageScope __state)
            => __state = KillTracker.Guard(() => KillTracker.BeginLimb(__instance, dam, sourceAgent, position,
                direction, precisionMulti, allowDirectionalBonus, false, 1f, 1f, gearCategoryId));

        /// <summary>
        /// The returned Exception replaces __exception for Harmony. __runOriginal tells EndLimb
        /// whether the original body ran, because another prefix can skip it.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageLimb __instance, DamageScope __state, Exception __exception, bool __runOriginal)
        {
            return KillTracker.EndLimb(__instance, __state, __exception, __runOriginal);
        }
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage))]
    internal static class LocalMeleePatch
    {
        /// <summary>
        /// MeleeDamage has no directional-bonus parameter, so this patch always passes true in that
        /// slot, along with the real backstab and sleeper multipliers.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageLimb __instance, float dam, Agent sourceAgent,
            Vector3 position, Vector3 direction, float precisionMulti,
            float backstabberMulti, float sleeperMulti, uint gearCategoryId, out DamageScope __state)
            => __state = KillTracker.Guard(() => KillTracker.BeginLimb(__instance, dam, sourceAgent, position,
                direction, precisionMulti, true, true, backstabberMulti, sleeperMulti, gearCategoryId));

        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageLimb __instance, DamageScope __state, Exception __exception, bool __runOriginal)
        {
            return KillTracker.EndLimb(__instance, __state, __exception, __runOriginal);
        }
    }

    /// <summary>
    /// Base-level bullet path; the packed pBulletDamageData is handed to BeginBullet unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveBulletDamage))]
    internal static class EnemyBulletDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __instance, pBulletDamageData data, out DamageScope __state)
            => __state = KillTracker.Guard(() => KillTracker.BeginBullet(__instance, data));

        /// <summary>
        /// Shares KillTracker.End with the processed-damage patch; unlike the limb patches, it does
        /// not check __runOriginal.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageBase __instance, DamageScope __state, Exception __exception)
            => KillTracker.End(__instance, __state, __exception);
    }

    /// <summary>
    /// Damage that arrives already resolved to a source agent, limb id and gear category opens its
    /// own scope, closed by the same End call as the bullet path.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ProcessReceivedDamage))]
    internal static class EnemyProcessedDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __instance, Agent damageSource, float damage,
            Vector3 position, Vector3 direction, int limbID, uint gearCategoryId, out DamageScope __state)
            => __state = KillTracker.Guard(() => KillTracker.BeginProcessedDamage(__instance, damageSource,
                damage, position, direction, limbID, gearCategoryId));

        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_EnemyDamageBase __instance, DamageScope __state, Exception __exception)
            => KillTracker.End(__instance, __state, __exception);
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveFireDamage))]
    internal static class EnemyFireDamagePatch
    {
        /// <summary>
        /// Fire and push damage only tag a DamageOrigin for the duration of the call. The scope is
        /// opened without Guard, and the finalizer needs only the scope and the exception.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __instance, out DamageOriginScope __state)
            => __state = KillTracker.BeginOriginScope(__instance, DamageOrigin.Fire);

        [HarmonyFinalizer]
        private static Exception Finalizer(DamageOriginScope __state, Exception __exception)
            => KillTracker.EndOriginScope(__state, __exception);
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceivePushDamage))]
    internal static class EnemyPushDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __instance, out DamageOriginScope __state)
            => __state = KillTracker.BeginOriginScope(__instance, DamageOrigin.Push);

        [HarmonyFinalizer]
        private static Exception Finalizer(DamageOriginScope __state, Exception __exception)
            => KillTracker.EndOriginScope(__state, __exception);
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.InstantDead))]
    internal static class EnemyDamageDeathPatch
    {
        /// <summary>
        /// A postfix runs only when InstantDead returns normally, so a throwing death call
        /// completes nothing here.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Dam_EnemyDamageBase __instance)
            => KillTracker.GuardAction(() => KillTracker.CompleteFromActive(__instance));
    }

    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
    internal static class EnemyAgentDeathPatch
    {
        /// <summary>
        /// Runs after OnDead has finished for this agent.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(EnemyAgent __instance)
            => KillTracker.GuardAction(() => KillTracker.EnemyDied(__instance));
    }

    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    internal static class EnemySpawnPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyAgent __instance) => KillTracker.GuardAction(() =>
        {
            // Counter entries are keyed by the agent's native pointer. Forgetting that key before
            // setup drops anything stored earlier under the same address, before this enemy
            // records hits.
            if (__instance != null) KillTracker.Counters.ForgetClientLife(__instance.Pointer.ToInt64());
            // Order matters here: corpse state is restored, the agent becomes an occluder for icon
            // placement, and only then is its damage component reported as spawned.
            CorpseFeedback.Restore(__instance, "enemy-setup");
            KillIconOccluders.Register(__instance);
            KillTracker.Spawned(__instance.Damage);
        });
    }

    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
    internal static class KillFeedStatePatch
    {
        /// <summary>
        /// A prefix sees nextState before DoChangeState applies it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(eGameStateName nextState)
            => KillTracker.GuardAction(() => KillTracker.ObserveState(nextState));
    }

    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
    internal static class EnemyDespawnPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyAgent __instance)
            => KillTracker.GuardAction(() =>
            {
                // Teardown runs in the reverse order of setup: occluder removal, then corpse
                // restore, then the tracker is told the agent left.
                KillIconOccluders.Unregister(__instance);
                CorpseFeedback.Restore(__instance, "enemy-despawn");
                KillTracker.Despawned(__instance);
            });
    }
}
