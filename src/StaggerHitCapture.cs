using System.Globalization;
using Enemies;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// The engine-side reads behind one stagger decision, live only — no serialization — and the
/// bounded receipt log.
/// </summary>
internal static class StaggerHitCapture
{
    /// <summary>
    /// Together these cap receipt logging at six distinct signatures, and each signature logs at
    /// most once until Reset.
    /// </summary>
    private static readonly DiagnosticBudget Receipt = new DiagnosticBudget();
    private static readonly HashSet<string> ReceiptSignatures = new HashSet<string>();
    private const int ReceiptLines = 6;

    /// <summary>
    /// Reads the enemy's hitreact damage accumulator (m_damBuildToHitreact); false when it is
    /// missing, unreadable, or not a finite non-negative number.
    /// </summary>
    internal static bool TryReadAccumulator(Dam_EnemyDamageBase? damage, out float value)
    {
        value = 0f;
        if (damage == null)
        {
            return false;
        }

        try
        {
            // An exception from the interop read is reported as unreadable instead of escaping
            // into the damage path.
            float read = damage.m_damBuildToHitreact;
            // A negative or non-finite value is refused here, so Decide never sees an accumulator
            // that passed as known but is out of range.
            if (float.IsNaN(read) || float.IsInfinity(read) || read < 0f)
            {
                return false;
            }

            value = read;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The enemy's live hitreact state at one instant. The declared fact is
    /// CurrentReactionType, never StateName.
    /// </summary>
    internal static bool TryReadReaction(EnemyAgent? agent, out bool forbidden, out int reactionType)
    {
        // Both out values are meaningful only when the method returns true; on false they stay
        // false and 0.
        forbidden = false;
        reactionType = 0;
        if (agent == null)
        {
            return false;
        }

        try
        {
            EnemyLocomotion? locomotion = agent.Locomotion;
            ES_HitreactBase? hitreact = locomotion != null ? locomotion.Hitreact : null;
            if (hitreact is null)
            {
                return false;
            }

            forbidden = hitreact.HitreactForbidden;
            // The enum is stored as its int value and compared against StaggerHitPolicy's numeric
            // vocabulary.
            reactionType = (int)hitreact.CurrentReactionType;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Notes the hitreact the game decided on the open damage root, when that root belongs to this
    /// agent. Decide reads it back as the stagger receipt.
    /// </summary>
    internal static void NoteDecided(EnemyAgent agent, ES_HitreactType hitreact)
    {
        DamageRoot? root = KillTracker.ActiveRoot;
        Dam_EnemyDamageBase? damage = agent != null ? agent.Damage : null;
        if (root == null || damage == null || root.EnemyPointer != damage.Pointer)
        {
            return;
        }

        root.StaggerSeen = true;
        root.StaggerDecidedType = (int)hitreact;
    }

    /// <summary>One receipt line per distinct verdict signature, for green and refused verdicts alike.</summary>
    internal static void Report(in StaggerHitVerdict verdict, float damage, int frame)
    {
        // The signature depends only on the refusal, the decided type and whether the accumulator
        // emptied, so repeated hits with different damage values share one line.
        string signature = ((int)verdict.Refusal).ToString()
            + ":" + verdict.DecidedType.ToString()
            + ":" + (verdict.AccumulatorAfter > 0f ? "open" : "reset");
        // When the set is full, an unseen signature is dropped without being added, so the set
        // never grows past six.
        if (ReceiptSignatures.Count >= ReceiptLines && !ReceiptSignatures.Contains(signature))
        {
            return;
        }

        // A repeated signature returns here, so each distinct verdict shape logs only once.
        if (!ReceiptSignatures.Add(signature))
        {
            return;
        }

        if (!Receipt.TryUse(ReceiptLines))
        {
            return;
        }

        Plugin.Instance?.Log.LogInfo(
            "[DN] stagger=" + (verdict.Green ? "green" : "none")
            + ";reason=" + StaggerHitPolicy.ReasonText(verdict.Refusal)
            + ";type=" + verdict.DecidedType.ToString(CultureInfo.InvariantCulture)
            + ";damage=" + damage.ToString("0.##", CultureInfo.InvariantCulture)
            + ";build=" + (verdict.AccumulatorKnown
                ? verdict.AccumulatorBefore.ToString("0.##", CultureInfo.InvariantCulture)
                : "?")
            + "->" + (verdict.AccumulatorKnown
                ? verdict.AccumulatorAfter.ToString("0.##", CultureInfo.InvariantCulture)
                : "?")
            + ";reaction=" + (verdict.ReactionKnown
                ? verdict.ReactionBefore.ToString(CultureInfo.InvariantCulture)
                  + "->" + verdict.ReactionAfter.ToString(CultureInfo.InvariantCulture)
                : "?")
            + ";entered=" + (verdict.EnteredByTransition ? "yes" : "no")
            + ";frame=" + frame.ToString(CultureInfo.InvariantCulture) + ".");
    }

    internal static void Reset()
    {
        // Both are cleared together so that logged signatures and the budget restart in step.
        Receipt.Reset();
        ReceiptSignatures.Clear();
    }
}
