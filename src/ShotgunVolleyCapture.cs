/*
 * Records the outcome of offering one hit to a shotgun volley and formats that outcome as a single
 * diagnostic line. PelletCaptureDecision carries the decision, the refusal reason, and the volley
 * and hit facts behind it, while Taken and Suppressed are derived from the decision alone.
 * PelletCaptureReceipt maps refusals and shooter states to short tokens and joins them with the
 * age, frame delta, categories and ownership into semicolon-separated key=value text.
 */
namespace SelroTra.GTFOKillFeed;

using System.Globalization;

internal readonly struct PelletCaptureDecision
{
    internal PelletCaptureDecision(
        PelletDecision decision,
        PelletRefusal refusal,
        bool hasVolley,
        uint volleyCategory,
        uint hitCategory,
        DamageOrigin origin,
        float age,
        int frameDelta,
        int volleyPellets,
        bool targetKnown,
        bool nestedSameShot = false,
        uint learnedPelletCategory = 0,
        PelletShooter shooter = PelletShooter.Unknown)
    {
        Decision = decision;
        Refusal = refusal;
        HasVolley = hasVolley;
        VolleyCategory = volleyCategory;
        HitCategory = hitCategory;
        Origin = origin;
        Age = age;
        FrameDelta = frameDelta;
        VolleyPellets = volleyPellets;
        TargetKnown = targetKnown;
        NestedSameShot = nestedSameShot;
        LearnedPelletCategory = learnedPelletCategory;
        Shooter = shooter;
    }

    internal readonly PelletDecision Decision;
    internal readonly PelletRefusal Refusal;
    internal readonly uint VolleyCategory;
    internal readonly uint HitCategory;
    internal readonly uint LearnedPelletCategory;
    internal readonly DamageOrigin Origin;
    internal readonly float Age;
    internal readonly int FrameDelta;
    internal readonly int VolleyPellets;
    internal readonly bool HasVolley;
    internal readonly bool TargetKnown;
    internal readonly bool NestedSameShot;
    internal readonly PelletShooter Shooter;

    /// <summary>
    /// Merged and Suppressed both count as taken, so only Immediate leaves the hit to be drawn on
    /// its own.
    /// </summary>
    internal bool Taken => Decision != PelletDecision.Immediate;

    internal bool Suppressed => Decision == PelletDecision.Suppressed;
}

internal static class PelletCaptureReceipt
{
    /// <summary>
    /// Any value without its own arm, including None, maps to "none".
    /// </summary>
    internal static string Reason(PelletRefusal refusal) => refusal switch
    {
        PelletRefusal.NoVolley => "no-volley",
        PelletRefusal.Window => "window",
        PelletRefusal.Origin => "origin",
        PelletRefusal.Category => "category",
        PelletRefusal.Target => "target",
        PelletRefusal.Value => "value",
        PelletRefusal.NotMerging => "not-merging",
        PelletRefusal.Hidden => "hidden",
        PelletRefusal.Shooter => "shooter",
        PelletRefusal.NotClassified => "not-classified",
        _ => "none",
    };

    /// <summary>
    /// Numbers use the invariant culture, so the line reads the same in any locale. Age prints in
    /// seconds to three decimals, for example 0.1234 becomes "0.123s". Owner reads same-window
    /// whenever the decision had a volley, and a null or empty lastSettle prints as "none".
    /// </summary>
    internal static string Explain(PelletCaptureDecision decision, int frame, string lastSettle = "none")
        => "[DN] pellet=drop;reason=" + Reason(decision.Refusal)
           + ";age=" + decision.Age.ToString("0.000", CultureInfo.InvariantCulture) + "s"
           + ";df=" + decision.FrameDelta.ToString(CultureInfo.InvariantCulture)
           + ";frame=" + frame.ToString(CultureInfo.InvariantCulture)
           + ";volleyCat=" + decision.VolleyCategory.ToString(CultureInfo.InvariantCulture)
           + ";hitCat=" + decision.HitCategory.ToString(CultureInfo.InvariantCulture)
           + ";learned=" + decision.LearnedPelletCategory.ToString(CultureInfo.InvariantCulture)
           + ";nested=" + (decision.NestedSameShot ? "yes" : "no")
           + ";shooter=" + ShooterText(decision.Shooter)
           + ";origin=" + decision.Origin
           + ";target=" + (decision.TargetKnown ? "yes" : "no")
           + ";owner=" + (decision.HasVolley ? "same-window" : "none")
           + ";last=" + (string.IsNullOrEmpty(lastSettle) ? "none" : lastSettle);

    /// <summary>
    /// Unknown and any value without its own arm print as "unknown".
    /// </summary>
    internal static string ShooterText(PelletShooter shooter) => shooter switch
    {
        PelletShooter.Same => "same",
        PelletShooter.Foreign => "foreign",
        _ => "unknown",
    };
}

/// <summary>
/// Immediate is 0, so a default decision counts as not taken.
/// </summary>
internal enum PelletDecision { Immediate = 0, Merged, Suppressed }

internal enum PelletRefusal { None = 0, NoVolley, Window, Origin, Category, Target, Value, NotMerging, Hidden, Shooter, NotClassified }

internal enum PelletShooter { Unknown, Same, Foreign }
