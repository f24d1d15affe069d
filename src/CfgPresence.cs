/*
 * Parses INI-style text into a flat dictionary whose keys join section and key as "section/key",
 * so callers can tell which settings are present and read them as raw strings, booleans or floats.
 * Parse builds the map once. TryRaw, TryBool and TryFloat all look entries up through Key,
 * matching section and key case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOKillFeed;

internal static class CfgPresence
{
    /// <summary>
    /// Splits on '\n' and trims each line, which also strips the '\r' of CRLF files. A key before
    /// any header gets an empty section, so "a=1" is stored as "/a". When a key repeats, its last
    /// value wins.
    /// </summary>
    internal static Dictionary<string, string> Parse(string? text)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text))
            return found;
        var section = string.Empty;
        // Skips a leading byte-order mark so it is not read as part of the first key.
        var i = text[0] == '\uFEFF' ? 1 : 0;
        while (i < text.Length)
        {
            var newline = text.IndexOf('\n', i);
            if (newline < 0)
                newline = text.Length;
            var line = text.Substring(i, newline - i).Trim();
            i = newline + 1;
            if (line.Length == 0 || line[0] == '#')
                continue;
            if (line[0] == '[')
            {
                var close = line.IndexOf(']');
                // Needs at least one character between the brackets. "[]" or an unclosed "[x"
                // leaves the current section unchanged, and the line is never read as a key.
                if (close > 1)
                    section = line.Substring(1, close - 1).Trim();
                continue;
            }
            var eq = line.IndexOf('=');
            // A line with no '=' or with '=' in first position is dropped. Values may contain '='
            // because only the first one splits.
            if (eq <= 0)
                continue;
            var key = line.Substring(0, eq).Trim();
            if (key.Length != 0)
                found[Key(section, key)] = line.Substring(eq + 1).Trim();
        }
        return found;
    }

    /// <summary>
    /// A null section joins as empty, giving "/key", the same key as entries parsed outside any
    /// section.
    /// </summary>
    internal static string Key(string? section, string key) => section + "/" + key;

    internal static bool TryRaw(IDictionary<string, string>? map, string section, string key, out string? raw)
    {
        raw = null;
        return map != null && map.TryGetValue(Key(section, key), out raw) && raw != null;
    }

    internal static bool TryBool(IDictionary<string, string>? map, string section, string key, out bool value)
    {
        value = false;
        if (!TryRaw(map, section, key, out var raw))
            return false;
        // Only "true"/"false" in any case, or "1"/"0", are accepted. Anything else, such as "yes",
        // returns false with value false, just like a missing key.
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw == "1")
        {
            value = true;
            return true;
        }

        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || raw == "0")
        {
            value = false;
            return true;
        }

        return false;
    }

    internal static bool TryFloat(IDictionary<string, string>? map, string section, string key, out float value)
    {
        value = 0f;
        if (!TryRaw(map, section, key, out var raw))
            return false;
        // With the invariant culture, "1.5" parses but "1,5" fails, and a failed parse resets
        // value to 0.
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            value = 0f;
            return false;
        }

        return true;
    }
}
