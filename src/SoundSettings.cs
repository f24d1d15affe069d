namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Effective feedback-sound SETTINGS: which channels may fire, and how loud. Independent of
/// which would-be fires survive the minimum-interval throttle — loudness is not a rate
/// limiter.
///
/// The master enable is a RUNTIME HARD GATE over the resolved channel state, not a stored
/// parent: flipping the master true→false→true restores each family with its own value
/// intact, because the channel values are never rewritten by the master.
/// </summary>
internal readonly struct SoundSettings
{
    /// <summary>The legacy master volume the vanilla reference clips were tuned against.</summary>
    internal const float ReferenceMasterVolume = 0.8f;

    /// <summary>
    /// The settings are immutable; a change in settings is applied by resolving a new value.
    /// </summary>
    internal readonly bool Master;
    internal readonly float MasterGain;
    internal readonly bool HitEnabled;
    internal readonly bool KillEnabled;
    internal readonly float HitVolume;
    internal readonly float KillVolume;

    internal SoundSettings(bool master, float masterGain, bool hitEnabled, bool killEnabled, float hitVolume, float killVolume)
    {
        Master = master;
        MasterGain = masterGain;
        HitEnabled = hitEnabled;
        KillEnabled = killEnabled;
        HitVolume = hitVolume;
        KillVolume = killVolume;
    }

    /// <summary>True when the ordinary hit sound would play at all.</summary>
    internal bool HitPlays => Master && HitEnabled && HitVolume > 0f;

    /// <summary>True when the kill announcement would play at all.</summary>
    internal bool KillPlays => Master && KillEnabled && KillVolume > 0f;

    /// <summary>True when any feedback sound can play at all.</summary>
    internal bool AnyPlays => HitPlays || KillPlays;

    /// <summary>
    /// Resolves the active controls from their persisted keys. Pure; used for the first frame
    /// and every later change alike, including the legacy seed when a channel has no own value.
    /// </summary>
    internal static SoundSettings Resolve(bool master, bool hitEnabled, bool killEnabled, float hitVolume, float killVolume, float masterVolume, float channelFallback)
    {
        // A NaN master volume falls back to the reference 0.8, which gives a gain of 1.
        float gain = Gain(masterVolume);
        return new SoundSettings(
            master,
            gain,
            hitEnabled,
            killEnabled,
            Effective(hitVolume, channelFallback, gain),
            Effective(killVolume, channelFallback, gain));
    }

    /// <summary>
    /// Legacy master volume expressed as a relative-loudness multiplier over the reference:
    /// the default 0.8 maps to 1.0, and 0 silences everything.
    /// </summary>
    internal static float Gain(float masterVolume)
    {
        // The gain can exceed 1: a master volume of 0.4 gives 0.5, and 1.0 gives 1.25.
        return Volume(masterVolume, ReferenceMasterVolume) / ReferenceMasterVolume;
    }

    /// <summary>Effective per-clip gain: configured fraction times master gain.</summary>
    internal static float Effective(float configured, float channelFallback, float masterGain)
    {
        // A channel at 0.9 with a gain of 1.25 gives 1.125, which is clamped to 1; the product
        // never leaves [0, 1].
        return Clamp01(Volume(configured, channelFallback) * masterGain);
    }

    /// <summary>The runtime master hard gate: off here silences the channel.</summary>
    internal static bool ChannelEnabled(bool master, bool channel)
    {
        return master && channel;
    }

    internal static float Clamp01(float value)
    {
        // NaN maps to 0, so an invalid product silences the channel instead of propagating.
        if (float.IsNaN(value) || value <= 0f)
        {
            return 0f;
        }

        if (value >= 1f)
        {
            return 1f;
        }

        return value;
    }

    /// <summary>
    /// A volume fraction from raw config input. Non-finite: the supplied fallback, clamped to
    /// [0, 1] (for the legacy master, <see cref="Gain"/> passes <see cref="ReferenceMasterVolume"/>).
    /// Negative: 0; greater than one: 1. Inside [0, 1]: the exact value, zero included.
    /// </summary>
    internal static float Volume(float configured, float fallback)
    {
        // The fallback is clamped before use. A NaN fallback passes through unchanged, and Clamp01
        // later turns it into 0.
        float safe = fallback < 0f ? 0f : fallback > 1f ? 1f : fallback;
        if (float.IsNaN(configured) || float.IsInfinity(configured))
        {
            return safe;
        }

        if (configured < 0f)
        {
            return 0f;
        }

        if (configured > 1f)
        {
            return 1f;
        }

        return configured;
    }

    internal string Describe()
    {
        return "master=" + Master.ToString()
             + ";gain=" + MasterGain.ToString("0.###")
             + ";hit=" + HitEnabled.ToString() + "@" + HitVolume.ToString("0.###")
             + ";kill=" + KillEnabled.ToString() + "@" + KillVolume.ToString("0.###");
    }
}
