/*
 * Starts the plugin under BepInEx's IL2CPP host. Load binds each setting to the config file,
 * registers the injected component types, and builds the enemy name table and HUD. It then applies
 * the assembly's Harmony patches, clears tracking state and logs which methods were patched. The
 * static config entries are read elsewhere on use; for example, KillTracker.Snapshot reads
 * CardLifetime, FadeSeconds and MaxCards on every call.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Set first in Load because KillTracker.Note logs through it. Until then Note skips logging
    /// but still uses up its message budget.
    /// </summary>
    internal static Plugin Instance;
    internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowEnemyHealth;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowDistance;
    internal static BepInEx.Configuration.ConfigEntry<float> IconSize;
    internal static BepInEx.Configuration.ConfigEntry<float> CardLifetime;
    internal static BepInEx.Configuration.ConfigEntry<float> FadeSeconds;
    internal static BepInEx.Configuration.ConfigEntry<float> HorizontalOffset;
    internal static BepInEx.Configuration.ConfigEntry<float> VerticalOffset;
    internal static BepInEx.Configuration.ConfigEntry<float> MaxDistance;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowDamageNumbers;
    internal static BepInEx.Configuration.ConfigEntry<bool> CorpseEffects;
    internal static BepInEx.Configuration.ConfigEntry<float> DamageNumberSize;
    internal static BepInEx.Configuration.ConfigEntry<float> DamageNumberLifetime;
    internal static BepInEx.Configuration.ConfigEntry<float> CorpseExplosionDelay;
    internal static BepInEx.Configuration.ConfigEntry<float> CorpseTravelScale;
    internal static BepInEx.Configuration.ConfigEntry<float> BackgroundOpacity;
    internal static BepInEx.Configuration.ConfigEntry<float> MinLaunchDistance;
    internal static BepInEx.Configuration.ConfigEntry<float> MaxLaunchDistance;
    /// <summary>
    /// KillTracker clamps this to 1 through 6 before passing it to the card queue.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<int> MaxCards;
    internal static BepInEx.Configuration.ConfigEntry<string> Language;
    internal static BepInEx.Configuration.ConfigEntry<KeyCode> ToggleKey;
    internal static BepInEx.Configuration.ConfigEntry<KeyCode> PreviewKey;

    public override void Load()
    {
        Instance = this;
        // The defaults bound here match the KillDefaults constants of the same name, such as
        // CardLifetime 2.6 and MaxCards 3.
        Enabled = Config.Bind("General", "Enabled", true, "Enable local-player kill cards.");
        Language = Config.Bind("General", "Language", "zh", "Card label language; names use Hikaria defaults with custom overrides.");
        ShowEnemyHealth = Config.Bind("Card", "ShowEnemyMaxHealth", true, "Show enemy maximum health; no health-based tiers are displayed.");
        ShowDistance = Config.Bind("Card", "ShowDistance", true, "Show local player to enemy distance at the lethal hit.");
        ShowDamageNumbers = Config.Bind("DamageNumbers", "Enabled", true, "Show local armor, normal, and weakspot damage numbers.");
        DamageNumberSize = Config.Bind("DamageNumbers", "FontSize", 27f, "Base number size, clamped to 16-42 pixels at 1080p.");
        DamageNumberLifetime = Config.Bind("DamageNumbers", "Lifetime", 0.72f, "Floating number lifetime, clamped to 0.35-1.2 seconds.");
        CorpseEffects = Config.Bind("Corpse", "Enabled", true, "Local cosmetic corpse launch, dismemberment and delayed blood burst. No extra damage.");
        CorpseExplosionDelay = Config.Bind("Corpse", "ExplosionDelay", 1.15f, "Seconds before corpse burst, clamped to 0.65-1.6.");
        CorpseTravelScale = Config.Bind("Corpse", "TravelScale", 1.0f, "Launch-distance multiplier, clamped to 0.5-1.5; the per-corpse ceiling scales with body size, 5-8.5 meters.");
        MinLaunchDistance = Config.Bind("Corpse", "MinLaunchDistance", 3.8f, "Shortest corpse launch budget in metres for a standard-size enemy, before the 0.925-1.35x body-size scaling. Clamped to 0.5-20.");
        MaxLaunchDistance = Config.Bind("Corpse", "MaxLaunchDistance", 8.5f, "Farthest corpse launch budget in metres at full burst damage for a standard-size enemy, before body-size scaling. Clamped to at least MinLaunchDistance, up to 30.");
        IconSize = Config.Bind("Layout", "IconSize", 46f, "Icon edge length in screen pixels; clamped to 26-76.");
        CardLifetime = Config.Bind("Layout", "CardLifetime", 2.6f, "Seconds each kill card stays visible.");
        FadeSeconds = Config.Bind("Layout", "FadeSeconds", 0.45f, "Seconds used for the card fade-out.");
        HorizontalOffset = Config.Bind("Layout", "HorizontalOffset", 0f, "Pixel offset from screen center; positive moves right.");
        VerticalOffset = Config.Bind("Layout", "VerticalOffset", 0f, "Pixel offset from the default lower-center anchor; positive moves down.");
        MaxDistance = Config.Bind("Layout", "MaxDistance", 999f, "Distances above this value display as <value>m+.");
        MaxCards = Config.Bind("Layout", "MaxCards", 3, "Maximum simultaneous cards, from 1 through 6.");
        BackgroundOpacity = Config.Bind("Layout", "BackgroundOpacity", 0f, "Kill-card panel opacity: 0 (default) = fully see-through, only icon and text; 0.9 = nearly solid. Clamped to 0-0.9; text keeps its own contrast.");
        ToggleKey = Config.Bind("Input", "ToggleKey", KeyCode.F7, "Toggle kill card visibility; None disables the key.");
        PreviewKey = Config.Bind("Input", "PreviewKey", KeyCode.F9, "Show normal and weakspot preview cards; None disables preview.");

        // Injected types must be registered with the IL2CPP runtime before an instance can be
        // created, so registration precedes AddComponent.
        ClassInjector.RegisterTypeInIl2Cpp<KillHud>();
        ClassInjector.RegisterTypeInIl2Cpp<CorpseVisualLease>();
        EnemyNames.Initialize();
        // Attaches the HUD to the plugin's host object and keeps it in KillHud.Instance for other
        // code to reach.
        KillHud.Instance = AddComponent<KillHud>();
        // Uses the plugin GUID as the Harmony id and patches every HarmonyPatch class in this
        // assembly. This runs after the config entries that the hooks read are bound.
        Harmony harmony = new Harmony(PluginInfo.Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Starts from empty tracking state once the hooks are live.
        KillTracker.Reset();
        Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded; local kills only; lethal weakspot is read from eLimbDamageType.Weakspot; damage-number audio=off; corpse audio=embedded custom WAV with ENEMYEXPLODE fallback; language={Language.Value}; preview={PreviewKey.Value}.");
        // Runs last, so it lists each method patched above with its prefix, postfix and finalizer
        // counts.
        KillTracker.LogPatchReceipts(harmony, Log);
    }
}
