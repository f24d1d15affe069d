/*
 * Replaces the game's crosshair hit and death indicators with icons anchored at the impact point
 * in the world and drawn through IMGUI. Harmony prefixes on CrosshairGuiLayer.ShowHitIndicator and
 * ShowDeathIndicator choose a marker kind, using impact scopes that callers open with BeginImpact
 * and close with EndImpact around a local hit. Each choice is submitted into a fixed-size marker
 * array, and a prefix returns false to skip the vanilla indicator only when the marker was
 * accepted. Update refreshes the icon textures from IconTextureCache and expires markers by age.
 * OnGUI reprojects each live marker on every repaint and draws it tinted and fading. All state
 * sits on the single static Instance, and the static entry points treat a null Instance as "no
 * HUD".
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    public sealed class HitMarkerHud : MonoBehaviour
    {
        /// <summary>
        /// Each static entry point reads this once into a local. A null value makes the Harmony
        /// prefixes return true, so the vanilla indicator runs.
        /// </summary>
        internal static HitMarkerHud Instance;

        /// <summary>
        /// A null root means the icon paths have not been built yet. TickIcons fills it and the
        /// four paths below together on its first pass.
        /// </summary>
        private string _root;
        private string _normalPath;
        private string _weakPath;
        private string _armorPath;
        private string _killPath;
        /// <summary>
        /// These are copied from _icons on every tick. A null texture makes IconReady reject
        /// submissions of that kind and makes OnGUI skip drawing it.
        /// </summary>
        private Texture2D _normal;
        private Texture2D _weak;
        private Texture2D _armor;
        private Texture2D _kill;
        private bool _iconsLogged;
        /// <summary>
        /// TickIcons and Report share this counter, so at most five warnings are logged in total
        /// across both.
        /// </summary>
        private int _warnings;
        /// <summary>
        /// This is the number of live entries at the front of _markers. Slots at or beyond it hold
        /// stale data.
        /// </summary>
        private int _count;
        /// <summary>
        /// This counts submissions that Resolve did not drop. It is never reset, not even by Reset.
        /// </summary>
        private int _fired;

        /// <summary>
        /// Constructor taking the native object pointer, passed straight to the base MonoBehaviour
        /// as the interop layer requires.
        /// </summary>
        public HitMarkerHud(IntPtr pointer)
            : base(pointer)
        {
        }

        internal static bool Enabled()
        {
            // A missing config entry counts as enabled.
            return Plugin.HitMarkerEnabled == null || Plugin.HitMarkerEnabled.Value;
        }

        internal static int Fired { get { return Instance != null ? Instance._fired : 0; } }

        internal static int ActiveMarkers { get { return Instance != null ? Instance._count : 0; } }

        /// <summary>
        /// Clears live markers and impact scopes only. Loaded textures, the warning count and
        /// _fired are kept.
        /// </summary>
        internal static void Reset(string reason)
        {
            HitMarkerHud instance = Instance;
            if (instance == null)
            {
                return;
            }
            instance._count = 0;
            instance._impacts.Reset();
            Plugin.Instance?.Log.LogInfo("[HITMARKER] cleared (" + reason + ")");
        }

        /// <summary>
        /// Only local hits open a scope. The result is 0 when there is no HUD, when the hit is not
        /// local, or when the stack rejects the push. Pass the id to EndImpact once the hit is
        /// handled. The scope stores Time.frameCount, so indicators raised in that frame or the
        /// next within 0.25 m can match it.
        /// </summary>
        internal static int BeginImpact(Vector3 world, HitKind kind, bool local)
        {
            HitMarkerHud instance = Instance;
            if (instance == null || !local)
            {
                return 0;
            }
            return instance._impacts.Push(world.x, world.y, world.z, kind, Time.frameCount);
        }

        internal static void EndImpact(int id)
        {
            HitMarkerHud instance = Instance;
            if (instance != null)
            {
                // Pop ignores id 0, so passing back a failed BeginImpact result does nothing.
                instance._impacts.Pop(id);
            }
        }

        internal static bool TryShow(Vector3 world, HitMarkerKind kind, int identity)
        {
            return Instance != null && Instance.Submit(world, kind, identity);
        }

        internal static bool TryShowKill(Vector3 world)
        {
            HitMarkerHud instance = Instance;
            if (instance == null)
            {
                return false;
            }
            // The kill path never claims a scope. It only borrows the id of any matching scope,
            // claimed or not, so Resolve can upgrade the hit marker with that identity into a kill
            // marker. With no match the identity is 0 and a new marker is always added.
            int identity = instance._impacts.TryIdentify(
                Time.frameCount,
                world.x,
                world.y,
                world.z,
                out int id)
                ? id
                : 0;
            return instance.Submit(world, HitMarkerKind.Kill, identity);
        }

        /// <summary>
        /// The gates run in this order: channel config and a non-None kind, then visibility on
        /// screen and a loaded icon, then slot resolution. The projected point is discarded because
        /// OnGUI reprojects on every repaint. Returning false lets the caller fall back to vanilla.
        /// </summary>
        private bool Submit(Vector3 world, HitMarkerKind kind, int identity)
        {
            if (!HitMarkerPolicy.AcceptsSubmission(Plugin.MarkerChannel(kind), kind))
            {
                return false;
            }
            if (!TryProject(world, out Vector3 ignored) || !IconReady(kind))
            {
                return false;
            }
            if (Resolve(world, kind, identity, Time.unscaledTime) == HitMarkerAction.Dropped)
            {
                return false;
            }
            _fired++;
            return true;
        }

        private HitMarkerAction Resolve(Vector3 world, HitMarkerKind kind, int identity, float now)
        {
            // An identity of 0 never looks for a slot, so unscoped hits always get a new marker.
            int slot = -1;
            if (identity > 0)
            {
                for (int i = 0; i < _count; i++)
                {
                    if (_markers[i].Identity == identity)
                    {
                        slot = i;
                        break;
                    }
                }
            }
            HitMarkerKind existing = slot >= 0 ? _markers[slot].Kind : HitMarkerKind.None;
            int existingIdentity = slot >= 0 ? _markers[slot].Identity : 0;
            // Example: a hit with identity 7 stores Normal. A kill with identity 7 finds that
            // slot, the policy answers Upgraded, and the slot becomes a Kill marker with a fresh
            // timestamp. The player sees one marker at the impact instead of two.
            HitMarkerAction action = HitMarkerPolicy.Resolve(existing, existingIdentity, kind, identity);
            if (action == HitMarkerAction.Added)
            {
                // At capacity (24) the entry with the smallest timestamp is removed to make room.
                if (_count >= _markers.Length)
                {
                    EvictOldest();
                }
                _markers[_count++] = new Marker { World = world, Kind = kind, At = now, Identity = identity };
                return action;
            }
            if (action == HitMarkerAction.Merged || action == HitMarkerAction.Upgraded)
            {
                // Merged and Upgraded overwrite an existing slot. Without one, the submission is
                // dropped.
                if (slot < 0)
                {
                    return HitMarkerAction.Dropped;
                }
                _markers[slot] = new Marker { World = world, Kind = kind, At = now, Identity = identity };
                return action;
            }
            return HitMarkerAction.Dropped;
        }

        /// <summary>
        /// Finds the smallest At, keeping the lowest index on ties, then shifts later entries left
        /// so insertion order is kept. It is only called when the array is full, so _count is
        /// positive.
        /// </summary>
        private void EvictOldest()
        {
            int oldest = 0;
            for (int i = 1; i < _count; i++)
            {
                if (_markers[i].At < _markers[oldest].At)
                {
                    oldest = i;
                }
            }
            for (int i = oldest; i < _count - 1; i++)
            {
                _markers[i] = _markers[i + 1];
            }
            _count--;
        }

        private static bool TryProject(Vector3 world, out Vector3 screen)
        {
            screen = default;
            // Non-finite coordinates, a missing camera, or an exception from the lookup or the
            // projection all count as not visible.
            if (!HitMarkerPolicy.IsFinite(world.x) || !HitMarkerPolicy.IsFinite(world.y) || !HitMarkerPolicy.IsFinite(world.z))
            {
                return false;
            }
            try
            {
                Camera camera = CameraManager.GetCurrentCamera();
                if (camera == null)
                {
                    return false;
                }
                screen = camera.WorldToScreenPoint(world);
            }
            catch (Exception)
            {
                return false;
            }
            // WorldToScreenPoint measures y from the bottom of the screen while GUI measures it
            // from the top, hence the flip. With a margin of 0, points off screen, behind the
            // camera or within 0.05 of it fail.
            float y = Screen.height - screen.y;
            return HitMarkerPolicy.IsProjectable(screen.z, screen.x, y, Screen.width, Screen.height, 0f);
        }

        /// <summary>
        /// This uses the same kind-to-texture mapping as IconFor. None and any other unlisted kind
        /// fall back to the normal icon.
        /// </summary>
        private bool IconReady(HitMarkerKind kind)
        {
            if (kind == HitMarkerKind.Kill)
            {
                return _kill != null;
            }
            if (kind == HitMarkerKind.Armor)
            {
                return _armor != null;
            }
            return kind == HitMarkerKind.Weakspot ? _weak != null : _normal != null;
        }

        private Texture2D IconFor(HitMarkerKind kind)
        {
            if (kind == HitMarkerKind.Kill)
            {
                return _kill;
            }
            if (kind == HitMarkerKind.Armor)
            {
                return _armor;
            }
            return kind == HitMarkerKind.Weakspot ? _weak : _normal;
        }

        /// <summary>
        /// BeginImpact pushes scopes here, the hit prefix claims them, and the kill prefix only
        /// identifies them.
        /// </summary>
        private readonly ImpactScopeStack _impacts = new ImpactScopeStack();

        /// <summary>
        /// There is one colour cache per kind, and TintFor resolves each one on every draw.
        /// </summary>
        private readonly IconTextureCache _icons = new IconTextureCache();
        private readonly HexColorCache _normalColor = new HexColorCache();
        private readonly HexColorCache _weakColor = new HexColorCache();
        private readonly HexColorCache _armorColor = new HexColorCache();
        private readonly HexColorCache _killColor = new HexColorCache();

        /// <summary>
        /// The size is fixed at MaxCapacity, which is 24.
        /// </summary>
        private readonly Marker[] _markers = new Marker[HitMarkerPolicy.MaxCapacity];

        /// <summary>
        /// At is Time.unscaledTime when the marker was added or last overwritten. Identity is the
        /// impact scope id, or 0 for none.
        /// </summary>
        private struct Marker
        {
            internal Vector3 World;
            internal HitMarkerKind Kind;
            internal float At;
            internal int Identity;
        }

        private void Update()
        {
            // Unscaled time makes markers fade in real time whatever the game's time scale is.
            TickIcons(Time.unscaledTime);
        }

        private void TickIcons(float now)
        {
            try
            {
                if (_root == null)
                {
                    _root = IconTextureCache.IconRoot();
                    _normalPath = System.IO.Path.Combine(_root, HitMarkerPolicy.IconFile(HitMarkerKind.Normal));
                    _weakPath = System.IO.Path.Combine(_root, HitMarkerPolicy.IconFile(HitMarkerKind.Weakspot));
                    _armorPath = System.IO.Path.Combine(_root, HitMarkerPolicy.IconFile(HitMarkerKind.Armor));
                    _killPath = System.IO.Path.Combine(_root, HitMarkerPolicy.IconFile(HitMarkerKind.Kill));
                }
                _icons.Tick(HitMarkerPolicy.IconKey(HitMarkerKind.Normal), _normalPath, now);
                _icons.Tick(HitMarkerPolicy.IconKey(HitMarkerKind.Weakspot), _weakPath, now);
                _icons.Tick(HitMarkerPolicy.IconKey(HitMarkerKind.Armor), _armorPath, now);
                _icons.Tick(HitMarkerPolicy.IconKey(HitMarkerKind.Kill), _killPath, now);
                _normal = _icons.Texture(HitMarkerPolicy.IconKey(HitMarkerKind.Normal));
                _weak = _icons.Texture(HitMarkerPolicy.IconKey(HitMarkerKind.Weakspot));
                _armor = _icons.Texture(HitMarkerPolicy.IconKey(HitMarkerKind.Armor));
                _kill = _icons.Texture(HitMarkerPolicy.IconKey(HitMarkerKind.Kill));
                // The loop walks backwards so shifting in RemoveAt cannot skip the entry that
                // moves into index i. Example: a Normal marker stamped at 10.00 is removed on the
                // first tick with now at or past 10.18, and a Kill marker after 0.34 s. Expiry
                // sits after the icon calls in the same try, so an exception there skips expiry
                // for that frame. OnGUI still hides such markers because Alpha is 0 at or past the
                // lifetime.
                for (int i = _count - 1; i >= 0; i--)
                {
                    if (now - _markers[i].At >= HitMarkerPolicy.Lifetime(_markers[i].Kind))
                    {
                        RemoveAt(i);
                    }
                }
                // This is set only after every icon call above has succeeded, so the log line is
                // retried until one pass completes.
                if (!_iconsLogged)
                {
                    _iconsLogged = true;
                    Plugin.Instance?.Log.LogInfo(
                        "[HITMARKER] icon slots registered normal=" + HotReloadPolicy.SafeFileName(_normalPath) +
                        ";weakspot=" + HotReloadPolicy.SafeFileName(_weakPath) +
                        ";armor=" + HotReloadPolicy.SafeFileName(_armorPath) +
                        ";kill=" + HotReloadPolicy.SafeFileName(_killPath) + ";anchor=world-impact");
                }
            }
            catch (Exception e)
            {
                if (_warnings++ < 5)
                {
                    Plugin.Instance?.Log.LogWarning("[HITMARKER] icon tick failed: " + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Shifts later entries left, keeping insertion order, and shrinks the live count by one.
        /// </summary>
        private void RemoveAt(int index)
        {
            for (int i = index; i < _count - 1; i++)
            {
                _markers[i] = _markers[i + 1];
            }
            _count--;
        }

        private void OnGUI()
        {
            // OnGUI runs once per IMGUI event, so drawing only on Repaint avoids repeated work in
            // layout and input passes.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (!Enabled() || _count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Icons scale with screen height relative to 1080, clamped to the range 0.75 to 1.6.
            // Example: 1440 gives 1.333, and 720 gives 0.667, raised to 0.75.
            float adaptive = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f);
            float size = HitMarkerPolicy.Size(Plugin.HitMarkerSize != null ? Plugin.HitMarkerSize.Value : HitMarkerPolicy.DefaultSize);
            // The finally block restores the previous colour even on the early return, so other
            // IMGUI drawing is not tinted.
            Color previous = GUI.color;
            Camera camera;
            try
            {
                camera = CameraManager.GetCurrentCamera();
                if (camera == null)
                {
                    return;
                }
                for (int i = 0; i < _count; i++)
                {
                    Marker marker = _markers[i];
                    // The fade is linear from 1 to 0 over the lifetime for the marker's kind.
                    float alpha = HitMarkerPolicy.Alpha(now - marker.At, HitMarkerPolicy.Lifetime(marker.Kind));
                    // true is passed for enabled because Enabled() was already checked above.
                    if (!HitMarkerPolicy.ShouldDraw(true, marker.Kind, alpha))
                    {
                        continue;
                    }
                    Vector3 screen;
                    // A failed projection skips only that marker.
                    try
                    {
                        screen = camera.WorldToScreenPoint(marker.World);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    float y = Screen.height - screen.y;
                    if (!HitMarkerPolicy.IsProjectable(screen.z, screen.x, y, Screen.width, Screen.height, 0f))
                    {
                        continue;
                    }
                    Texture2D texture = IconFor(marker.Kind);
                    if (texture == null)
                    {
                        continue;
                    }
                    // Example: the default size 64, the kill scale 1.35 and a 1440-pixel screen
                    // give 64 × 1.35 × 1.333 ≈ 115 px, drawn as a square centred on the impact.
                    float drawSize = size * HitMarkerPolicy.SizeScale(marker.Kind) * adaptive;
                    Rect rect = new Rect(screen.x - drawSize * 0.5f, y - drawSize * 0.5f, drawSize, drawSize);
                    Color tint = TintFor(marker.Kind);
                    // The tint supplies the RGB, and the fade supplies the alpha.
                    GUI.color = new Color(tint.r, tint.g, tint.b, alpha);
                    GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
                }
            }
            finally
            {
                GUI.color = previous;
            }
        }

        /// <summary>
        /// Each branch passes the configured string, or null when the entry is missing, along with
        /// RGBA fallback numbers. The fallbacks match the Default*Color constants in
        /// HitMarkerPolicy, e.g. #FF8C00 gives 1, 140/255 ≈ 0.549, 0. The alpha returned is always
        /// 1 because OnGUI replaces it.
        /// </summary>
        private Color TintFor(HitMarkerKind kind)
        {
            if (kind == HitMarkerKind.Weakspot)
            {
                _weakColor.Resolve(
                    Plugin.HitMarkerWeakspotColor != null ? Plugin.HitMarkerWeakspotColor.Value : null,
                    1f,
                    0.549f,
                    0f,
                    1f);
                return new Color(_weakColor.Red, _weakColor.Green, _weakColor.Blue, 1f);
            }
            if (kind == HitMarkerKind.Armor)
            {
                _armorColor.Resolve(
                    Plugin.HitMarkerArmorColor != null ? Plugin.HitMarkerArmorColor.Value : null,
                    0.286f,
                    0.678f,
                    0.788f,
                    1f);
                return new Color(_armorColor.Red, _armorColor.Green, _armorColor.Blue, 1f);
            }
            if (kind == HitMarkerKind.Kill)
            {
                _killColor.Resolve(
                    Plugin.HitMarkerKillColor != null ? Plugin.HitMarkerKillColor.Value : null,
                    0.725f,
                    0.157f,
                    0.157f,
                    1f);
                return new Color(_killColor.Red, _killColor.Green, _killColor.Blue, 1f);
            }
            _normalColor.Resolve(
                Plugin.HitMarkerNormalColor != null ? Plugin.HitMarkerNormalColor.Value : null,
                1f,
                1f,
                1f,
                1f);
            return new Color(_normalColor.Red, _normalColor.Green, _normalColor.Blue, 1f);
        }

        /// <summary>
        /// The type is found by name and each method by its exact parameter list. The two patches
        /// are applied independently, so one missing method leaves the other replacement working.
        /// Any exception leaves every indicator vanilla.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony, ManualLogSource log)
        {
            try
            {
                Type layer = AccessTools.TypeByName("CrosshairGuiLayer");
                if (layer == null)
                {
                    log?.LogWarning("[HITMARKER] CrosshairGuiLayer not found; the vanilla indicators stay visible");
                    return;
                }
                int patched = 0;
                System.Reflection.MethodInfo hit = AccessTools.Method(
                    layer,
                    "ShowHitIndicator",
                    new[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) });
                System.Reflection.MethodInfo death = AccessTools.Method(
                    layer,
                    "ShowDeathIndicator",
                    new[] { typeof(Vector3) });
                System.Reflection.MethodInfo hitPrefix = typeof(HitMarkerHud).GetMethod(
                    nameof(ShowHitIndicatorPrefix),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                System.Reflection.MethodInfo deathPrefix = typeof(HitMarkerHud).GetMethod(
                    nameof(ShowDeathIndicatorPrefix),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (hit != null && hitPrefix != null)
                {
                    harmony.Patch(hit, prefix: new HarmonyMethod(hitPrefix));
                    patched++;
                }
                else
                {
                    log?.LogWarning("[HITMARKER] CrosshairGuiLayer.ShowHitIndicator missing; hit lines keep the vanilla indicator");
                }
                if (death != null && deathPrefix != null)
                {
                    harmony.Patch(death, prefix: new HarmonyMethod(deathPrefix));
                    patched++;
                }
                else
                {
                    log?.LogWarning("[HITMARKER] CrosshairGuiLayer.ShowDeathIndicator missing; the vanilla kill line stays");
                }
                log?.LogInfo(patched == 2
                    ? "[HITMARKER] vanilla hit/kill indicators replaced on 2 world-position entry points (anchor=impact)"
                    : "[HITMARKER] only " + patched + " of 2 world-position entry points could be replaced; the rest stays vanilla");
            }
            catch (Exception e)
            {
                log?.LogWarning("[HITMARKER] vanilla indicator replacement unavailable (" + e.GetType().Name + "); the stock indicators stay visible");
            }
        }

        /// <summary>
        /// A Harmony prefix returning true lets the original indicator run, and false skips it. So
        /// the vanilla indicator is suppressed only when this HUD accepted a marker.
        /// </summary>
        private static bool ShowHitIndicatorPrefix(
            Vector3 worldPos,
            bool isWeakspot,
            bool isFriendly,
            bool noDamage)
        {
            try
            {
                HitMarkerHud instance = Instance;
                if (instance == null)
                {
                    return true;
                }
                // A no-damage hit may claim only an Armor scope. Claiming marks the scope, so a
                // second indicator for the same impact cannot claim it again.
                bool scopeMatched = instance._impacts.TryClaim(
                    Time.frameCount,
                    worldPos.x,
                    worldPos.y,
                    worldPos.z,
                    noDamage,
                    out HitKind scopeKind,
                    out int scopeId);
                // TryIdentify ignores the claimed flag, so it still finds the id of a scope
                // claimed just above.
                int identity = instance._impacts.TryIdentify(
                    Time.frameCount,
                    worldPos.x,
                    worldPos.y,
                    worldPos.z,
                    out int id)
                    ? id
                    : 0;
                // Example: a friendly hit is refused, so the vanilla indicator runs. A no-damage
                // hit inside a matching armor scope becomes an Armor marker.
                if (!HitMarkerPolicy.TryDecide(
                        Enabled(),
                        isFriendly,
                        noDamage,
                        scopeMatched,
                        scopeKind,
                        isWeakspot,
                        out HitMarkerKind kind))
                {
                    return true;
                }
                return !TryShow(worldPos, kind, identity);
            }
            catch (Exception e)
            {
                Report("hit-indicator", e.GetType().Name);
                return true;
            }
        }

        private static bool ShowDeathIndicatorPrefix(Vector3 worldPos)
        {
            try
            {
                // The vanilla death indicator is skipped only when the kill marker was accepted.
                return !TryShowKill(worldPos);
            }
            catch (Exception e)
            {
                Report("kill-indicator", e.GetType().Name);
                return true;
            }
        }

        private static void Report(string stage, string detail)
        {
            HitMarkerHud instance = Instance;
            // Nothing is logged, and the shared counter does not move, when there is no instance.
            if (instance == null || instance._warnings++ >= 5)
            {
                return;
            }
            Plugin.Instance?.Log.LogWarning(
                "[HITMARKER] " + stage + " failed (" + detail + "); that event keeps the vanilla indicator");
        }
    }
}
