/*
 * Decides whether the local player's hit staggered a living enemy, and renders the damage text for
 * such a hit. The caller packs the readings taken around one hit into StaggerHitFacts. Decide runs
 * them through a fixed chain of refusals and returns a StaggerHitVerdict that carries those
 * readings back, so StaggerHitCapture.Report can log them and their ReasonText tag whether the
 * verdict is green or refused. Parts separately splits a damage total into an ordinary part and a
 * green "+share" part.
 */
namespace SelroTra.GTFOKillFeed;

/// <summary>
/// The facts read around one hit that decide whether THIS player's own hit staggered an
/// enemy that is still alive.
/// </summary>
internal readonly struct StaggerHitFacts
{
    internal readonly bool LocalSource;
    internal readonly bool AliveAfter;
    internal readonly float Damage;
    internal readonly bool ReceiptSeen;
    internal readonly int DecidedType;
    internal readonly bool Forbidden;
    internal readonly bool AccumulatorKnown;
    /// <summary>
    /// Before/After are the hitreact accumulator readings around the hit; they are only meaningful
    /// when AccumulatorKnown is true.
    /// </summary>
    internal readonly float AccumulatorBefore;
    internal readonly float AccumulatorAfter;
    internal readonly bool ReactionKnown;
    /// <summary>
    /// Reaction values use their own numbering (0 NonState, 1 NoReaction), not the hitreact type
    /// constants below.
    /// </summary>
    internal readonly int ReactionBefore;
    internal readonly int ReactionAfter;

    internal StaggerHitFacts(
        bool localSource,
        bool aliveAfter,
        float damage,
        bool receiptSeen,
        int decidedType,
        bool forbidden,
        bool accumulatorKnown,
        float accumulatorBefore,
        float accumulatorAfter,
        bool reactionKnown,
        int reactionBefore,
        int reactionAfter)
    {
        LocalSource = localSource;
        AliveAfter = aliveAfter;
        Damage = damage;
        ReceiptSeen = receiptSeen;
        DecidedType = decidedType;
        Forbidden = forbidden;
        AccumulatorKnown = accumulatorKnown;
        AccumulatorBefore = accumulatorBefore;
        AccumulatorAfter = accumulatorAfter;
        ReactionKnown = reactionKnown;
        ReactionBefore = reactionBefore;
        ReactionAfter = reactionAfter;
    }
}

/// <summary>The decided verdict for one hit, applied or refused.</summary>
internal readonly struct StaggerHitVerdict
{
    internal readonly bool Green;
    internal readonly StaggerHitRefusal Refusal;
    internal readonly int DecidedType;
    internal readonly bool AccumulatorKnown;
    internal readonly float AccumulatorBefore;
    internal readonly float AccumulatorAfter;
    internal readonly bool ReactionKnown;
    internal readonly int ReactionBefore;
    internal readonly int ReactionAfter;
    /// <summary>
    /// Set true only by the green path of Decide; every refusal carries false.
    /// </summary>
    internal readonly bool EnteredByTransition;

    internal StaggerHitVerdict(
        bool green,
        StaggerHitRefusal refusal,
        int decidedType,
        bool accumulatorKnown,
        float accumulatorBefore,
        float accumulatorAfter,
        bool reactionKnown,
        int reactionBefore,
        int reactionAfter,
        bool enteredByTransition)
    {
        Green = green;
        Refusal = refusal;
        DecidedType = decidedType;
        AccumulatorKnown = accumulatorKnown;
        AccumulatorBefore = accumulatorBefore;
        AccumulatorAfter = accumulatorAfter;
        ReactionKnown = reactionKnown;
        ReactionBefore = reactionBefore;
        ReactionAfter = reactionAfter;
        EnteredByTransition = enteredByTransition;
    }
}

/// <summary>
/// The hitreact vocabulary and the verdict. Type values: Unspecified 0, None 1, Micro 2,
/// Light 3, Heavy 4, and the kill types 5/6; reaction values: NonState 0, NoReaction 1.
/// </summary>
internal static class StaggerHitPolicy
{
    internal const int HitreactUnspecified = 0;
    internal const int HitreactNone = 1;
    internal const int HitreactMicro = 2;
    internal const int HitreactLight = 3;
    internal const int HitreactHeavy = 4;
    internal const int HitreactToDeath = 5;
    internal const int HitreactInstantRagdollDeath = 6;

