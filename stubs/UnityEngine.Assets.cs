// Stand-in for UnityEngine's asset side (AudioClip, AudioSource, Resources): plain replacement so the
// plugin runs; not the real UnityEngine. Playing a clip is recorded in Stubs.Trace.Sounds.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public AudioClip() { }

        /// <summary>Frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
            };
        }

        /// <summary>Accepts numsamples frames (numsamples * channels values) at frame samplesOffset when they fit the clip.</summary>
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int numsamples, int samplesOffset)
        {
            if (clip == null || data == null || numsamples < 0 || samplesOffset < 0) return false;
            long count = (long)numsamples * clip.channels;
            return data.Length >= count && samplesOffset + (long)numsamples <= clip.samples;
        }
    }

    public class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            Stubs.Trace.Sound(FormattableString.Invariant(
                $"clip {clip.name} at={position} volume={volume:0.###} frames={clip.samples} hz={clip.frequency}"));
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> _assets = new();

        /// <summary>The game side registers what Resources.Load can find.</summary>
        public static void Register(string path, Object obj) { lock (_assets) _assets[path] = obj; }

        public static T? Load<T>(string path) where T : Object
        {
            lock (_assets) return _assets.TryGetValue(path, out var obj) && obj is T t && t != null ? t : null;
        }
    }
}
