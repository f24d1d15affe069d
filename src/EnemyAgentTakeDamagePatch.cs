using Enemies;
using HarmonyLib;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Hands the hitreact type of each OnTakeDamage call to the stagger capture before the
/// method itself runs.
/// </summary>
[HarmonyPatch(typeof(EnemyAgent), "OnTakeDamage")]
internal static class EnemyAgentTakeDamagePatch
{
    /// <summary>
    /// A void prefix never skips the original, so OnTakeDamage always runs after the hitreact type
    /// is noted.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(EnemyAgent __instance, ES_HitreactType hitreact)
    {
        KillTracker.GuardAction(() => StaggerHitCapture.NoteDecided(__instance, hitreact));
    }
}