    /// <summary>Light/Heavy are the stagger types; None/Micro are never counted.</summary>
    internal static bool IsStaggerType(int decidedType)
    {
        return decidedType == HitreactLight || decidedType == HitreactHeavy;
    }

    /// <summary>NoReaction (1) and NonState (0) read as idle; every other state is busy.</summary>
    private static bool IsIdle(int reactionType)
    {
        // These are the reaction-state literals, so 1 here means NoReaction, not HitreactNone.
        return reactionType == 1 || reactionType == 0;
    }

    /// <summary>
    /// Ordered refusals first — ownership, damage, lethal death, receipt, type, forbidden
    /// flag, accumulator value; then the settled proof: the accumulator is consumed (after 0),
    /// the state was idle before the hit, and the state after is the decided type.
    /// </summary>
    internal static StaggerHitVerdict Decide(StaggerHitFacts facts)
    {
        // Copies every fact into a refused verdict so the receipt log still shows the accumulator
        // and reaction values that led to the refusal.
        StaggerHitVerdict Refusal(StaggerHitRefusal refusal)
        {
            return new StaggerHitVerdict(
                false,
                refusal,
                facts.DecidedType,
                facts.AccumulatorKnown,
                facts.AccumulatorBefore,
                facts.AccumulatorAfter,
                facts.ReactionKnown,
                facts.ReactionBefore,
                facts.ReactionAfter,
                false);
        }

        if (!facts.LocalSource)
        {
            return Refusal(StaggerHitRefusal.Ownership);
        }

        // The negated comparison also refuses zero, negative and NaN damage; positive infinity
        // passes it and is caught by the IsInfinity check.
        if (!(facts.Damage > 0f) || float.IsNaN(facts.Damage) || float.IsInfinity(facts.Damage))
        {
            return Refusal(StaggerHitRefusal.ZeroDamage);
        }

        // A killing hit is refused here, before the receipt is checked, so it is never counted as
        // a stagger even when a stagger type was decided.
        if (!facts.AliveAfter)
        {
            return Refusal(StaggerHitRefusal.Lethal);
        }

        if (!facts.ReceiptSeen)
        {
            return Refusal(StaggerHitRefusal.NoReceipt);
        }

        // Decided 3 (Light) or 4 (Heavy) continue; 2 (Micro), 1 (None), 0 and the kill types 5/6
        // are refused.
        if (!IsStaggerType(facts.DecidedType))
        {
            return Refusal(StaggerHitRefusal.DecidedType);
        }

        if (facts.Forbidden)
        {
            return Refusal(StaggerHitRefusal.Forbidden);
        }

        // Both readings must be known, finite and non-negative before the threshold test below can
        // be trusted.
        if (!facts.AccumulatorKnown
            || float.IsNaN(facts.AccumulatorBefore) || float.IsInfinity(facts.AccumulatorBefore)
            || float.IsNaN(facts.AccumulatorAfter) || float.IsInfinity(facts.AccumulatorAfter)
            || facts.AccumulatorBefore < 0f
            || facts.AccumulatorAfter < 0f)
        {
            return Refusal(StaggerHitRefusal.Value);
        }

        // A non-zero remainder means the accumulator was not consumed by this hit.
        if (facts.AccumulatorAfter > 0f)
        {
            // Example: before 12, after 3 gives NoThreshold; before 12, after 0 continues.
            return Refusal(StaggerHitRefusal.NoThreshold);
        }

        if (!facts.ReactionKnown)
        {
            return Refusal(StaggerHitRefusal.Unreadable);
        }

        // A hit that lands while a reaction is already running (before state 3, say) is refused as
        // busy, even if the state after matches.
        if (!IsIdle(facts.ReactionBefore))
        {
            return Refusal(StaggerHitRefusal.BusyState);
        }

        // Example: decided 4 but state after 1 means the decided reaction was not entered; this
        // shares the Unreadable refusal with an unknown reaction.
        if (facts.ReactionAfter != facts.DecidedType)
        {
            return Refusal(StaggerHitRefusal.Unreadable);
        }

        // The known flags are written as true because every path that reaches this point has
        // proved them.
        return new StaggerHitVerdict(
            true,
            StaggerHitRefusal.None,
            facts.DecidedType,
            true,
            facts.AccumulatorBefore,
            facts.AccumulatorAfter,
            true,
            facts.ReactionBefore,
            facts.ReactionAfter,
            true);
    }

