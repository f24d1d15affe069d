// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour):
// a plain scene graph kept in managed memory so the plugin's code runs; not the real UnityEngine, nothing is rendered.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = Interlocked.Increment(ref _nextInstanceId);
        private string _name = "";

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        public bool IsDestroyed => Pointer == IntPtr.Zero;

        /// <summary>
        /// Destruction takes effect at once, and the object leaves the scene before the call
        /// returns. Unity instead defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object? obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            obj.OnDestroyed();
            obj.Invalidate();
        }

        protected virtual void OnDestroyed() { }

        /// <summary>
        /// Components on inactive GameObjects are returned too, and only destroyed objects are
        /// skipped. In Unity, FindObjectsOfType returns only active objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Scene.All.OfType<T>().Where(o => !o.IsDestroyed).ToArray();

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.IsDestroyed, bNull = b is null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && IsDestroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name;
    }

    /// <summary>Every live GameObject, in creation order; the stand-in scene.</summary>
    public static class Scene
    {
        private static readonly List<GameObject> _objects = new();
        public static IEnumerable<Object> All
        {
            get
            {
                foreach (var go in _objects.ToArray())
                {
                    if (go.IsDestroyed) continue;
                    yield return go;
                    foreach (var c in go.Components) yield return c;
                }
            }
        }
        internal static void Add(GameObject go) => _objects.Add(go);
        internal static void Remove(GameObject go) => _objects.Remove(go);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            Components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !IsDestroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>As in Unity, deactivating calls OnDisable on every enabled MonoBehaviour that was active in the subtree.</summary>
        public void SetActive(bool value)
        {
            // Only deactivation sends a message. Setting an object active again calls no OnEnable,
            // whereas Unity calls OnEnable on each enabled behaviour that becomes active.
            var disabled = !value && activeInHierarchy ? Descendants(false).SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => !b.IsDestroyed && b.enabled).ToArray() : null;
            _activeSelf = value;
            foreach (var behaviour in disabled ?? Array.Empty<MonoBehaviour>()) MonoBehaviour.SendOnDisable(behaviour);
        }

        public T AddComponent<T>() where T : Component
        {
            // Components are built through their (IntPtr) constructor, as Il2CppInterop does for injected types.
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            // No Awake or OnEnable runs on the new component in this stub. Unity calls both during
            // AddComponent on an active object.
            var component = ctor != null
                ? (T)ctor.Invoke(new object[] { Il2CppObjectBase.NewPointer() })
                : (T)Activator.CreateInstance(typeof(T), true)!;
            Attach(component);
            return component;
        }

        public T Add<T>(T component) where T : Component { Attach(component); return component; }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T? GetComponent<T>() where T : class => Components.Where(c => !c.IsDestroyed).OfType<T>().FirstOrDefault();

        public T? GetComponentInChildren<T>(bool includeInactive) where T : class =>
            Descendants(includeInactive).SelectMany(g => g.Components).Where(c => !c.IsDestroyed).OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new Il2CppReferenceArray<T>(Descendants(includeInactive).SelectMany(g => g.Components).Where(c => !c.IsDestroyed).OfType<T>().ToArray());

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (IsDestroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var d in child.gameObject.Descendants(includeInactive)) yield return d;
        }

        protected override void OnDestroyed()
        {
            SetActive(false);
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in Components.ToArray()) Destroy(c);
            transform.SetParent(null);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject? _gameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject
        {
            get => _gameObject ??= NewHost();
            internal set => _gameObject = value;
        }

        private GameObject NewHost()
        {
            var go = new GameObject(GetType().Name);
            go.Add(this);
            return go;
        }

        /// <summary>As in Unity, a component carries the name of its GameObject.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Calls the behaviour's own OnDisable (often private) by reflection, as the engine does.</summary>
        internal static void SendOnDisable(MonoBehaviour behaviour) =>
            behaviour.GetType().GetMethod("OnDisable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);

        /// <summary>Destroying an enabled behaviour on an active object disables it first.</summary>
        protected override void OnDestroyed()
        {
            // Only OnDisable is sent, and OnDestroy is never called in this stub, unlike Unity,
            // which calls OnDestroy on a destroyed behaviour.
            if (enabled && gameObject.activeInHierarchy) SendOnDisable(this);
        }

        /// <summary>Coroutines started by the game's code; the host steps them once per frame.</summary>
        public static readonly List<System.Collections.IEnumerator> Coroutines = new();

        public object StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            // The routine is only queued, and none of it runs now. Unity runs it up to its first
            // yield inside StartCoroutine.
            Coroutines.Add(routine);
            return routine;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;

        internal Transform(GameObject owner) { gameObject = owner; }
        public Transform(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// position and rotation are stored as world values, so moving or turning a parent leaves
        /// its children where they are. localPosition is a plain offset that ignores the parent's
        /// rotation and scale, whereas in Unity children follow their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition
        {
            get => _parent == null ? position : position - _parent.position;
            set => position = _parent == null ? value : _parent.position + value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform? parent { get => _parent; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? value)
        {
            _parent?.Children.Remove(this);
            _parent = value;
            value?.Children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 local)
        {
            var s = localScale;
            return position + rotation * new Vector3(local.x * s.x, local.y * s.y, local.z * s.z);
        }
    }

    public class RectTransform : Transform
    {
        public RectTransform(IntPtr pointer) : base(pointer) { }
    }
}
