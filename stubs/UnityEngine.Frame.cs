// Stand-in for UnityEngine's per-frame state (Time, Input, KeyCode): plain replacement so the plugin
// runs; not the real UnityEngine. The host advances the clock and presses keys.
namespace UnityEngine
{
    /// <summary>Unity's key codes (same numeric values), the ones a host or config may name.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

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
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        /// <summary>Starts a new frame dt unscaled seconds after the last: advances both clocks and frameCount.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }
    }
}
