/*
 * Hooks CD_Gib through Harmony so CorpseFeedback hears about each gib's life cycle. GibReused runs
 * before either Activate overload and before Deactivate, and CaptureGib runs after either Activate
 * overload returns. Every hook passes the patched instance through KillTracker.GuardAction.
 */
using System;
using CharacterDestruction;
using HarmonyLib;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// The Type array picks the two-Vector3 Activate overload; the one-argument overload has its
    /// own class below.
    /// </summary>
    [HarmonyPatch(typeof(CD_Gib), "Activate", new Type[] { typeof(Vector3), typeof(Vector3) })]
    internal static class GibActivatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(CD_Gib __instance)
        {
            KillTracker.GuardAction(() => CorpseFeedback.GibReused(__instance));
        }

        [HarmonyPostfix]
        private static void Postfix(CD_Gib __instance)
        {
            KillTracker.GuardAction(() => CorpseFeedback.CaptureGib(__instance));
        }
    }

    [HarmonyPatch(typeof(CD_Gib), "Activate", new Type[] { typeof(Vector3) })]
    internal static class GibActivateSimplePatch
    {
        [HarmonyPrefix]
        private static void Prefix(CD_Gib __instance)
        {
            KillTracker.GuardAction(() => CorpseFeedback.GibReused(__instance));
        }

        [HarmonyPostfix]
        private static void Postfix(CD_Gib __instance)
        {
            KillTracker.GuardAction(() => CorpseFeedback.CaptureGib(__instance));
        }
    }

    /// <summary>
    /// Deactivate has only a prefix, so its one report, GibReused, comes before the original method
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(CD_Gib), "Deactivate")]
    internal static class GibDeactivatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(CD_Gib __instance)
        {
            KillTracker.GuardAction(() => CorpseFeedback.GibReused(__instance));
        }
    }
}
