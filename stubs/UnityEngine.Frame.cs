// Stand-in for UnityEngine's per-frame state (Time, Input, KeyCode): plain replacement so the plugin
// runs; not the real UnityEngine. The host advances the clock and presses keys.
namespace UnityEngine
{
    /// <summary>Unity's key codes (same numeric values), the ones a host or config may name.</summary>
    public enum KeyCode { None = 0, F7 = 288, F9 = 290 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new();

        /// <summary>True during the frame a key was pressed (from Press until the next EndFrame).</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Presses and releases a key: GetKeyDown answers true until EndFrame.</summary>
        public static void Press(KeyCode key)
        {
            if (key != KeyCode.None) _down.Add(key);
        }

        /// <summary>Called by the host after a frame's Update/OnGUI: clears the keys pressed this frame.</summary>
        public static void EndFrame() => _down.Clear();
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        /// <summary>Starts a new frame dt unscaled seconds after the last: advances the unscaled clock and frameCount.</summary>
        public static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            frameCount++;
        }
    }
}
