// Stand-in for UnityEngine's physics (Rigidbody, Collider, Physics.RaycastAll, RaycastHit, LayerMask):
// plain replacement so the plugin runs; not the real UnityEngine. Rays are tested against collider AABBs.
namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class Rigidbody : Component
    {
        public Rigidbody(IntPtr pointer) : base(pointer) { }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        private Vector3 _velocity;
        private bool _sleeping;

        /// <summary>Setting a non-zero velocity wakes a sleeping body, as in Unity.</summary>
        public Vector3 velocity
        {
            get => _velocity;
            set { _velocity = value; if (value.sqrMagnitude > 0) _sleeping = false; }
        }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float drag { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public void Sleep()
        {
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
            _sleeping = true;
        }

        public void WakeUp() => _sleeping = false;

        /// <summary>One explicit Euler step: gravity, drag, then position; kinematic or sleeping bodies stay.</summary>
        public void Step(float dt)
        {
            if (isKinematic || _sleeping || dt <= 0) return;
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            if (drag > 0) v *= MathF.Max(0f, 1f - drag * dt);
            velocity = v;
            position += v * dt;
        }
    }

    public class Collider : Component
    {
        public Collider(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        /// <summary>The collider's box in its transform's space (unit cube by default).</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>World-space AABB of localBounds under the transform.</summary>
        public Bounds bounds
        {
            get => LocalBox.ToWorld(transform, localBounds);
        }
    }

    public class BoxCollider : Collider
    {
        public BoxCollider(IntPtr pointer) : base(pointer) { }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>Layer names of the stand-in project: Unity's built-ins plus the game's.</summary>
        private static readonly Dictionary<string, int> Layers = new()
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["PlayerMover"] = 8, ["PlayerSynced"] = 9, ["Dynamic"] = 10, ["EnemyDead"] = 11, ["Enemy"] = 12,
            ["EnemyDamagable"] = 13, ["Interaction"] = 14, ["Debris"] = 15, ["UI_World"] = 16,
        };

        public static int NameToLayer(string layerName) => layerName != null && Layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                int l = NameToLayer(name);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        /// <summary>
        /// Every active, enabled collider whose world AABB the ray crosses within maxDistance and whose
        /// GameObject layer is in layerMask, nearest first. Colliders the origin is inside report distance 0.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var ray = new Ray(origin, direction);
            if (ray.direction.sqrMagnitude < 1e-10f) return Array.Empty<RaycastHit>();
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                var go = collider.gameObject;
                if (!collider.enabled || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                if (!collider.bounds.IntersectRay(ray, out float distance) || distance > maxDistance) continue;
                hits.Add(new RaycastHit { collider = collider, distance = distance, point = ray.GetPoint(distance) });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
