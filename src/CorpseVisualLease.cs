/*
 * Saves a corpse's renderer, rigidbody and collider state, lets callers fling, bound, hide and
 * freeze it, and then writes every saved value back. Capture reads these components from the
 * object and its children, inactive ones included, into parallel arrays that share the component
 * arrays' indices. Launch, Limit, Hide and RecyclePhysics change the live components but leave
 * that snapshot untouched. RestoreState writes the snapshot back, drops it and advances
 * Generation. Capture calls RestoreState first, and disabling the component calls it too, so an
 * earlier snapshot is always put back before a new one replaces it.
 */
using System;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

/// Owns temporary enemy-corpse visual surgery and restores the renderer/engine state
/// if the asynchronous fade cannot complete normally.
public sealed class CorpseVisualLease : MonoBehaviour
{
    /// <summary>
    /// Each state array below is filled in the same Capture pass as its component array and indexed
    /// the same way, so element i of _enabled belongs to _renderers[i]; RestoreState relies on this
    /// when it indexes them with the null-forgiving operator.
    /// </summary>
    private Renderer[]? _renderers;
    private bool[]? _enabled;
    private bool[]? _forceRenderingOff;
    private Rigidbody[]? _bodies;
    private bool[]? _kinematic;
    private bool[]? _gravity;
    private bool[]? _detectCollisions;
    private float[]? _drag;
    private CollisionDetectionMode[]? _detection;
    private Collider[]? _colliders;
    private bool[]? _colliderEnabled;
    /// <summary>
    /// Rigidbody positions at capture time, one per entry in _bodies, used by Limit as the anchor
    /// for the travel clamp.
    /// </summary>
    internal Vector3[]? Origins;

    /// Identity for detached owners. A livelihood check alone lets an old lease
    /// restore a recycled renderer/body after its async owner was abandoned.
    internal int Generation;

    public CorpseVisualLease(IntPtr pointer) : base(pointer) { }

    /// Snapshot every movement and visibility field before changing anything.
    internal void Capture()
    {
        // Restoring first means a second Capture never overwrites the snapshot while components
        // still hold modified state. As a side effect it also bumps Generation.
        RestoreState();
        _renderers = GetComponentsInChildren<Renderer>(true);
        _enabled = new bool[_renderers.Length];
        _forceRenderingOff = new bool[_renderers.Length];
        for (int i = 0; i < _renderers.Length; i++)
        {
            _enabled[i] = _renderers[i].enabled;
            _forceRenderingOff[i] = _renderers[i].forceRenderingOff;
        }

        _bodies = GetComponentsInChildren<Rigidbody>(true);
        Origins = new Vector3[_bodies.Length];
        _kinematic = new bool[_bodies.Length];
        _gravity = new bool[_bodies.Length];
        _detectCollisions = new bool[_bodies.Length];
        _drag = new float[_bodies.Length];
        _detection = new CollisionDetectionMode[_bodies.Length];
        for (int i = 0; i < _bodies.Length; i++)
        {
            var body = _bodies[i];
            Origins[i] = body.position;
            _kinematic[i] = body.isKinematic;
            _gravity[i] = body.useGravity;
            _detectCollisions[i] = body.detectCollisions;
            _drag[i] = body.drag;
            _detection[i] = body.collisionDetectionMode;
        }

        _colliders = GetComponentsInChildren<Collider>(true);
        _colliderEnabled = new bool[_colliders.Length];
        for (int i = 0; i < _colliders.Length; i++)
        {
            _colliderEnabled[i] = _colliders[i].enabled;
        }
    }

    internal int BodyCount => _bodies?.Length ?? 0;
    internal int RendererCount => _renderers?.Length ?? 0;
    internal int ColliderCount => _colliders?.Length ?? 0;

    internal Transform? Root
    {
        get
        {
            try { return gameObject.transform; }
            catch { return null; }
        }
    }

    internal bool Live
    {
        get
        {
            try { return gameObject.activeInHierarchy; }
            catch { return false; }
        }
    }

    /// <summary>
    /// This is the first body's position when it exists and is not null; otherwise it is this
    /// object's transform. Launch measures each body's outward direction from this point.
    /// </summary>
    internal Vector3 Center =>
        _bodies is { Length: > 0 } && _bodies[0] != null ? _bodies[0].position : transform.position;

    internal void Launch(Vector3 direction, float strength, float speed)
    {
        if (_bodies is not { Length: > 0 }) return;
        // Negative speeds become zero, so the bodies then get only the upward component.
        float horizontal = speed > 0f ? speed : 0f;
        float up = FeedbackPolicy.LaunchUpSpeed(strength);
        bool continuous = FeedbackPolicy.NeedsContinuousCollision(horizontal);
        Vector3 center = Center;
        for (int i = 0; i < _bodies.Length; i++)
        {
            var body = _bodies[i];
            if (body == null) continue;
            body.isKinematic = false;
            body.useGravity = true;
            body.drag = FeedbackPolicy.CorpseDrag;
            // Fast launches switch to ContinuousDynamic; slower ones get back the mode recorded by
            // Capture.
            body.collisionDetectionMode = continuous
                ? CollisionDetectionMode.ContinuousDynamic
                : CapturedDetection(i);
            var dir = body.position - center;
            // A body within 0.1 units of the center (squared distance below 0.01) has no usable
            // outward direction, so it takes the caller's direction unchanged.
            if (dir.sqrMagnitude < 0.01f) dir = direction;
            else
            {
                // The vertical part is lifted to at least 0.15, and then the result is 80% outward
                // and 20% caller direction. For example, a body offset (1,0,0) with direction
                // (0,0,1) becomes roughly (0.97,0.15,0) after normalizing, then (0.78,0.12,0.2)
                // after blending, before the final normalize.
                dir.y = Mathf.Max(dir.y, 0.15f);
                dir = (dir.normalized * 0.8f + direction * 0.2f).normalized;
            }
            body.velocity = dir * horizontal + Vector3.up * up;
            // The spin axis is perpendicular to both dir and up, which tumbles the body over along
            // its flight path. Its size grows with strength: strength 0.5 gives a factor of 2.
            body.angularVelocity = Vector3.Cross(dir, Vector3.up)
                                   * (1f + strength * 2f);
        }
    }

