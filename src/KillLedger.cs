/*
 * Records which enemy identities have already been credited with a kill. Each identity can be
 * credited once until Forget or Reset, and zero is never credited.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

internal sealed class KillLedger
{
    private readonly HashSet<long> _credited = new HashSet<long>();

    internal bool TryCredit(long enemyIdentity)
        => enemyIdentity != 0 && _credited.Add(enemyIdentity);

    internal void Reset() => _credited.Clear();
    internal void Forget(long enemyIdentity) => _credited.Remove(enemyIdentity);
    internal int Count => _credited.Count;

    internal static long IdentityForRelease(long damagePointer, long rememberedPointer)
        => damagePointer != 0 ? damagePointer : rememberedPointer;

    // Releases any non-zero identity other than the active root.
    internal static bool ShouldReleaseIdentity(long identity, long activeRootPointer)
        => identity != 0 && identity != activeRootPointer;
}
