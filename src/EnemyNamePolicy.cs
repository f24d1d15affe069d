/*
 * Resolves the killfeed display name for an enemy from a configured list of rules. A blank raw
 * name becomes "Unknown". Within each pass, the first valid rule whose raw name matches exactly,
 * case included, wins. If no rule matches, a non-blank entry for the id in the optional defaults
 * is used, otherwise the raw name.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOKillFeed;

// Display names for the killfeed. A row with a matching id wins over a row with
// id 0; both must match the raw enemy name.
public sealed class EnemyNameRule
{
    public uint DataBlockId { get; set; }
    public string RawName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

internal static class EnemyNamePolicy
{
    internal static string Resolve(uint id, string rawName, IReadOnlyList<EnemyNameRule> rules,
        IReadOnlyDictionary<uint, string> defaults = null)
    {
        rawName = string.IsNullOrWhiteSpace(rawName) ? "Unknown" : rawName;
        rules ??= Array.Empty<EnemyNameRule>();
        // A rule with id 0 never matches in this pass, even when the enemy id is 0.
        foreach (var rule in rules) if (Valid(rule) && rule.DataBlockId == id && rule.DataBlockId != 0 &&
            string.Equals(rule.RawName, rawName, StringComparison.Ordinal)) return rule.DisplayName;
        foreach (var rule in rules) if (Valid(rule) && rule.DataBlockId == 0 &&
            string.Equals(rule.RawName, rawName, StringComparison.Ordinal)) return rule.DisplayName;
        return defaults is not null && defaults.TryGetValue(id, out string? localized) &&
            !string.IsNullOrWhiteSpace(localized) ? localized : rawName;
    }

    /// <summary>
    /// A rule must have non-blank names, a raw name of at most 256 characters, and a one-line
    /// display name of at most 96 characters.
    /// </summary>
    internal static bool Valid(EnemyNameRule? rule) =>
        rule != null && !string.IsNullOrWhiteSpace(rule.RawName) && !string.IsNullOrWhiteSpace(rule.DisplayName) &&
        rule.RawName.Length <= 256 && rule.DisplayName.Length <= 96 && !rule.DisplayName.Contains('\n') &&
        !rule.DisplayName.Contains('\r');
}
