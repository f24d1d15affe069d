// Stand-in for the game's corpse side (Decay and its pool, ragdoll markers, character destruction and
// gibs, the FX manager): plain replacement so the plugin runs; not the real game code. Fades advance in
// Stubs.World.Step; plays, gibs and effects are recorded in Stubs.Trace.Effects.
using System.Globalization;
using System.Runtime.CompilerServices;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace IRF
{
    public class InstancedRenderFeature : Il2CppObjectBase { }
}

public enum DecayStopAction { Deactivate = 1, Destroy = 2 }

/// <summary>Dissolves a target renderer through a copy renderer ("&lt;name&gt;_DecayRenderer") beside it.</summary>
public class Decay : MonoBehaviour
{
    public static DecayPool? pool;
    public static GameObject? prefab;

    public bool m_playing;
    public DecayStopAction m_stopAction;
    public bool m_autoCleanup = true;
    public Renderer? m_decayRenderer;
    public Renderer? m_targetRenderer;
    public float m_duration = 2f;
    /// <summary>0..1 of the running fade.</summary>
    public float m_progress;

    public static Decay? GetInstance()
    {
        var go = pool?.GetInstance();
        return go != null ? go.GetComponent<Decay>() : null;
    }

    public void Initialize(SkinnedMeshRenderer renderer, Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature> features)
    {
        var copy = Bind(renderer).AddComponent<SkinnedMeshRenderer>();
        copy.sharedMesh = renderer.sharedMesh;
        Finish(renderer, copy);
    }

    public void Initialize(MeshRenderer renderer, Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature> features)
    {
        var host = Bind(renderer);
        host.AddComponent<MeshFilter>().sharedMesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
        Finish(renderer, host.AddComponent<MeshRenderer>());
    }

    private GameObject Bind(Renderer renderer)
    {
        Cleanup();
        var source = renderer.transform;
        var host = new GameObject(renderer.gameObject.name + "_DecayRenderer") { layer = renderer.gameObject.layer };
        host.transform.SetParent(source.parent);
        host.transform.position = source.position;
        host.transform.rotation = source.rotation;
        host.transform.localScale = source.localScale;
        return host;
    }

    private void Finish(Renderer target, Renderer copy)
    {
        copy.localBounds = target.localBounds;
        copy.enabled = false;
        m_targetRenderer = target;
        m_decayRenderer = copy;
    }

    /// <summary>Unbinds the target and destroys the copy: the component is idle again.</summary>
    public void Cleanup()
    {
        m_playing = false;
        m_progress = 0f;
        if (m_decayRenderer != null) Destroy(m_decayRenderer.gameObject);
        m_decayRenderer = null;
        m_targetRenderer = null;
    }

    public void Play(float duration)
    {
        if (m_targetRenderer == null || m_decayRenderer == null) return;
        m_duration = duration;
        m_progress = 0f;
        m_playing = true;
        m_decayRenderer.enabled = true;
        Stubs.Trace.Effect(FormattableString.Invariant($"decay play {gameObject.name} target={m_targetRenderer.gameObject.name} duration={duration:0.##}"));
    }

    public void Play() => Play(m_duration);

    /// <summary>
    /// Advances a running fade. At the end the target is dissolved; auto cleanup unbinds and hands a pooled
    /// instance back to the pool; then the stop action applies.
    /// </summary>
    public void Tick(float dt)
    {
        if (!m_playing) return;
        m_progress = m_duration > 0f ? MathF.Min(1f, m_progress + dt / m_duration) : 1f;
        if (m_progress < 1f) return;
        m_playing = false;
        if (m_targetRenderer != null) m_targetRenderer.enabled = false;
        if (m_decayRenderer != null) m_decayRenderer.enabled = false;
        Stubs.Trace.Effect($"decay end {gameObject.name}");
        if (m_autoCleanup)
        {
            Cleanup();
            pool?.Return(gameObject);
        }
        if (m_stopAction == DecayStopAction.Deactivate) gameObject.SetActive(false);
        else if (m_stopAction == DecayStopAction.Destroy) Destroy(gameObject);
    }
}

/// <summary>The pool of spare Decay objects behind Decay.pool.</summary>
public class DecayPool : Il2CppObjectBase
{
    public readonly Il2CppSystem.Collections.Generic.LinkedList<GameObject> m_freeInstances = new();
    public readonly Il2CppSystem.Collections.Generic.LinkedList<GameObject> m_usedInstances = new();
    public int m_minCount;
    public bool dynamic;
    public bool allowStealing;

    public int freeInstanceCount => m_freeInstances.Count;
    public int usedInstanceCount => m_usedInstances.Count;
    public int count => m_freeInstances.Count + m_usedInstances.Count;

    public GameObject? GetInstance()
    {
        var node = m_freeInstances.First;
        if (node == null) return null;
        m_freeInstances.Remove(node);
        m_usedInstances.AddLast(node.Value);
        node.Value.SetActive(true);
        return node.Value;
    }

    public void Return(GameObject go)
    {
        if (!m_usedInstances.Remove(go)) return;
        go.SetActive(false);
        m_freeInstances.AddLast(go);
    }
}

public class RagdollScript : MonoBehaviour
{
    public bool ragdolled;
}

public class EnemyRagdollRef : MonoBehaviour
{
    public Rigidbody[]? m_rigidBodyLookup;
}

