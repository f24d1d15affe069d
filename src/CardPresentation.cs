/*
 * Swaps a kill card's enemy name for a localised one from an optional resolver. It then returns
 * the card's WithPresentation result for that name and the given maximum distance.
 */
using System;

namespace SelroTra.GTFOKillFeed;

internal static class CardPresentation
{
    internal static KillCard Resolve(KillCard card,
        Func<uint, string, string> nameResolver, float maxDistance)
    {
        if (card == null)
            return null;

        string name = card.EnemyName;
        if (nameResolver != null && !string.IsNullOrEmpty(card.RawName))
        {
            try
            {
                string localized = nameResolver(card.EnemyDataId, card.RawName);
                // A blank or whitespace-only result keeps the card's existing name.
                if (!string.IsNullOrWhiteSpace(localized))
                    name = localized;
            }
            catch
            {
                // Native localisation is optional. Keep the emitted card.
            }
        }

        return card.WithPresentation(name, maxDistance);
    }
}