    /// <summary>
    /// Returns Discrete when there is no snapshot or the index falls outside it.
    /// </summary>
    private CollisionDetectionMode CapturedDetection(int index)
    {
        return _detection is not null && index >= 0 && index < _detection.Length
            ? _detection[index]
            : CollisionDetectionMode.Discrete;
    }

    internal void Limit(float maxDistance, float maxSpeed)
    {
        if (_bodies is null) return;
        // A maxSpeed of zero or less falls back to the legacy cap. The speed check below compares
        // squared values, so no square root is taken.
        var speedCap = maxSpeed > 0f ? maxSpeed : FeedbackPolicy.LegacyVelocityCap;
        for (int i = 0; i < _bodies.Length; i++)
        {
            var body = _bodies[i];
            // Kinematic bodies are skipped, because setting velocity on them has no effect on
            // motion.
            if (body == null || body.isKinematic) continue;
            var delta = body.position - Origins![i];
            if (FeedbackPolicy.ShouldClampTravel(delta.sqrMagnitude, maxDistance))
            {
                // A body past maxDistance from its captured origin is put back onto that sphere's
                // surface, and all of its motion is stopped.
                body.position = Origins[i] + delta.normalized * maxDistance;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            if (body.velocity.sqrMagnitude > speedCap * speedCap)
                body.velocity = body.velocity.normalized * speedCap;
        }
    }

    /// <summary>
    /// Picks the first enabled renderer with a drawable mesh that is skinned. Failing that, it
    /// picks the first enabled drawable non-skinned one, and failing that, null. A candidate that
    /// throws is skipped.
    /// </summary>
    internal Renderer? PrimaryRenderer()
    {
        if (_renderers is null) return null;
        Renderer? secondaryMesh = null;
        for (int i = 0; i < _renderers.Length; i++)
        {
            var candidate = _renderers[i];
            try
            {
                if (candidate == null || !candidate.enabled || !FadeRendererCast.HasDrawableMesh(candidate))
                    continue;
                if (FadeRendererCast.IsSkinned(candidate)) return candidate;
                if (secondaryMesh == null) secondaryMesh = candidate;
            }
            catch { }
        }
        return secondaryMesh;
    }

    internal void Hide()
    {
        if (_renderers is null) return;
        foreach (var renderer in _renderers)
        {
            if (renderer == null) continue;
            // Both flags are set so the renderer stays invisible even if only one of them is later
            // turned back on. RestoreState puts each flag back to its captured value.
            renderer.forceRenderingOff = true;
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// Puts every body to sleep as kinematic with discrete detection and collisions off, and
    /// disables every collider. The snapshot is kept, so RestoreState can still undo all of it.
    /// </summary>
    internal void RecyclePhysics()
    {
        if (_bodies is not null)
        {
            for (int i = 0; i < _bodies.Length; i++)
            {
                try
                {
                    var body = _bodies[i];
                    if (body == null) continue;
                    CorpseEngineBindings.ResetMotion(body, true, CollisionDetectionMode.Discrete);
                    body.detectCollisions = false;
                    body.Sleep();
                }
                catch { }
            }
        }
        if (_colliders is not null)
            for (int i = 0; i < _colliders.Length; i++)
                try
                {
                    var collider = _colliders[i];
                    if (collider != null) collider.enabled = false;
                }
                catch { }
    }

    internal void RestoreState()
    {
        if (_renderers is not null)
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                // Each component gets its own try, so one that throws does not stop the rest from
                // being restored.
                try
                {
                    var renderer = _renderers[i];
                    if (renderer == null) continue;
                    renderer.enabled = _enabled![i];
                    renderer.forceRenderingOff = _forceRenderingOff![i];
                }
                catch { }
            }
        }
        if (_bodies is not null)
        {
            for (int i = 0; i < _bodies.Length; i++)
            {
                try
                {
                    var body = _bodies[i];
                    if (body == null) continue;
                    CorpseEngineBindings.ResetMotion(
                        body, _kinematic![i], CapturedDetection(i));
                    body.useGravity = _gravity![i];
                    body.drag = _drag![i];
                    body.detectCollisions = _detectCollisions![i];
                }
                catch { }
            }
        }
        if (_colliders is not null)
            for (int i = 0; i < _colliders.Length; i++)
                try
                {
                    var collider = _colliders[i];
                    if (collider != null) collider.enabled = _colliderEnabled![i];
                }
                catch { }
        // Dropping the snapshot makes repeat calls harmless: with nothing captured, a later call
        // only advances Generation.
        _renderers = null;
        _enabled = null;
        _forceRenderingOff = null;
        _bodies = null;
        _kinematic = null;
        _gravity = null;
        _detectCollisions = null;
        _drag = null;
        _detection = null;
        _colliders = null;
        _colliderEnabled = null;
        Origins = null;
        // Wraps from int.MaxValue to 1 rather than overflowing, so the counter never goes negative
        // and never reaches 0.
        Generation = Generation == int.MaxValue ? 1 : Generation + 1;
    }

    /// Only if the async driver is destroyed before teardown. Normal completion
    /// and every caught driver error call RestoreState explicitly.
    private void OnDisable() => RestoreState();
}
