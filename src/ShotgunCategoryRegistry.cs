namespace SelroTra.GTFOKillFeed;

using System.Collections.Generic;

/// <summary>
/// Thread-safe set of gear categories known to belong to the shotgun family.
/// Category 0 is never registered or known.
/// </summary>
internal static class ShotgunCategoryRegistry
{
    /// <summary>
    /// Every access takes this lock because HashSet is not safe for concurrent use.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly HashSet<uint> Categories = new();

    internal static void Register(uint gearCategoryId)
    {
        // Category 0 is ignored here so IsKnown(0) stays false. Registering an existing category
        // is a no-op.
        if (gearCategoryId == 0)
        {
            return;
        }

        lock (Gate)
        {
            Categories.Add(gearCategoryId);
        }
    }

    internal static bool IsKnown(uint gearCategoryId)
    {
        if (gearCategoryId == 0)
        {
            return false;
        }

        lock (Gate)
        {
            return Categories.Contains(gearCategoryId);
        }
    }

    /// <summary>
    /// Afterwards IsKnown is false for every category until it is registered again.
    /// </summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            Categories.Clear();
        }
    }
}
