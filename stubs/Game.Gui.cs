// Stand-in for the game's camera access, HUD layers, crosshair indicators and sound posting (CameraManager,
// GuiManager, PlayerGuiLayer, CrosshairGuiLayer, CellSound, AK.EVENTS): plain replacement so the plugin
// runs; not the real game code. Vanilla indicators go to Stubs.Trace.Draws, posted sounds to Stubs.Trace.Sounds.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

public static class CameraManager
{
    public static Camera? Current { get; set; }

    public static Camera? GetCurrentCamera() => Current;
}

public static class GuiManager
{
    public static PlayerGuiLayer? PlayerLayer { get; set; }
    public static CrosshairGuiLayer? CrosshairLayer { get; set; }
}

public class GuiLayerBase : Il2CppObjectBase
{
    public UI_Canvas? m_cellUICanvas;
    public Camera? m_worldCamera;

    public Camera? GetWorldCamera() => m_worldCamera;
}

/// <summary>The screen-space UI canvas: its layout always spans the screen.</summary>
public class UI_Canvas : Il2CppObjectBase
{
    public Camera? m_UICamera;
    public RectTransform? m_rectTransform;
    public float m_pixelWidth => Screen.width;
    public float m_pixelHeight => Screen.height;
}

public class PUI_LocalPlayerStatus : MonoBehaviour
{
    public SpriteRenderer? m_health1;
    public float m_healthWidth;
    public Vector2 m_healthStartPos;
}

/// <summary>The local player's HUD; shown while in a level.</summary>
public class PlayerGuiLayer : Il2CppObjectBase
{
    public GuiLayerBase GuiLayerBase = new();
    public PUI_LocalPlayerStatus? m_playerStatus;
    public bool m_visible = true;

    public bool IsVisible() => m_visible && GameStateManager.CurrentStateName == eGameStateName.InLevel;
}

public class CrosshairGuiLayer : Il2CppObjectBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHitIndicator(Vector3 worldPos, bool isWeakspot, bool isFriendly, bool noDamage)
    {
        Stubs.Trace.Draw($"vanilla hit indicator pos={worldPos} weakspot={isWeakspot} friendly={isFriendly} noDamage={noDamage}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDeathIndicator(Vector3 worldPos)
    {
        Stubs.Trace.Draw($"vanilla death indicator pos={worldPos}");
    }
}

public static class CellSound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Post(uint eventID)
    {
        Stubs.Trace.Sound($"post {AK.EVENTS.NameOf(eventID)} id={eventID}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Post(uint eventID, Vector3 pos)
    {
        Stubs.Trace.Sound($"post {AK.EVENTS.NameOf(eventID)} id={eventID} pos={pos}");
    }
}

namespace AK
{
    /// <summary>Sound event ids: the 32-bit FNV-1 hash of the lower-case event name.</summary>
    public static class EVENTS
    {
        public static uint ENEMYEXPLODE => Id(nameof(ENEMYEXPLODE));
        public static uint BULLETHITENEMYLOCAL => Id(nameof(BULLETHITENEMYLOCAL));
        public static uint BULLETHITENEMYWEAKSPOTLOCAL => Id(nameof(BULLETHITENEMYWEAKSPOTLOCAL));
        public static uint BULLETHITENEMYLOCALINDICATOR => Id(nameof(BULLETHITENEMYLOCALINDICATOR));
        public static uint BULLETHITENEMYWEAKSPOTLOCALINDICATOR => Id(nameof(BULLETHITENEMYWEAKSPOTLOCALINDICATOR));

        private static uint Id(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name.ToLowerInvariant()) hash = unchecked(hash * 16777619) ^ (byte)c;
            return hash;
        }

        /// <summary>The event's name, or "?" for an id no event has.</summary>
        public static string NameOf(uint id)
        {
            foreach (var property in typeof(EVENTS).GetProperties(BindingFlags.Public | BindingFlags.Static))
                if (property.PropertyType == typeof(uint) && (uint)property.GetValue(null)! == id) return property.Name;
            return "?";
        }
    }
}
