using System;
using System.IO;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Deep-red mark over every downed teammate (humans and bots, never the local player). Tick reads
/// the roster and each marked teammate's head anchor; Draw projects the anchors every repaint.
/// </summary>
internal static class TeammateMarks
{
    private const string CustomKey = "teammate-downed-custom";
    private const int LogCap = 8;

    private static readonly TeammateMarkLedger Ledger = new TeammateMarkLedger();
    private static readonly Dictionary<long, Anchor> Anchors = new Dictionary<long, Anchor>();
    private static readonly List<long> Removed = new List<long>(4);
    private static readonly IconTextureCache Icons = new IconTextureCache();
    private static readonly LogTally Logs = new LogTally();
    /// <summary>
    /// Caps the EMP bridge reports for the whole process, like the bridge's own bind message.
    /// </summary>
    private static readonly DiagnosticBudget EmpReports = new DiagnosticBudget();

    private static string? _root;
    private static string? _customPath;
    private static TeammateMarkIcon _icon;
    private static GUIStyle? _glyphStyle;
    private static bool _inLevel;
    private static bool _hudVisible = true;
    private static float _rosterRetryAt = float.NegativeInfinity;

    private sealed class Anchor
    {
        internal Vector3 Point;
        internal bool Known;
        internal bool Bot;
        internal int Failures;
        internal float RetryAt;
    }

    static TeammateMarks()
    {
        // Nothing else reaches EmpBridge, so its reports are handed to the plugin log here.
        EmpBridge.Diagnostics = message =>
        {
            if (EmpReports.TryUse(16)) Plugin.Instance?.Log.LogInfo("[TEAMMARK] " + message);
        };
    }

    internal static void EnterLevel()
    {
        _inLevel = true;
    }

    internal static void Reset(string reason)
    {
        Note("reset", "reason=" + reason + ";marks=" + Ledger.Count);
        _inLevel = false;
        Ledger.Clear();
        Anchors.Clear();
        Logs.Reset();
        _rosterRetryAt = float.NegativeInfinity;
        EmpBridge.Reset(Time.unscaledTime);
    }

    internal static void Tick(float now, bool hudVisible)
    {
        _hudVisible = hudVisible;
        if (!Plugin.Enabled.Value || !Plugin.TeammateMarkEnabled.Value || !_inLevel) return;
        // With HideDuringEMP off the bridge does no reflection; it only clears its verdict and
        // schedule.
        EmpBridge.Poll(now, Plugin.TeammateMarkHideDuringEmp.Value);
        TickIcons(now);
        if (now >= _rosterRetryAt) ReadRoster(now);
        Ledger.ForgetUnseen(now, Removed);
        foreach (long key in Removed)
        {
            Anchors.Remove(key);
            Note("roster-left", "key=" + key);
        }
    }

    private static void TickIcons(float now)
    {
        _root ??= IconTextureCache.IconRoot();
        _icon = TeammateMarkPolicy.ParseIcon(Plugin.TeammateMarkIcon.Value);
        string file = TeammateMarkPolicy.IconFileName(_icon);
        Icons.Tick(file, Path.Combine(_root, file), now);
        // A blank, network or unresolvable path gives null, which keeps the bundled icon.
        _customPath = TeammateMarkPolicy.CustomProbePath(Plugin.TeammateMarkCustomIcon.Value, _root);
        Icons.Tick(CustomKey, _customPath, now);
    }

    /// <summary>
    /// An empty or unreadable roster is read again only after EmptyRosterSeconds.
    /// </summary>
    private static void ReadRoster(float now)
    {
        int count;
        try
        {
            var roster = Player.PlayerManager.PlayerAgentsInLevel;
            count = roster != null ? roster.Count : 0;
            for (int i = 0; i < count; i++) See(roster[i], now);
        }
        catch (Exception ex)
        {
            Note("roster-unreadable", "error=" + ex.GetType().Name);
            count = 0;
        }
        if (count == 0) _rosterRetryAt = now + TeammateMarkPolicy.EmptyRosterSeconds;
    }

    private static void See(Player.PlayerAgent agent, float now)
    {
        if (agent == null) return;
        long key;
        bool bot;
        bool downed;
        bool reviving;
        try
        {
            key = agent.Pointer.ToInt64();
            bot = agent.Owner != null && agent.Owner.IsBot;
            // The host drives the bots, so only a locally owned human is the local player.
            if (agent.IsLocallyOwned && !bot) return;
            downed = !agent.Alive;
            reviving = agent.IsBeingRevived;
        }
        catch { return; }
        if (!downed && !reviving) return;
        if (!Anchors.TryGetValue(key, out Anchor? anchor))
        {
            anchor = new Anchor { Bot = bot };
            Anchors[key] = anchor;
            Note("roster-downed", "key=" + key + ";bot=" + bot + ";reviving=" + reviving);
        }
        Ledger.MarkSeen(key, downed, reviving, now);
        Resolve(agent, key, anchor, now);
    }

