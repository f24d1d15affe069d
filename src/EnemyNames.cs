using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Display names for cards and the bar: the user's override rules, a JSON list of
/// <see cref="EnemyNameRule"/> rows in <see cref="FileName"/> next to the plugin's .cfg, over the
/// built-in table. The file is reread when it changes on disk, and every swap raises Revision.
/// </summary>
internal static class EnemyNames
{
    internal const string FileName = "SelroTra.GTFOKillFeed.names.json";

    // The built-in table from enemy id to name ships empty; the policy then shows the raw name.
    private static readonly IReadOnlyDictionary<uint, string> Defaults = new Dictionary<uint, string>();
    private static readonly DiagnosticBudget Warnings = new DiagnosticBudget();

    private static volatile EnemyNameRule[] _rules = Array.Empty<EnemyNameRule>();
    private static int _revision;
    private static string? _path;
    private static float _nextProbeAt;
    private static bool _stamped;
    private static DateTime _stamp;
    private static long _length;

    internal static int Revision => _revision;

    internal static void Initialize()
    {
        try
        {
            _path = Path.Combine(Path.GetDirectoryName(Plugin.Instance!.Config.ConfigFilePath)!, FileName);
        }
        catch (Exception exception)
        {
            Warn("path: " + exception.Message);
        }
        Probe();
    }

    internal static void Tick(float now)
    {
        if (!HotReloadPolicy.ShouldProbe(now, _nextProbeAt))
        {
            return;
        }
        _nextProbeAt = HotReloadPolicy.NextProbe(now);
        Probe();
    }

    internal static string Resolve(uint enemyDataId, string rawName)
    {
        try
        {
            return EnemyNamePolicy.Resolve(enemyDataId, rawName, _rules, Defaults);
        }
        catch
        {
            return string.IsNullOrWhiteSpace(rawName) ? "Unknown" : rawName;
        }
    }

    /// <summary>
    /// A removed file removes the overrides. A file that cannot be read is tried again at the next
    /// probe; one that does not parse as a list keeps the old rules until it changes again.
    /// </summary>
    private static void Probe()
    {
        if (_path == null)
        {
            return;
        }
        try
        {
            if (!IconTextureCache.TryStamp(_path, out var stamp, out var length))
            {
                if (_stamped)
                {
                    _stamped = false;
                    Swap(Array.Empty<EnemyNameRule>());
                }
                return;
            }
            if (_stamped && stamp == _stamp && length == _length)
            {
                return;
            }

            var text = File.ReadAllText(_path);
            _stamped = true;
            _stamp = stamp;
            _length = length;
            var rules = JsonSerializer.Deserialize<List<EnemyNameRule>>(text) ?? throw new JsonException("not a list");
            Swap(rules.ToArray());
        }
        catch (Exception exception)
        {
            Warn(HotReloadPolicy.SafeFileName(_path) + " kept the previous rules: " + exception.Message);
        }
    }

    private static void Swap(EnemyNameRule[] rules)
    {
        _rules = rules;
        _revision++;
    }

    private static void Warn(string detail)
    {
        // The budget caps warnings at eight, so a file that stays bad cannot flood the log.
        if (Warnings.TryUse(8))
        {
            Plugin.Instance?.Log.LogWarning("[NAMES] " + detail);
        }
    }
}
