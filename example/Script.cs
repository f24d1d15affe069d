/*
 * Drives the game from a text script of player actions. Run trims each line, skips blank and '#'
 * lines, echoes the rest and passes the space-separated words to Do, which switches on the first
 * word. Named enemies and teammates are kept in two tables, so later lines can refer to them by
 * id. Do can also edit the config file, write or delete icon PNGs, advance frames, and print the
 * host's last draws and the sounds taken from the trace and from the native winmm export.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using CharacterDestruction;
using Enemies;
using EOSExt.EMP.Impl.Handlers;
using Player;
using Stubs;
using UnityEngine;

namespace KillFeed.Example;

/// <summary>
/// Plays the game's part from a plain-text script of player actions, one per line, and prints what
/// the plugin drew and played where the script asks. The actions themselves are the game stand-in's
/// (Stubs.World); this class only reads the lines and calls them.
/// </summary>
public sealed class Script
{
    private readonly Host _host;
    private readonly TextWriter _out;
    /// <summary>
    /// Maps the id given after "spawn" to its agent. A later spawn with the same id replaces the
    /// entry.
    /// </summary>
    private readonly Dictionary<string, EnemyAgent> _enemies = new();
    /// <summary>
    /// Maps teammate names to their agents. The name "me" is never stored here, because Player maps
    /// it to World.LocalPlayer.
    /// </summary>
    private readonly Dictionary<string, PlayerAgent> _players = new();

    public Script(Host host, TextWriter output)
    {
        _host = host;
        _out = output;
    }

    public void Run(IEnumerable<string> lines)
    {
        // Counts every line, blank and comment lines included, so the number in an error matches
        // the line in the script file.
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            _out.WriteLine("> " + line);
            // RemoveEmptyEntries keeps runs of spaces from giving empty words. The line is
            // non-empty here, so a[0] always exists.
            try { Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is FormatException or KeyNotFoundException or IndexOutOfRangeException)
            {
                // An unknown id (KeyNotFoundException), a missing word (IndexOutOfRangeException)
                // or a bad number is rethrown with the line number and text. Any other exception
                // passes through unwrapped.
                throw new FormatException($"script line {number}: {line}: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// Positional words sit at fixed indexes after the action, and "key=value" options may appear
    /// anywhere. Called directly rather than through Run, its errors come out unwrapped.
    /// </summary>
    public void Do(string[] a)
    {
        switch (a[0])
        {
            // Any second word other than "enter" leaves the level.
            case "level": if (a[1] == "enter") World.EnterLevel(); else World.LeaveLevel(); break;
            case "master": SNetwork.SNet.IsMaster = a[1] == "on"; break;
            // Draining the winmm export here discards what played before the reset, so the next
            // "sounds" shows only later sounds.
            case "reset": World.Reset(); Trace.Clear(); TakeDevice(); break;
            case "spawn": Spawn(a); break;
            case "despawn": World.Despawn(_enemies[a[1]]); break;
            case "setup": _enemies[a[1]].Setup(); break;
            case "unarm": World.UnarmDecay(_enemies[a[1]]); break;
            case "wall": World.SpawnWall(Vec(a[1]), Vec(a[2])); break;
            // If a[1] is a known enemy id, the aim point is raised by up=<n> (default 1). Example:
            // "aim e1 up=1.5" on an enemy at (0,0,10) aims at (0,1.5,10). Otherwise a[1] is read
            // as x,y,z.
            case "aim": World.AimAt(_enemies.TryGetValue(a[1], out var e) ? e.transform.position + Vector3.up * Num(Opt(a, "up", "1")) : Vec(a[1])); break;
            case "turn": World.TurnAround(_enemies[a[1]]); break;
            case "shoot": World.Shoot(_enemies[a[1]], LimbIndex(a[1], a[2]), Num(a[3]), By(a)); break;
            case "melee": World.Melee(_enemies[a[1]], LimbIndex(a[1], a[2]), Num(a[3]), By(a)); break;
            // Takes the form shotgun <id> <pellets> <damage per pellet>, and the volley always
            // aims at limb 0.
            case "shotgun": World.ShotgunVolley(_enemies[a[1]], int.Parse(a[2]), Num(a[3]), 0, By(a)); break;
            case "rifle": World.RifleShot(_enemies[a[1]], Num(a[2]), 0, By(a)); break;
            case "fire": World.FireDamage(_enemies[a[1]], Num(a[2]), By(a)); break;
            case "push": World.PushDamage(_enemies[a[1]], Num(a[2]), By(a)); break;
            case "glue": World.Wield(a[1] == "on" ? World.GlueGun : World.Rifle); break;
            // "bot" may be any word of the line, so a teammate whose own name is "bot" also
            // becomes a bot. The default position is 0,0,5.
            case "teammate": _players[a[1]] = World.AddTeammate(a[1], a.Contains("bot"), Vec(Opt(a, "at", "0,0,5"))); break;
            case "down": World.Down(Player(a[1])); break;
            case "revive": World.Revive(Player(a[1])); break;
            case "emp": EMPPlayerHudHandler.SetEMP(a[1] == "on"); break;
            // Enum.Parse is case-sensitive here, and an unknown key name throws ArgumentException,
            // which Run does not wrap.
            case "key": Input.Press(Enum.Parse<KeyCode>(a[1])); break;
            // Takes the form cfg <section> <key> <value...>. The value words are rejoined with
            // single spaces.
            case "cfg": WriteConfig(a[1], a[2], string.Join(' ', a.Skip(3))); break;
            case "icon": WritePng(Path.Combine(_host.IconDirectory, a[1]), int.Parse(a[2])); break;
            // Resets every entry in memory only. The .cfg on disk is left as it is.
            case "defaults": foreach (var entry in _host.Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue; break;
            // Writes the file into the folder that holds the config file.
            case "file": File.WriteAllText(Path.Combine(Path.GetDirectoryName(_host.ConfigPath)!, a[1]), string.Join(' ', a.Skip(2))); break;
            // With no count, "wait" advances one frame.
            case "wait": _host.Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
            case "draw": Print("draw", _host.LastDraws); break;
            case "sounds": PrintSounds(); break;
            default: throw new FormatException("unknown action " + a[0]);
        }
    }

    // spawn <id> <name> data=<n> health=<h> at=<x,y,z> [flyer] limb=<name>:<normal|weakspot|armor>:<part>:<height> ...
    private void Spawn(string[] a)
    {
        // Each limb=<name>:<type>:<part>:<height> word becomes one hitbox, in the order given, and
        // that order is its limb index. An unknown type word falls back to Normal. Example:
        // limb=head:weakspot:Head:1.7 gives a weakspot 1.7 units above the enemy.
        var limbs = a.Where(t => t.StartsWith("limb=")).Select(t =>
        {
            string[] p = t[5..].Split(':');
            var type = p[1] switch { "weakspot" => eLimbDamageType.Weakspot, "armor" => eLimbDamageType.Armor, _ => eLimbDamageType.Normal };
            return World.Limb(p[0], type, Enum.Parse<CD_BodypartType>(p[2]), Vector3.up * Num(p[3]));
        }).ToArray();
        // The defaults are data 1, health 100 and position 0,0,10. A "flyer" word anywhere marks a
        // flyer.
        _enemies[a[1]] = World.SpawnEnemy(a[2], uint.Parse(Opt(a, "data", "1")), Num(Opt(a, "health", "100")),
            Vec(Opt(a, "at", "0,0,10")), a.Contains("flyer"), limbs);
    }

    /// <summary>
    /// A hitbox name is tried first and the first match wins. Only then is the word parsed as an
    /// index, so "0" means limb 0 unless a limb is named "0".
    /// </summary>
    private int LimbIndex(string enemy, string name)
    {
        var limbs = _enemies[enemy].Damage.DamageLimbs;
        for (int i = 0; i < limbs.Length; i++) if (limbs[i].name == name) return i;
        return int.Parse(name);
    }

    private PlayerAgent Player(string name) => name == "me" ? World.LocalPlayer : _players[name];

    /// <summary>
    /// An absent or empty by= gives null, which World reads as the local player. "by=me" names the
    /// local player explicitly.
    /// </summary>
    private PlayerAgent? By(string[] a) => Opt(a, "by", "") is { Length: > 0 } who ? Player(who) : null;

    /// <summary>
    /// The first word starting with "key=" wins, and the value is everything after the '='.
    /// Example: the key "health" with the word "health=50" gives "50".
    /// </summary>
    private static string Opt(string[] a, string key, string fallback) =>
        a.FirstOrDefault(t => t.StartsWith(key + "="))?[(key.Length + 1)..] ?? fallback;

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on every system locale.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Expects "x,y,z". Fewer parts throw IndexOutOfRangeException, and extra parts are ignored.
    /// </summary>
    private static Vector3 Vec(string s)
    {
        string[] p = s.Split(',');
        return new Vector3(Num(p[0]), Num(p[1]), Num(p[2]));
    }

    /// <summary>Edits one key of the .cfg on disk, as a user would in a text editor.</summary>
    private void WriteConfig(string section, string key, string value)
    {
        // A missing file starts as an empty list and is created by the write at the end.
        var lines = File.Exists(_host.ConfigPath) ? File.ReadAllLines(_host.ConfigPath).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        // A missing section is appended at the end after a blank line, so its key is inserted
        // right below the new header.
        if (start < 0)
        {
            lines.Add("");
            lines.Add("[" + section + "]");
            start = lines.Count - 1;
        }
        // The section runs to the next line that starts with '[' after trimming, or to the end of
        // the file.
        int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        // The key is searched only between the header and the section end, and commented lines are
        // skipped. Example: in ["[A]","x = 1","[B]"], setting A.y gives start 0 and end 2, and
        // searches one line. The key is not found, so "y = 2" is inserted at index 2, before
        // "[B]".
        int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim() == key && !l.TrimStart().StartsWith('#'));
        // Replaces the whole line, so anything after the old value is dropped.
        if (at >= 0) lines[at] = key + " = " + value;
        else lines.Insert(end, key + " = " + value);
        File.WriteAllLines(_host.ConfigPath, lines);
    }

    /// <summary>A blank square PNG of the given size, as a replaced icon; size 0 deletes the file.</summary>
    public static void WritePng(string path, int size)
    {
        if (size <= 0)
        {
            File.Delete(path);
            return;
        }
        // Each row is one filter byte (0, no filter) followed by size×4 RGBA bytes, all zero,
        // which gives a fully transparent image. Size 2 gives 2×(8+1)=18 bytes.
        var raw = new byte[size * (size * 4 + 1)];
        using var png = new MemoryStream();
        // This is the fixed eight-byte PNG file signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BigEndian(header, 0, size);
        BigEndian(header, 4, size);
        // Bit depth 8 with colour type 6 means 8-bit RGBA. The compression, filter and interlace
        // bytes stay 0.
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        using (var packed = new MemoryStream())
        {
            // ZLibStream adds the zlib header and checksum that IDAT needs. Disposing it flushes
            // all data, and leaveOpen keeps packed readable for ToArray.
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
            Chunk(png, "IDAT", packed.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
        File.WriteAllBytes(path, png.ToArray());
    }

    /// <summary>
    /// A chunk is its data length in big-endian, the 4-character ASCII type, the data, and a CRC
    /// over the type and data only.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = new byte[4];
        BigEndian(crc, 0, (int)Crc32(head.Skip(4).Concat(data)));
        s.Write(crc);
    }

    /// <summary>
    /// This is the bitwise reflected CRC-32 that PNG chunks use. It starts at all ones and inverts
    /// the result at the end.
    /// </summary>
    private static uint Crc32(IEnumerable<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>
    /// Writes the most significant byte first. The cast of the unsigned CRC to int keeps all 32
    /// bits.
    /// </summary>
    private static void BigEndian(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private void Print(string what, IEnumerable<string> lines)
    {
        foreach (string l in lines) _out.WriteLine($"  [{what}] {l}");
    }

    private void PrintSounds()
    {
        // Printing and clearing happen under the list's lock, so an entry added by code holding
        // the same lock cannot be cleared unprinted.
        lock (Trace.Sounds)
        {
            Print("sound", Trace.Sounds);
            Trace.Sounds.Clear();
        }
        Print("winmm", TakeDevice());
    }

    /// <summary>The buffers the winmm stand-in was handed since the last call.</summary>
    public static IEnumerable<string> TakeDevice()
    {
        try
        {
            // The buffer holds at most 64 KiB. The export writes ASCII text into it and returns
            // the count of bytes written.
            var buffer = new byte[1 << 16];
            int n = stub_winmm_take(buffer, buffer.Length);
            // Entries are split on newlines, and empty lines are dropped.
            return Encoding.ASCII.GetString(buffer, 0, n).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (DllNotFoundException) { return Array.Empty<string>(); }
    }

    [DllImport("winmm.dll")]
    private static extern int stub_winmm_take(byte[] buffer, int capacity);
}
