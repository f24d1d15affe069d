/*
 * Hooks Fire(bool) on four weapon classes, and the kill tracker's Complete, so damage numbers can
 * be grouped per shot and per target. Each prefix opens a scope and hands it to its finalizer
 * through Harmony's __state; the finalizer closes it and returns the original exception, so
 * Harmony rethrows it, or reports nothing when it is null. The shotgun patches try to open a
 * volley on every fire, while the bullet-weapon patches try only for archetypes with more than one
 * pellet.
 */
using HarmonyLib;
using System;
using Gear;
using Player;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Finalizers run even when Fire throws, so EndFire always receives whatever scope the prefix
    /// opened.
    /// </summary>
    [HarmonyPatch(typeof(Gear.Shotgun), nameof(Gear.Shotgun.Fire), new Type[] { typeof(bool) })]
    internal static class ShotgunFireDamageNumberPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gear.Shotgun __instance, out ShotgunDamageNumberScope __state)
        {
            __state = ShotgunDamageNumberCapture.BeginFire(__instance, VolleyEntry.Shotgun);
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(ShotgunDamageNumberScope __state, Exception __exception)
        {
            return ShotgunDamageNumberCapture.EndFire(__state, __exception);
        }
    }

    /// <summary>
    /// Synced shotgun fire takes the same path, tagged with its own entry so logs tell the two
    /// apart.
    /// </summary>
    [HarmonyPatch(typeof(Gear.ShotgunSynced), nameof(Gear.ShotgunSynced.Fire), new Type[] { typeof(bool) })]
    internal static class ShotgunSyncedFireDamageNumberPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gear.ShotgunSynced __instance, out ShotgunDamageNumberScope __state)
        {
            __state = ShotgunDamageNumberCapture.BeginFire(__instance, VolleyEntry.ShotgunSynced);
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(ShotgunDamageNumberScope __state, Exception __exception)
        {
            return ShotgunDamageNumberCapture.EndFire(__state, __exception);
        }
    }

    // Base BulletWeapon owns the multi-pellet volley lifecycle. Only a >1 pellet archetype can open a merged window; Finalizer closes the fire.
    [HarmonyPatch(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.Fire), new Type[] { typeof(bool) })]
    internal static class BulletWeaponFireDamageNumberPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gear.BulletWeapon __instance, out ShotgunDamageNumberScope __state)
        {
            __state = ShotgunDamageNumberCapture.BeginMultiPelletFire(__instance, VolleyEntry.BulletWeapon);
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(ShotgunDamageNumberScope __state, Exception __exception)
        {
            return ShotgunDamageNumberCapture.EndFire(__state, __exception);
        }
    }

    /// <summary>
    /// Synced bullet weapons also require more than one pellet before a volley opens.
    /// </summary>
    [HarmonyPatch(typeof(Gear.BulletWeaponSynced), nameof(Gear.BulletWeaponSynced.Fire), new Type[] { typeof(bool) })]
    internal static class BulletWeaponSyncedFireDamageNumberPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gear.BulletWeaponSynced __instance, out ShotgunDamageNumberScope __state)
        {
            __state = ShotgunDamageNumberCapture.BeginMultiPelletFire(__instance, VolleyEntry.BulletWeaponSynced);
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(ShotgunDamageNumberScope __state, Exception __exception)
        {
            return ShotgunDamageNumberCapture.EndFire(__state, __exception);
        }
    }

    /// <summary>
    /// Complete is patched by name; __0 is its first argument, the enemy damage base, whose native
    /// pointer identifies the target.
    /// </summary>
    [HarmonyPatch(typeof(KillTracker), "Complete", new Type[] { typeof(Dam_EnemyDamageBase), typeof(DamageScope) })]
    internal static class DamageNumberTargetScopePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Dam_EnemyDamageBase __0, out long __state)
        {
            // A missing enemy enters target 0, and the previous target is kept in __state for
            // restoring.
            __state = ShotgunDamageNumberCapture.EnterTarget(__0 != null ? __0.Pointer.ToInt64() : 0L);
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(long __state, Exception __exception)
        {
            return ShotgunDamageNumberCapture.ExitTarget(__state, __exception);
        }
    }
}
