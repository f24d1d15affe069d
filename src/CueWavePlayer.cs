/*
 * Plays short 16-bit mono PCM cues at 48 kHz through the winmm waveOut calls, keeping six output
 * devices open as voices. Warmup or the first Play opens every voice while holding Gate. Play
 * scales the samples by volume into the shared Mix buffer, copies them into the chosen voice's
 * unmanaged buffer and writes its prepared header. A failed open releases all voices and blocks
 * reopening for RetryDelayMs; after that, the next call tries again. Shutdown frees everything and
 * lifts that block.
 */
using System;
using System.Runtime.InteropServices;

namespace SelroTra.GTFOKillFeed
{
    // Plays short 16-bit mono cues straight through winmm, with a small pool of voices
    // so overlapping cues don't cut each other off.
    internal static partial class CueWavePlayer
    {
        /// <summary>
        /// Each voice is its own device handle with one fixed buffer, so at most this many cues can
        /// sound at the same moment.
        /// </summary>
        internal const int VoiceCount = 6;
        /// <summary>
        /// At SampleRate this caps a cue at 30720 / 48000 = 0.64 seconds; Play cuts longer input.
        /// </summary>
        internal const int MaxCueSamples = 30720;
        internal const int SampleRate = 48000;
        internal const int Channels = 1;
        internal const int BitsPerSample = 16;
        /// <summary>
        /// Passed as the device id to waveOutOpen; uint.MaxValue is winmm's wave mapper id, which
        /// lets Windows pick the output device.
        /// </summary>
        private const uint WaveMapper = 4294967295u;
        private const uint CallbackNull = 0u;
        /// <summary>
        /// After a failed open, EnsureOpen makes no new attempt for this many milliseconds, so a
        /// missing device isn't reopened on every cue.
        /// </summary>
        private const int RetryDelayMs = 5000;

        private static readonly Voice[] Voices = new Voice[VoiceCount];
        /// <summary>
        /// Scratch buffer for volume-scaled samples, shared by all voices, so it is only touched
        /// while Gate is held.
        /// </summary>
        private static readonly short[] Mix = new short[MaxCueSamples];
        private static readonly object Gate = new object();

        /// <summary>
        /// Where PickVoice starts its round-robin search; it returns to 0 whenever the voices are
        /// released.
        /// </summary>
        private static int _nextVoice;
        private static int _headerSize;
        private static bool _unavailable;
        /// <summary>
        /// Environment.TickCount64 time in milliseconds before which EnsureOpen won't retry after a
        /// failure.
        /// </summary>
        private static long _retryAfter;

        /// <summary>
        /// Calls run in this order: open and prepare once per voice, write once per cue, then
        /// reset, unprepare and close on release. Only the open, prepare and write results are
        /// checked, and any nonzero result counts as failure.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveOutOpen", SetLastError = true)]
        private static extern int waveOutOpen(out nint handle, uint deviceId, ref WaveFormatEx format,
            nint callback, nint instance, uint flags);