    /// <summary>The stagger mark's ink colour, taken from the bar policy.</summary>
    internal static void TriggerInk(out float red, out float green, out float blue)
    {
        BarPolicy.StaggerInk(out red, out green, out blue);
    }

    private static string Number(float value)
    {
        // Shares between 0 and 0.01 get four decimals, so 0.004 prints "0.004" instead of rounding
        // to "0".
        if (value > 0f && value < 0.01f)
        {
            return value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The main/green split of one positive total: no positive trigger share leaves a single
    /// ordinary total; a share at or above the total puts the whole number in green; a
    /// smaller share splits into main (total minus share) and green ("+share").
    /// </summary>
    internal static DamageNumberParts Parts(float total, float trigger, HitKind kind)
    {
        // A total that is zero, negative or not finite yields empty text with Split false.
        if (!KillPolicy.IsFinite(total) || total <= 0f)
        {
            return new DamageNumberParts(string.Empty, string.Empty, false);
        }

        string whole = FeedbackPolicy.DamageText(total, kind);
        if (!KillPolicy.IsFinite(trigger) || trigger <= 0f)
        {
            return new DamageNumberParts(whole, string.Empty, false);
        }

        // Both values are rounded to two decimals, away from zero, before they are compared.
        // Example: total 10.004 and trigger 10 both become 10.00, so the whole number goes green.
        double roundedTotal = System.Math.Round(total, 2, MidpointRounding.AwayFromZero);
        double roundedTrigger = System.Math.Round(trigger, 2, MidpointRounding.AwayFromZero);
        if (roundedTrigger >= roundedTotal)
        {
            // The whole total is placed in Green with an empty Main, and Split is still true.
            return new DamageNumberParts(string.Empty, whole, true);
        }

        // Example: total 25, trigger 7.5 gives Main "17.5" and Green "+7.5". For Armor these
        // become "[17.5" and "+7.5]", and for Weakspot the green part is "+7.5!".
        string main = Number((float)(roundedTotal - roundedTrigger));
        if (kind == HitKind.Armor)
        {
            main = "[" + main;
        }

        string suffix = kind == HitKind.Weakspot ? "!" : (kind == HitKind.Armor ? "]" : string.Empty);
        string green = "+" + Number((float)roundedTrigger) + suffix;
        return new DamageNumberParts(main, green, true);
    }

    /// <summary>
    /// Short tags used in the "reason=" field of the stagger receipt line. None, and any value not
    /// listed, print "none".
    /// </summary>
    internal static string ReasonText(StaggerHitRefusal refusal)
    {
        switch (refusal)
        {
            case StaggerHitRefusal.Ownership:
                return "foreign";
            case StaggerHitRefusal.ZeroDamage:
                return "no-damage";
            case StaggerHitRefusal.Lethal:
                return "lethal";
            case StaggerHitRefusal.NoReceipt:
                return "no-receipt";
            case StaggerHitRefusal.DecidedType:
                return "type";
            case StaggerHitRefusal.Forbidden:
                return "forbidden";
            case StaggerHitRefusal.Unreadable:
                return "unreadable";
            case StaggerHitRefusal.NoThreshold:
                return "no-threshold";
            case StaggerHitRefusal.BusyState:
                return "busy";
            case StaggerHitRefusal.Value:
                return "value";
            default:
                return "none";
        }
    }

    /// <summary>
    /// When Split is false, only Main holds text, and both parts are empty for an invalid total.
    /// </summary>
    internal readonly struct DamageNumberParts
    {
        internal readonly string Main;
        internal readonly string Green;
        internal readonly bool Split;

        internal DamageNumberParts(string main, string green, bool split)
        {
            Main = main;
            Green = green;
            Split = split;
        }
    }
}

/// <summary>
/// The integer order of these members is part of the receipt signature built in
/// StaggerHitCapture.Report, so reordering them changes which verdicts count as distinct.
/// </summary>
internal enum StaggerHitRefusal { None, Ownership, ZeroDamage, Lethal, NoReceipt, DecidedType, Forbidden, Value, NoThreshold, Unreadable, BusyState }
