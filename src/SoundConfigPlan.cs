namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Resolves the ACTIVE sound controls from the persisted keys, on EVERY start including the
/// first, so the HUD, the PREVIEW and playback use one code path (<see cref="SoundSettings"/>)
/// and never re-derive it separately.
///
/// Pure: no file I/O and no config binding. The caller hands in the config text and whether
/// the file already existed.
/// </summary>
internal sealed class SoundConfigPlan
{
    /// <summary>
    /// Section and key names are the persisted config identifiers, so renaming one makes an
    /// existing file read as if that key were absent.
    /// </summary>
    internal const string Section = "HitSound";
    internal const string KeyMasterEnabled = "Enabled";
    internal const string KeyLegacyVolume = "Volume";
    internal const string KeyStyle = "Style";
    internal const string KeyMinInterval = "MinIntervalSeconds";
    internal const string KeyMuteVanilla = "MuteVanillaIndicator";
    internal const string KeyHitEnabled = "HitEnabled";
    internal const string KeyKillEnabled = "KillEnabled";
    internal const string KeyHitVolume = "HitVolume";
    internal const string KeyKillVolume = "KillVolume";

    /// <summary>
    /// Defaults applied when a key is missing or unparseable, and the whole set used when the file
    /// cannot be read.
    /// </summary>
    internal const bool LegacyMasterDefault = true;
    internal const float LegacyVolumeDefault = 0.8f;
    internal const bool NewInstallChannelEnabled = false;
    internal const float DefaultChannelVolume = 0.4f;

    /// <summary>
    /// Set only by FromText and FromUnreadableFile; the private constructor leaves every field at
    /// its zero value until one of them fills it.
    /// </summary>
    internal SoundConfigMode Mode;
    internal bool SourceFileExisted;
    internal bool LegacyPresent;
    internal bool ChannelKeysPresent;

    // Binding VALUES — what the config entries start from.
    internal bool BindMasterEnabled;
    internal float BindLegacyVolume;
    internal bool BindHitEnabled;
    internal bool BindKillEnabled;
    internal float BindHitVolume;
    internal float BindKillVolume;

    // ACTIVE VALUES — what the first frame must already be using. The master toggle's active
    // value is the master value itself (identity); only the loudness keys have seed targets.
    internal bool LegacyEnabledValue;
    /// <summary>
    /// The loudness a channel without its own volume key is seeded with: 0.8 when any legacy key
    /// exists, otherwise 0.4.
    /// </summary>
    internal float ChannelFallback;
    internal float LegacyVolumeValue;

    private SoundConfigPlan()
    {
    }

    /// <summary>
    /// Folds a config file's raw text into a plan. <paramref name="fileExisted"/> and the
    /// text both come from the ONE read of the source file — the file is never re-read to
    /// re-derive anything this method was handed.
    /// </summary>
    internal static SoundConfigPlan FromText(string text, bool fileExisted)
    {
        Dictionary<string, string> map = CfgPresence.Parse(text);
        SoundConfigPlan plan = new SoundConfigPlan();
        plan.SourceFileExisted = fileExisted;
        // Start from the legacy defaults so a legacy key that is missing or unparseable still
        // yields a usable active value.
        plan.LegacyEnabledValue = LegacyMasterDefault;
        plan.LegacyVolumeValue = LegacyVolumeDefault;

        bool legacy = false;
        bool channel = false;

        // A parsed Enabled key replaces the default; one that fails to parse leaves the default
        // but is still caught by the key loop below.
        if (CfgPresence.TryBool(map, Section, KeyMasterEnabled, out bool master))
        {
            legacy = true;
            plan.LegacyEnabledValue = master;
        }

        if (CfgPresence.TryFloat(map, Section, KeyLegacyVolume, out float volume))
        {
            legacy = true;
            // Out-of-range values are clamped: 1.5 reads as 1 and -2 as 0, while a non-finite
            // value falls back to 0.8.
            plan.LegacyVolumeValue = SoundSettings.Volume(volume, LegacyVolumeDefault);
        }

        // Presence is by KEYS, never by value: an unknown Style/MinInterval value still counts.
        for (int i = 0; i < LegacyKeys.Length; i++)
        {
            // Enabled and Volume are listed again here so that a key present with an unparseable
            // value still marks the legacy block as present.
            if (CfgPresence.TryRaw(map, Section, LegacyKeys[i], out _))
            {
                legacy = true;
            }
        }

        for (int i = 0; i < ChannelKeys.Length; i++)
        {
            // Any one channel key, even with a value that does not parse, counts as the channel
            // block being present.
            if (CfgPresence.TryRaw(map, Section, ChannelKeys[i], out _))
            {
                channel = true;
            }
        }

        plan.LegacyPresent = legacy;
        plan.ChannelKeysPresent = channel;

        // Channel keys take precedence, so a file holding both blocks resolves as ChannelsPresent.
        if (channel)
        {
            plan.Mode = SoundConfigMode.ChannelsPresent;
        }
        else if (legacy)
        {
            plan.Mode = SoundConfigMode.LegacyPresent;
        }
        else
        {
            plan.Mode = SoundConfigMode.BlockAbsent;
        }

        // The master and legacy volume always bind their explicit defaults, not the active
        // values. Channels without own keys follow the legacy block when it exists.
        // With no legacy keys the seed is 0.4. With a legacy block and Volume=0.4, the seed is 0.8
        // and the gain is 0.5, so an unset channel plays at 0.8 × 0.5 = 0.4, which is the old
        // loudness.
        float seed = legacy ? LegacyVolumeDefault : DefaultChannelVolume;

        plan.ChannelFallback = seed;
        // This is bound true on every path, but the first frame's master comes from
        // LegacyEnabledValue, so a file with Enabled=false still starts silent.
        plan.BindMasterEnabled = true;
        plan.BindLegacyVolume = LegacyVolumeDefault;
        // A missing toggle follows legacy presence. It is off when no legacy key exists and on
        // when a legacy block exists, even one whose Enabled is false, because the master gates
        // separately.
        plan.BindHitEnabled = CfgPresence.TryBool(map, Section, KeyHitEnabled, out bool hit) ? hit : legacy;
        plan.BindKillEnabled = CfgPresence.TryBool(map, Section, KeyKillEnabled, out bool kill) ? kill : legacy;
        // An explicit volume is clamped against the seed: 0.25 stays 0.25, NaN becomes the seed,
        // and 3 becomes 1.
        plan.BindHitVolume = CfgPresence.TryFloat(map, Section, KeyHitVolume, out float hv) ? SoundSettings.Volume(hv, seed) : seed;
        plan.BindKillVolume = CfgPresence.TryFloat(map, Section, KeyKillVolume, out float kv) ? SoundSettings.Volume(kv, seed) : seed;

        return plan;
    }