        [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader", SetLastError = true)]
        private static extern int waveOutPrepareHeader(nint handle, nint header, int headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutWrite", SetLastError = true)]
        private static extern int waveOutWrite(nint handle, nint header, int headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutReset", SetLastError = true)]
        private static extern int waveOutReset(nint handle);

        [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader", SetLastError = true)]
        private static extern int waveOutUnprepareHeader(nint handle, nint header, int headerSize);

        [DllImport("winmm.dll", EntryPoint = "waveOutClose", SetLastError = true)]
        private static extern int waveOutClose(nint handle);

        /// <summary>
        /// Also true before any open attempt. It is false only from a failed open until the next
        /// attempt after the retry delay, or until Shutdown.
        /// </summary>
        internal static bool Available
        {
            get { return !_unavailable; }
        }

        /// <summary>
        /// Counts failed opens plus failed or throwing writes in Play; Shutdown does not reset it.
        /// </summary>
        internal static int Failures { get; private set; }

        /// <summary>
        /// Opens the voices before the first cue so Play doesn't pay for device setup. The same
        /// retry window applies.
        /// </summary>
        internal static void Warmup()
        {
            lock (Gate)
            {
                EnsureOpen();
            }
        }

        /// <summary>
        /// Must run with Gate held. Either every voice ends up opened and prepared, or Fail
        /// releases them all, so checking voice 0 alone shows whether the whole pool is ready.
        /// </summary>
        private static void EnsureOpen()
        {
            if (Voices[0] != null && Voices[0].Ready)
            {
                return;
            }
            // Inside the retry window from the last Fail, return without touching the already
            // released voices.
            long now = Environment.TickCount64;
            if (_unavailable && now < _retryAfter)
            {
                return;
            }
            _unavailable = false;
            // Clears whatever an earlier attempt left before allocating afresh.
            ReleaseVoices();
            try
            {
                _headerSize = Marshal.SizeOf<WaveHeader>();
                // PCM (tag 1), mono, 48000 Hz, 16-bit: two bytes per frame, hence BlockAlign 2 and
                // 96000 bytes per second.
                WaveFormatEx format = new WaveFormatEx
                {
                    FormatTag = 1,
                    ChannelCount = Channels,
                    SamplesPerSecond = SampleRate,
                    AverageBytesPerSecond = SampleRate * 2,
                    BlockAlign = 2,
                    BitsPerSample = BitsPerSample,
                    ExtraSize = 0
                };
                for (int index = 0; index < VoiceCount; index++)
                {
                    Voice voice = new Voice();
                    // The voice is stored before opening, so a failure part-way still lets
                    // ReleaseVoices free what was allocated for it.
                    Voices[index] = voice;
                    // No callback is registered, so completion is never reported; Play estimates
                    // it through EndsAt instead.
                    if (waveOutOpen(out voice.Handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, CallbackNull) != 0)
                    {
                        Fail();
                        return;
                    }
                    // One buffer of 30720 × 2 = 61440 bytes per voice, reused for every cue. The
                    // header starts with the full length until Play shortens it.
                    voice.Data = Marshal.AllocHGlobal(MaxCueSamples * 2);
                    voice.Header = Marshal.AllocHGlobal(_headerSize);
                    Marshal.StructureToPtr(new WaveHeader { Data = voice.Data, BufferLength = MaxCueSamples * 2 },
                        voice.Header, false);
                    // The header stays prepared for the life of the voice; Play only rewrites its
                    // length and writes it again.
                    if (waveOutPrepareHeader(voice.Handle, voice.Header, _headerSize) != 0)
                    {
                        Fail();
                        return;
                    }
                    voice.Ready = true;
                }
            }
            catch (Exception)
            {
                Fail();
            }
        }

        /// <summary>
        /// Counts the failure, starts the retry window and releases every voice, including those
        /// opened before the one that failed.
        /// </summary>
        private static void Fail()
        {
            Failures++;
            _unavailable = true;
            _retryAfter = Environment.TickCount64 + RetryDelayMs;
            ReleaseVoices();
        }

        /// <summary>
        /// Tears down in winmm's order: reset stops playback and returns the buffer, then the
        /// header is unprepared and the device closed, and only then is the unmanaged memory freed.
        /// Each step has its own try, so one throwing call doesn't skip the rest.
        /// </summary>
        private static void ReleaseVoices()
        {
            for (int index = 0; index < VoiceCount; index++)
            {
                Voice voice = Voices[index];
                if (voice == null)
                {
                    continue;
                }
                // A zero handle means no device was opened, so only the memory is freed.
                if (voice.Handle != 0)
                {
                    try
                    {
                        waveOutReset(voice.Handle);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        waveOutUnprepareHeader(voice.Handle, voice.Header, _headerSize);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        waveOutClose(voice.Handle);
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    if (voice.Header != 0)
                    {
                        Marshal.FreeHGlobal(voice.Header);
                    }
                    if (voice.Data != 0)
                    {
                        Marshal.FreeHGlobal(voice.Data);
                    }
                }
                catch (Exception)
                {
                }
                voice.Ready = false;
                Voices[index] = null;
            }
            _nextVoice = 0;
        }

        /// <summary>
        /// Returns false on null or empty input, inside the retry window, when no voice is ready,
        /// or when the write fails. Each sample is multiplied by volume, so 1 leaves it unchanged.
        /// </summary>
        internal static bool Play(short[] samples, int count, float volume)
        {
            if (samples == null || count <= 0)
            {
                return false;
            }
            lock (Gate)
            {
                EnsureOpen();
                if (_unavailable)
                {
                    return false;
                }
                // Clamped first to the voice buffer and then to the array length, so the copy
                // never reads past either.
                if (count > MaxCueSamples)
                {
                    count = MaxCueSamples;
                }
                if (count > samples.Length)
                {
                    count = samples.Length;
                }
                // When all six voices are playing, this returns a busy one, and the reset below
                // cuts off its cue.
                Voice voice = PickVoice(Environment.TickCount64);
                if (voice == null)
                {
                    return false;
                }
                try
                {
                    // Stops anything still playing on this voice so its buffer and header can be
                    // rewritten.
                    waveOutReset(voice.Handle);
                    for (int i = 0; i < count; i++)
                    {
                        // Scaled as an int and clamped to the short range: a sample of 20000 at
                        // volume 2 gives 40000, which is stored as 32767.
                        int scaled = (int)(samples[i] * volume);
                        if (scaled > short.MaxValue)
                        {
                            scaled = short.MaxValue;
                        }
                        else if (scaled < short.MinValue)
                        {
                            scaled = short.MinValue;
                        }
                        Mix[i] = (short)scaled;
                    }
                    Marshal.Copy(Mix, 0, voice.Data, count);
                    // The header is read back from unmanaged memory so fields that winmm set while
                    // preparing it stay intact. Only the byte length (two per sample) and the
                    // recorded count change.
                    WaveHeader header = Marshal.PtrToStructure<WaveHeader>(voice.Header);
                    header.BufferLength = (uint)(count * 2);
                    header.BytesRecorded = 0u;
                    Marshal.StructureToPtr(header, voice.Header, false);
                    if (waveOutWrite(voice.Handle, voice.Header, _headerSize) != 0)
                    {
                        Failures++;
                        return false;
                    }
                    // Estimated end time with 40 ms of slack: 24000 samples give 24000 × 1000 /
                    // 48000 = 500, so EndsAt is now + 540.
                    voice.EndsAt = Environment.TickCount64 + count * 1000L / SampleRate + 40L;
                    return true;
                }
                catch (Exception)
                {
                    Failures++;
                    return false;
                }
            }
        }

        // Next idle voice in round-robin order; if every voice is busy, the one that
        // finishes soonest.
        private static Voice PickVoice(long now)
        {
            // Example: with _nextVoice at 2, voice 2 still playing and voice 3 idle, voice 3 is
            // picked and the next search starts at 4.
            for (int offset = 0; offset < VoiceCount; offset++)
            {
                int index = (_nextVoice + offset) % VoiceCount;
                Voice voice = Voices[index];
                if (voice != null && voice.Ready && voice.EndsAt <= now)
                {
                    _nextVoice = (index + 1) % VoiceCount;
                    return voice;
                }
            }
            Voice soonest = null;
            int soonestIndex = -1;
            for (int index = 0; index < VoiceCount; index++)
            {
                Voice voice = Voices[index];
                if (voice != null && voice.Ready)
                {
                    // Only a strictly earlier EndsAt replaces the pick, so ties keep the lowest
                    // index. Null comes back only when no voice is ready.
                    if (soonest == null || voice.EndsAt < soonest.EndsAt)
                    {
                        soonest = voice;
                        soonestIndex = index;
                    }
                }
            }
            if (soonestIndex >= 0)
            {
                _nextVoice = (soonestIndex + 1) % VoiceCount;
            }
            return soonest;
        }

        /// <summary>
        /// Releases every voice and clears the retry block, so the next Warmup or Play opens the
        /// device at once.
        /// </summary>
        internal static void Shutdown()
        {
            lock (Gate)
            {
                ReleaseVoices();
                _unavailable = false;
                _retryAfter = 0;
            }
        }

        /// <summary>
        /// One device: Handle, the unmanaged WaveHeader at Header and its sample buffer at Data.
        /// Ready is true only after opening and preparing, and EndsAt is the TickCount64 time its
        /// cue should end.
        /// </summary>
        private sealed class Voice
        {
            internal nint Handle;
            internal nint Header;
            internal nint Data;
            internal bool Ready;
            internal long EndsAt;
        }

        /// <summary>
        /// Fields follow winmm's WAVEFORMATEX in order; the struct is passed by reference to
        /// waveOutOpen.
        /// </summary>
        private struct WaveFormatEx
        {
            internal ushort FormatTag;
            internal ushort ChannelCount;
            internal uint SamplesPerSecond;
            internal uint AverageBytesPerSecond;
            internal ushort BlockAlign;
            internal ushort BitsPerSample;
            internal ushort ExtraSize;
        }

        /// <summary>
        /// Mirrors winmm's WAVEHDR. It lives in unmanaged memory at Voice.Header because the device
        /// keeps using it after waveOutWrite returns.
        /// </summary>
        private struct WaveHeader
        {
            internal nint Data;
            internal uint BufferLength;
            internal uint BytesRecorded;
            internal nint User;
            internal uint Flags;
            internal uint Loops;
            internal nint Next;
            internal nint Reserved;
        }
    }
}