    /// <summary>
    /// The head bone lifted along its own up by HeadClearanceMetres. A failed read backs off by
    /// RetryDelay before the next attempt.
    /// </summary>
    private static void Resolve(Player.PlayerAgent agent, long key, Anchor anchor, float now)
    {
        if (anchor.Failures > 0 && now < anchor.RetryAt) return;
        string error;
        try
        {
            Transform head = agent.HeadBone;
            if (head != null)
            {
                float clearance = FeedbackPolicy.Clamp(Plugin.TeammateMarkHeadClearance.Value, 0f, 2f, TeammateMarkPolicy.DefaultHeadClearance);
                Vector3 point = head.position + head.up * clearance;
                if (KillPolicy.IsFinite(point.x) && KillPolicy.IsFinite(point.y) && KillPolicy.IsFinite(point.z))
                {
                    if (!anchor.Known) Note("anchor", "key=" + key + ";bot=" + anchor.Bot + ";source=head-bone;point=" + point.x.ToString("0.00") + "," + point.y.ToString("0.00") + "," + point.z.ToString("0.00") + ";clearance=" + clearance.ToString("0.00"));
                    anchor.Point = point;
                    anchor.Known = true;
                    anchor.Failures = 0;
                    return;
                }
                error = "non-finite";
            }
            else
            {
                error = "no-head-bone";
            }
        }
        catch (Exception ex) { error = ex.GetType().Name; }
        anchor.Known = false;
        anchor.Failures++;
        anchor.RetryAt = now + TeammateMarkPolicy.RetryDelay(anchor.Failures);
        Note("anchor-failed", "key=" + key + ";bot=" + anchor.Bot + ";error=" + error + ";failures=" + anchor.Failures);
    }

    internal static void Draw()
    {
        if (Ledger.Count == 0) return;
        Camera camera = CameraManager.GetCurrentCamera();
        if (camera == null) return;
        bool empHidden = TeammateMarkPolicy.ShouldHideForEmp(Plugin.TeammateMarkHideDuringEmp.Value, EmpBridge.Available, EmpBridge.IsEmped);
        // The custom texture counts only while it was loaded from the current path.
        Texture2D? texture = _customPath != null && Icons.Pipeline.LoadedPath(CustomKey) == _customPath ? Icons.Texture(CustomKey) : null;
        texture ??= Icons.Texture(TeammateMarkPolicy.IconFileName(_icon));
        string glyph = TeammateMarkPolicy.IconGlyph(_icon);
        // GUI.skin is only reachable inside OnGUI, so the style is built here.
        _glyphStyle ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = false };
        Vector3 eye = camera.transform.position;
        Color previous = GUI.color;
        try
        {
            foreach (TeammateMarkLedger.Entry entry in Ledger.Values)
            {
                if (!Anchors.TryGetValue(entry.Key, out Anchor? anchor) || !anchor.Known) continue;
                float distance = Vector3.Distance(eye, anchor.Point);
                Vector3 screen = camera.WorldToScreenPoint(anchor.Point);
                // WorldToScreenPoint measures y from the bottom, IMGUI from the top.
                float y = Screen.height - screen.y;
                bool onScreen = screen.z > 0f && TeammateMarkPolicy.OnScreen(screen.x, y, Screen.width, Screen.height, 0f);
                // Local players are never entered in the ledger.
                if (!TeammateMarkPolicy.ShouldDrawMark(Plugin.TeammateMarkEnabled.Value, _inLevel, _hudVisible, false, entry.Downed, empHidden, onScreen, distance, Plugin.TeammateMarkMaxDistance.Value)) continue;
                int pixels = TeammateMarkPolicy.FontPixels(TeammateMarkPolicy.DefaultRefPixels, distance, Plugin.TeammateMarkRefDistance.Value, Screen.height, Plugin.TeammateMarkMinPixels.Value, Plugin.TeammateMarkMaxPixels.Value);
                // The mark stands on the anchor, centred over the head.
                Rect rect = new(screen.x - pixels * 0.5f, y - pixels, pixels, pixels);
                if (texture != null)
                {
                    GUI.color = Color.white;
                    GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    _glyphStyle.fontSize = pixels;
                    GUI.color = KillHud.HeavyTone;
                    GUI.Label(rect, glyph, _glyphStyle);
                }
            }
        }
        finally { GUI.color = previous; }
    }

    /// <summary>
    /// Only with TeammateMark/LogMarks on, at most LogCap lines per reason until the next Reset.
    /// </summary>
    private static void Note(string reason, string detail)
    {
        if (!Plugin.TeammateMarkLogMarks.Value || !LogTally.ShouldLog(Logs.Add(reason), LogCap, 0)) return;
        Plugin.Instance?.Log.LogInfo("[TEAMMARK] " + reason + ";" + detail);
    }
}