    /// <summary>
    /// The source file exists but could not be read: bind conservative whole-feature legacy
    /// defaults instead of writing opportunistically from the compiled defaults.
    /// </summary>
    internal static SoundConfigPlan FromUnreadableFile()
    {
        // Everything takes legacy defaults with both channels on. The active result is master on,
        // gain 0.8/0.8 = 1, and each channel at 0.8.
        return new SoundConfigPlan
        {
            Mode = SoundConfigMode.Unreadable,
            SourceFileExisted = true,
            LegacyPresent = true,
            ChannelKeysPresent = false,
            BindMasterEnabled = LegacyMasterDefault,
            BindLegacyVolume = LegacyVolumeDefault,
            BindHitEnabled = LegacyMasterDefault,
            BindKillEnabled = LegacyMasterDefault,
            BindHitVolume = LegacyVolumeDefault,
            BindKillVolume = LegacyVolumeDefault,
            ChannelFallback = LegacyVolumeDefault,
            LegacyEnabledValue = LegacyMasterDefault,
            LegacyVolumeValue = LegacyVolumeDefault,
        };
    }

    /// <summary>The settings the FIRST playback must already use, before any setting change.</summary>
    internal SoundSettings Defaults()
    {
        // The legacy volume is passed as the master volume, so it scales both channels through
        // Gain instead of standing in for a channel volume.
        return SoundSettings.Resolve(LegacyEnabledValue, BindHitEnabled, BindKillEnabled, BindHitVolume, BindKillVolume, LegacyVolumeValue, ChannelFallback);
    }

    /// <summary>Diagnostic-only description — never gates feedback.</summary>
    internal string Describe()
    {
        // This recomputes Defaults on every call and has no side effects.
        return "mode=" + Mode.ToString()
             + ";fileExisted=" + SourceFileExisted.ToString()
             + ";legacyKeys=" + LegacyPresent.ToString()
             + ";channelKeys=" + ChannelKeysPresent.ToString()
             + ";legacyEnabled=" + LegacyEnabledValue.ToString()
             + ";legacyVolume=" + LegacyVolumeValue.ToString("0.##")
             + ";seeded=" + Defaults().Describe();
    }

    private static readonly string[] LegacyKeys = new string[]
    {
        KeyMasterEnabled,
        KeyLegacyVolume,
        KeyStyle,
        KeyMinInterval,
        KeyMuteVanilla
    };

    private static readonly string[] ChannelKeys = new string[]
    {
        KeyHitEnabled,
        KeyKillEnabled,
        KeyHitVolume,
        KeyKillVolume
    };
}

internal enum SoundConfigMode { BlockAbsent, LegacyPresent, ChannelsPresent, Unreadable }
