/*
 * Temporarily takes over a corpse's renderers and rigidbodies, launches the bodies outward and
 * later puts them back as they were. Capture records the enabled flags and physics settings, and
 * the rest positions in Origins. Launch and Limit then drive the bodies, Hide turns the renderers
 * off, and RestoreState writes the saved values back and drops the arrays. Disabling the component
 * restores state automatically.
 */
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Temporary physics owner for a corpse. Captures renderer and rigidbody
    /// state so it can be launched and later restored.
    /// </summary>
    public sealed class CorpseVisualLease : MonoBehaviour
    {
        private Renderer[] _renderers;
        private bool[] _enabled;
        private Rigidbody[] _bodies;
        private bool[] _kinematic;
        private bool[] _gravity;
        private float[] _drag;

        /// <summary>
        /// Rest position of each captured body, by the same index as _bodies; Limit measures how
        /// far each body has drifted from it.
        /// </summary>
        internal Vector3[] Origins;
        /// <summary>
        /// Bumped by every restore, so a value read before a restore no longer matches afterwards.
        /// </summary>
        internal int Generation;

        public CorpseVisualLease(System.IntPtr pointer) : base(pointer)
        {
        }

        internal void Capture()
        {
            // Undoes any earlier capture first, so settings already changed by a launch are never
            // recorded as the originals.
            RestoreState();
            _renderers = GetComponentsInChildren<Renderer>(true);
            _enabled = new bool[_renderers.Length];
            for (int i = 0; i < _renderers.Length; i++)
                _enabled[i] = _renderers[i].enabled;

            _bodies = GetComponentsInChildren<Rigidbody>(true);
            Origins = new Vector3[_bodies.Length];
            _kinematic = new bool[_bodies.Length];
            _gravity = new bool[_bodies.Length];
            _drag = new float[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
            {
                var rb = _bodies[i];
                Origins[i] = rb.position;
                _kinematic[i] = rb.isKinematic;
                _gravity[i] = rb.useGravity;
                _drag[i] = rb.drag;
            }
        }

        internal int BodyCount => _bodies?.Length ?? 0;
        /// <summary>
        /// The first captured body serves as the corpse's center; without a usable body it falls
        /// back to this object's position.
        /// </summary>
        internal Vector3 Center => _bodies != null && _bodies.Length > 0 && _bodies[0] != null
            ? _bodies[0].position
            : transform.position;

        internal void Launch(Vector3 direction, float strength)
        {
            if (_bodies == null || _bodies.Length == 0) return;
            var center = Center;
            for (int i = 0; i < _bodies.Length; i++)
            {
                var rb = _bodies[i];
                if (rb == null) continue;
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.drag = 0.8f;

                var outward = rb.position - center;
                // Body 0 sits at the center itself, so its offset is zero and it takes the launch
                // direction as given.
                if (outward.sqrMagnitude < 0.01f)
                    outward = direction;
                else
                {
                    // Raises the vertical part of the offset to at least 0.15 so bodies below the
                    // center still fly upward.
                    outward.y = Mathf.Max(outward.y, 0.15f);
                    // The result is 80% outward spread and 20% shared direction, normalized again.
                    outward = (outward.normalized * 0.8f + direction * 0.2f).normalized;
                }
                // There is a fixed upward boost of 1.6 plus strength; for example, strength 1 adds
                // 2.6 straight up.
                rb.velocity = outward * FeedbackPolicy.LaunchSpeed(strength) + Vector3.up * (1.6f + strength);
                // Spins each body around the axis perpendicular to its flight and to up, at a rate
                // of 1 + 2·strength, so 3 at strength 1.
                rb.angularVelocity = Vector3.Cross(outward, Vector3.up) * (1.0f + strength * 2.0f);
            }
        }

        internal void Limit(float maxDistance)
        {
            if (_bodies == null) return;
            for (int i = 0; i < _bodies.Length; i++)
            {
                var rb = _bodies[i];
                if (rb == null) continue;
                var relative = rb.position - Origins[i];
                // Distances are compared squared to avoid a square root. A body past the limit is
                // pulled back onto the sphere and stopped.
                if (relative.sqrMagnitude > maxDistance * maxDistance)
                {
                    rb.position = Origins[i] + relative.normalized * maxDistance;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // 81 is 9 squared, so speeds above 9 are cut to exactly 9 while the direction is
                // kept.
                if (rb.velocity.sqrMagnitude > 81f)
                    rb.velocity = rb.velocity.normalized * 9f;
            }
        }

        internal void Hide()
        {
            if (_renderers == null) return;
            foreach (var renderer in _renderers)
            {
                if (renderer != null) renderer.enabled = false;
            }
        }

        internal void RestoreState()
        {
            if (_renderers != null)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    // Each element is guarded separately, so one failing renderer or body does not
                    // stop the others from being restored.
                    try { if (_renderers[i] != null) _renderers[i].enabled = _enabled[i]; } catch { }
                }
            }

            if (_bodies != null)
            {
                for (int i = 0; i < _bodies.Length; i++)
                {
                    try
                    {
                        var rb = _bodies[i];
                        if (rb == null) continue;
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = _kinematic[i];
                        rb.useGravity = _gravity[i];
                        rb.drag = _drag[i];
                    }
                    catch { }
                }
            }

            _renderers = null;
            _enabled = null;
            _bodies = null;
            Origins = null;
            // Wraps to 1 at int.MaxValue instead of overflowing.
            Generation = Generation == int.MaxValue ? 1 : Generation + 1;
        }

        private void OnDisable() => RestoreState();
    }
}