public class BurnableSkinnedMesh : MonoBehaviour
{
    public SkinnedMeshRenderer? m_skinnedMesh;
}

public class ShadowEnemyRenderer : MonoBehaviour { }

namespace CharacterDestruction
{
    public enum CD_BodypartType
    {
        Unspecified, Head, ArmUpperRight, ArmUpperLeft = 4, Chest = 6, Stomach, LegLowerRight = 10,
    }

    public enum CD_DestructionSeverity { Tear = 1, Gib }

    public enum ImpactDirection { Front }

    public struct sDestructionEventData
    {
        public byte m_destructionID;
        public CD_DestructionSeverity m_severity;
    }

    public class CD_DestructionSetup : Il2CppObjectBase
    {
        public byte m_id;
        /// <summary>The least severity that performs this destruction.</summary>
        public CD_DestructionSeverity m_severity = CD_DestructionSeverity.Tear;
        public Il2CppReferenceArray<CD_GibData>? m_gibDatas;
    }

    /// <summary>The enemy's destruction state: each applied setup is recorded in Stubs.Trace.Effects.</summary>
    public class CD_CharacterDestruction : MonoBehaviour
    {
        public void ApplyDestruction(EnemyAgent agent, sDestructionEventData data)
        {
            Stubs.Trace.Effect($"destruction {agent.name} id={data.m_destructionID} severity={data.m_severity}");
        }
    }

    public class CD_CharacterDestructionCollider : MonoBehaviour
    {
        public CD_BodypartType m_bodyPart;
        public CD_CharacterDestruction? m_characterDestruction;
        public Il2CppSystem.Collections.Generic.List<CD_DestructionSetup> m_allowedDestructions = new();
        public bool m_destroyed;

        public bool HasDestruction() => !m_destroyed && m_allowedDestructions.Count > 0;

        /// <summary>Picks the first setup the severity reaches and reports it in data.</summary>
        public bool TryDoDestruction(ImpactDirection impactDirection, Vector3 direction, Vector3 localPosition, Vector3 position,
            CD_DestructionSeverity severity, bool sync, ref sDestructionEventData data)
        {
            if (!HasDestruction()) return false;
            for (int i = 0; i < m_allowedDestructions.Count; i++)
            {
                var setup = m_allowedDestructions[i];
                if (setup == null || setup.m_severity > severity) continue;
                data.m_destructionID = setup.m_id;
                data.m_severity = severity;
                m_destroyed = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>Throws gibs of its prefab, reusing its idle ones.</summary>
    public class CD_GibData : MonoBehaviour
    {
        public GameObject? m_gibPrefab;
        private readonly List<CD_Gib> m_gibs = new();

        public void Activate(Vector3 position, Vector3 force)
        {
            if (m_gibPrefab == null) return;
            CD_Gib? gib = null;
            foreach (var existing in m_gibs)
                if (existing != null && !existing.gameObject.activeSelf) { gib = existing; break; }
            if (gib == null)
            {
                var go = new GameObject(m_gibPrefab.name + "(Clone)");
                go.SetActive(false);
                var body = go.AddComponent<Rigidbody>();
                body.isKinematic = true;
                gib = go.AddComponent<CD_Gib>();
                gib.m_rigidbody = body;
                m_gibs.Add(gib);
            }
            gib.Activate(position, force);
        }
    }

    public class CD_Gib : MonoBehaviour
    {
        public Rigidbody? m_rigidbody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate(Vector3 position, Vector3 force) => Launch(position, force);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate(Vector3 position) => Launch(position, Vector3.zero);

        private void Launch(Vector3 position, Vector3 velocity)
        {
            gameObject.SetActive(true);
            transform.position = position;
            if (m_rigidbody != null)
            {
                m_rigidbody.isKinematic = false;
                m_rigidbody.useGravity = true;
                m_rigidbody.velocity = velocity;
                m_rigidbody.WakeUp();
            }
            Stubs.Trace.Effect(FormattableString.Invariant($"gib activate {name} pos={position} vel={velocity}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            if (m_rigidbody != null)
            {
                m_rigidbody.velocity = Vector3.zero;
                m_rigidbody.isKinematic = true;
            }
            gameObject.SetActive(false);
            Stubs.Trace.Effect($"gib deactivate {name}");
        }
    }
}

namespace FX_EffectSystem
{
    public enum FX_GroupName { enemyDecimate = 1 }

    public static class FX_Manager
    {
        public static FX_Pool? CreatePool(GameObject prefab) => prefab == null ? null : new FX_Pool { m_prefab = prefab };

        public static void PlayEffect(bool sync, FX_GroupName groupName, Vector3 position, Quaternion rotation, bool attach)
        {
            Stubs.Trace.Effect(FormattableString.Invariant($"fx {groupName} pos={position}"));
        }
    }

    public class FX_Pool : Il2CppObjectBase
    {
        public GameObject? m_prefab;

        public FX_EffectBase? AquireEffect() => m_prefab != null ? new FX_EffectBase { m_pool = this } : null;
    }

    public class FX_EffectBase : Il2CppObjectBase
    {
        public FX_Pool? m_pool;

        public void Play(Il2CppObjectBase? trigger, Vector3 position, Quaternion rotation)
        {
            Stubs.Trace.Effect(FormattableString.Invariant($"fx {m_pool?.m_prefab?.name} pos={position}"));
        }
    }
}
