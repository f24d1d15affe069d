/*
 * Plays short embedded WAV cues when the local player hits or kills an enemy, and can silence the
 * game's own hit-indicator sound events. On first use, ResolveMutedIds looks up the indicator
 * event ids by name on AK.EVENTS through reflection and stores them in the shared state. Two
 * Harmony prefixes on CellSound.Post consult that list. Hits and kills check the current settings
 * and pass through the throttle in HitSoundState, which calls PlayCue. PlayCue walks the fallback
 * chain from HitSoundPolicy, loads each resource once as 16-bit mono samples and plays the first
 * one found.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using AK;
using HarmonyLib;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Non-positional UI cues for local hits and kills, played through CueWavePlayer.
/// </summary>
internal static class HitSound
{
    static readonly HitSoundState State = new HitSoundState();
    /// <summary>
    /// Also stores null for a resource that is missing or cannot be parsed, so each name is read
    /// from the assembly at most once until Shutdown clears the cache.
    /// </summary>
    static readonly ConcurrentDictionary<string, short[]> CueCache =
        new ConcurrentDictionary<string, short[]>(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<string, byte> ReportedMissing =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    static int _deviceFailures;

    internal static int Played => State.Played;
    internal static int MutedIdCount => State.MutedIds.Length;
    internal static int UnresolvedEventIdCount => State.ResolveFailures;

    static void ResolveMutedIds()
    {
        // Only the first caller resolves. Later callers see what has been published, which is the
        // empty list until resolution finishes, so nothing is muted in the meantime.
        if (!State.TryBeginResolve()) return;
        try
        {
            Type eventsType = null;
            try { eventsType = typeof(AK.EVENTS); }
            catch (Exception) { eventsType = null; }
            if (eventsType == null)
            {
                // With no events type, every name counts as unresolved and nothing is muted.
                State.PublishResolved(Array.Empty<uint>(), HitSoundPolicy.MutedEventNames.Length);
                LogWarn("[HITSOUND] AK.EVENTS is not resolvable; the vanilla indicator layer stays audible");
                return;
            }

            // The lookup returns null for a name with no uint member, which ResolveIndicators
            // counts as unresolved rather than as id 0.
            var res = HitSoundPolicy.ResolveIndicators(HitSoundPolicy.MutedEventNames, name =>
            {
                if (!TryReadEventId(eventsType, name, out uint id)) return null;
                return id;
            });
            State.PublishResolved(res.Ids, res.Unresolved);
            if (res.OptionalBusMissing)
                LogInfo("[HITSOUND] " + HitSoundPolicy.OptionalBusIndicatorName +
                        " is an AK.BUSSES property in this build, not an AK.EVENTS event id; it is not muted (that bus may or may not carry an indicator sound, so this does not prove the vanilla indicator is silent)");
            if (res.HasMissingEvent)
                LogWarn("[HITSOUND] " + res.MissingEvents.Length + " indicator event id(s) not found on AK.EVENTS (" +
                        string.Join(",", res.MissingEvents) + "); those events stay audible");
            if (res.ResolvedNames.Length > 0)
                LogInfo("[HITSOUND] muted vanilla indicator events: " + string.Join(",", res.ResolvedNames));
        }
        catch (Exception ex)
        {
            State.PublishResolved(Array.Empty<uint>(), HitSoundPolicy.MutedEventNames.Length);
            LogWarn("[HITSOUND] indicator id resolution failed (" + ex.GetType().Name +
                    "); the vanilla layer stays audible");
        }
    }

    static bool TryReadEventId(Type events, string name, out uint id)
    {
        id = 0;
        try
        {
            // A public static uint property is tried first, then a public static uint field of the
            // same name. Any reflection exception counts as not found.
            var prop = events.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (prop != null && prop.PropertyType == typeof(uint))
            {
                id = (uint)prop.GetValue(null);
                return true;
            }
            var field = events.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field != null && field.FieldType == typeof(uint))
            {
                id = (uint)field.GetValue(null);
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Returns true to let the original Post run. An empty id list always lets the call through.
    /// </summary>
    internal static bool ShouldRunPost(uint eventId)
    {
        ResolveMutedIds();
        var muted = State.MutedIds;
        if (muted.Length == 0) return true;
        return !HitSoundPolicy.ShouldMute(
            HitSoundPolicy.MuteRequested(Plugin.HitSoundMuteVanillaIndicator?.Value), muted, eventId);
    }

    internal static void OnLocalHit(HitKind kind)
    {
        var s = Current();
        if (!s.HitPlays) return;
        // Tier and flight only affect the names of kill cues, so hits pass Minor and None.
        PlayThrottled(false, HitSoundPolicy.KindOf(kind, false), KillTier.Minor, KillFlight.None, s.HitVolume);
    }

    internal static void OnLocalKill(KillTier tier, KillFlight flight)
    {
        var s = Current();
        if (!s.KillPlays) return;
        PlayThrottled(true, HitCueKind.Kill, tier, flight, s.KillVolume);
    }

    static void PlayThrottled(bool kill, HitCueKind kind, KillTier tier, KillFlight flight, float volume)
    {
        double now = Now();
        // The configured interval is clamped to 0.02 to 3 seconds, so 0.01 becomes 0.02. A missing
        // setting uses the 0.05 default.
        double interval = HitSoundPolicy.MinInterval(Plugin.HitSoundMinIntervalSeconds?.Value ?? HitSoundPolicy.DefaultMinIntervalSeconds);
        State.TryPlay(kill, now, interval, () => PlayCue(kind, tier, flight, volume));
    }

    internal static SoundSettings Current() => Plugin.SoundNow();

    static HitSoundStyle Style() => HitSoundPolicy.ParseStyle(Plugin.HitSoundStyle?.Value ?? HitSoundPolicy.DefaultStyle);

    static double Now()
    {
        // Unscaled time keeps the throttle unaffected by the game's time scale; if the call
        // throws, 0 is returned.
        try { return UnityEngine.Time.unscaledTime; } catch (Exception) { return 0d; }
    }

    static bool PlayCue(HitCueKind kind, KillTier tier, KillFlight flight, float volume)
    {
        foreach (var resource in HitSoundPolicy.CueChain(Style(), kind, tier, flight))
        {
            var pcm = LoadCue(resource);
            // A cue that failed to load falls through to the next name. The first one that loads
            // is played and its result returned, with no further fallback if playback fails.
            if (pcm == null || pcm.Length == 0) continue;
            bool ok = CueWavePlayer.Play(pcm, pcm.Length, volume);
            // Interlocked ensures that only the first device failure, counted across threads, is
            // logged.
            if (!ok && Interlocked.Increment(ref _deviceFailures) == 1)
                LogWarn("[HITSOUND] no audio output could be opened; cues stay silent (game audio is unaffected)");
            return ok;
        }
        return false;
    }

    static short[] LoadCue(string resourceName)
    {
        if (CueCache.TryGetValue(resourceName, out short[] cached)) return cached;
        short[] fresh = ReadEmbeddedCue(resourceName);
        short[] stored = CueCache.GetOrAdd(resourceName, fresh);
        if (stored == null && ReportedMissing.TryAdd(resourceName, 0))
            LogWarn("[HITSOUND] " + HitSoundPolicy.MissingCueReason + ": " + resourceName);
        return stored;
    }

    static short[] ReadEmbeddedCue(string resourceName)
    {
        try
        {
            var asm = typeof(HitSound).Assembly;
            using (var src = asm.GetManifestResourceStream(resourceName))
            {
                if (src == null) return null;
                using (var mem = new MemoryStream())
                {
                    src.CopyTo(mem);
                    return ParsePcm16Mono(mem.ToArray());
                }
            }
        }
        catch (Exception ex)
        {
            LogWarn("[HITSOUND] cue read failed (" + resourceName + "): " + ex.GetType().Name);
            return null;
        }
    }

    internal static short[] ParsePcm16Mono(byte[] bytes)
    {
        // 44 bytes is the smallest canonical WAV: a 12-byte RIFF header, a 24-byte fmt chunk and
        // an 8-byte data chunk header.
        if (bytes == null || bytes.Length < 44) return null;
        if (!(bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')) return null;
        if (!(bytes[8] == 'W' && bytes[9] == 'A' && bytes[10] == 'V' && bytes[11] == 'E')) return null;
        int pos = 12;
        int dataOffset = -1, dataLen = 0;
        int audioFormat = 0, channels = 0, sampleRate = 0, bits = 0;
        // Walks the chunks from offset 12, each a four-byte id and a 32-bit size. A size that runs
        // past the buffer stops the walk and keeps whatever was found so far.
        while (pos + 8 <= bytes.Length)
        {
            int size = BitConverter.ToInt32(bytes, pos + 4);
            int body = pos + 8;
            if (size < 0 || body + size > bytes.Length) break;
            if (bytes[pos] == 'f' && bytes[pos + 1] == 'm' && bytes[pos + 2] == 't' && bytes[pos + 3] == ' ')
            {
                // The fmt fields are read at fixed offsets: format tag at 0, channels at 2, sample
                // rate at 4, and bits per sample at 14, after the byte rate and block align.
                audioFormat = BitConverter.ToUInt16(bytes, body);
                channels = BitConverter.ToUInt16(bytes, body + 2);
                sampleRate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToUInt16(bytes, body + 14);
            }
            else if (bytes[pos] == 'd' && bytes[pos + 1] == 'a' && bytes[pos + 2] == 't' && bytes[pos + 3] == 'a')
            {
                dataOffset = body;
                dataLen = size;
            }
            // Chunk bodies are padded to an even length, so a 5-byte chunk moves pos forward by 8
            // + 6 bytes.
            pos = body + size + (size & 1);
        }
        if (dataOffset < 0 || dataLen < 2) return null;
        // Only format 1 (uncompressed PCM) that matches the player's channel count, bit depth and
        // sample rate is accepted; nothing is converted.
        if (!(audioFormat == 1 && channels == CueWavePlayer.Channels && bits == CueWavePlayer.BitsPerSample && sampleRate == CueWavePlayer.SampleRate)) return null;
        // An odd trailing byte is dropped: a 5-byte data chunk gives 2 samples.
        int samples = dataLen / 2;
        var data = new short[samples];
        Buffer.BlockCopy(bytes, dataOffset, data, 0, samples * 2);
        return data;
    }

    /// <summary>
    /// Clears only the throttle timestamps; the resolved ids, the cue cache and the play count
    /// stay.
    /// </summary>
    internal static void Reset(string reason) { State.Reset(); }

    internal static void Shutdown()
    {
        try { CueWavePlayer.Shutdown(); }
        catch (Exception) { }
        // Clearing these makes cues load again and missing ones get reported again later; the
        // resolved ids are kept.
        CueCache.Clear();
        ReportedMissing.Clear();
        State.Reset();
    }

    static void LogInfo(string message) => Plugin.Instance?.Log.LogInfo(message);
    static void LogWarn(string message) => Plugin.Instance?.Log.LogWarning(message);
}

/// <summary>
/// Skips the vanilla indicator event when muting is requested and its id was resolved.
/// </summary>
[HarmonyPatch(typeof(CellSound), nameof(CellSound.Post), typeof(uint))]
internal static class CellSoundPostMutePatch
{
    /// <summary>
    /// Harmony skips the original CellSound.Post when a prefix returns false, so a muted indicator
    /// event is never posted.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(uint eventID) => HitSound.ShouldRunPost(eventID);
}

/// <summary>
/// Same check for the positional Post overload.
/// </summary>
[HarmonyPatch(typeof(CellSound), nameof(CellSound.Post), typeof(uint), typeof(Vector3))]
internal static class CellSoundPostMutePositionPatch
{
    [HarmonyPrefix]
    static bool Prefix(uint eventID, Vector3 pos) => HitSound.ShouldRunPost(eventID);
}
