/*
 * Holds the plugin identity used by BepInEx and Harmony, fallback setting values, and the enums
 * that classify hits, kills and kill tiers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SelroTra.GTFOKillFeed;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.GTFOKillFeed";
    internal const string Name = "KillFeed";
    internal const string Version = "1.1.4";
}

internal static class KillDefaults
{
    internal const bool Enabled = true;
    internal const float IconSize = 46f;
    internal const float CardLifetime = 2.6f;
    internal const float FadeSeconds = 0.45f;
    internal const float MaxDistance = 999f;
    internal const float MinorHealthThreshold = 120f;
    internal const float EliteHealthThreshold = 1000f;
    internal const int MaxCards = 3;
}

/// <summary>
/// Armor is the only kind whose zero-amount hits still produce a damage number.
/// </summary>
internal enum HitKind { Normal, Armor, Weakspot }
internal enum KillKind { Normal, Weakspot }
internal enum KillTier { Minor, Elite, Boss }
