// Stand-in helper (no real counterpart): what the stand-in engine "showed" and "played", for the
// host example and tests to read. Plain replacement so the plugin runs; not part of Unity or the game.
namespace Stubs
{
    public static class Trace
    {
        /// <summary>Every IMGUI call, one line each (GUI.Label, GUI.DrawTexture).</summary>
        public static readonly List<string> Draws = new();
        /// <summary>Every sound played (CellSound.Post, AudioSource.PlayClipAtPoint).</summary>
        public static readonly List<string> Sounds = new();
        /// <summary>Effects started by the game (FX plays, gib activations, decay plays).</summary>
        public static readonly List<string> Effects = new();

        public static void Draw(string line) { lock (Draws) Draws.Add(line); }
        public static void Sound(string line) { lock (Sounds) Sounds.Add(line); }
        public static void Effect(string line) { lock (Effects) Effects.Add(line); }

        public static void Clear()
        {
            lock (Draws) Draws.Clear();
            lock (Sounds) Sounds.Clear();
            lock (Effects) Effects.Clear();
        }
    }
}
