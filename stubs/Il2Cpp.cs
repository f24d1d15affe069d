// Stand-in for Il2CppInterop and the Il2Cpp corlib wrappers: plain managed replacements so the plugin runs
// without an IL2CPP runtime; not the real Il2CppInterop. Pointers are unique counters, not native addresses.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private IntPtr _pointer;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            _pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        }

        /// <summary>Unique and non-zero for the object's life; zero once destroyed.</summary>
        public IntPtr Pointer => _pointer;

        public static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 16));

        /// <summary>Marks the object destroyed: its pointer reads zero from now on.</summary>
        protected internal void Invalidate() => _pointer = IntPtr.Zero;

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A fixed-length array wrapper; the managed array is the storage.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? throw new ArgumentNullException(nameof(items)); }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Copies out, as Il2CppInterop does.</summary>
        public static implicit operator T[](Il2CppArrayBase<T>? array) => array == null ? null! : (T[])array.Items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null! : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : UnityEngine.MonoBehaviour
        {
            lock (_registered) _registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (_registered) return _registered.Contains(type);
        }
    }
}

namespace Il2CppSystem.Collections
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>
    /// An interop enumerator. The game side creates one around a managed step routine
    /// (<see cref="IEnumerator(System.Collections.IEnumerator)"/>); wrapping its Pointer again with
    /// <c>new IEnumerator(ptr)</c> reaches the same routine, as an Il2CppInterop wrapper would.
    /// </summary>
    public class IEnumerator : Il2CppObjectBase, System.Collections.IEnumerator
    {
        private static readonly Dictionary<IntPtr, System.Collections.IEnumerator> _routines = new();

        public IEnumerator(IntPtr pointer) : base(pointer) { }

        public IEnumerator(System.Collections.IEnumerator routine) : base(IntPtr.Zero)
        {
            lock (_routines) _routines[Pointer] = routine;
        }

        private System.Collections.IEnumerator? Routine
        {
            get { lock (_routines) return _routines.TryGetValue(Pointer, out var r) ? r : null; }
        }

        public object? Current => Routine?.Current;

        /// <summary>Steps the attached routine; false (and detached) once it ends or if none is attached.</summary>
        public bool MoveNext()
        {
            var routine = Routine;
            if (routine == null) return false;
            if (routine.MoveNext()) return true;
            lock (_routines) _routines.Remove(Pointer);
            return false;
        }

        public void Reset() => Routine?.Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class List<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; }
        public void Add(T item) => _items.Add(item);
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinkedListNode<T> : Il2CppObjectBase
    {
        internal LinkedListNode(T value) { Value = value; }
        public T Value { get; }
    }

    /// <summary>Nodes are interop objects with their own stable Pointer while they stay in the list.</summary>
    public class LinkedList<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<LinkedListNode<T>> _nodes = new();

        public LinkedList() { }

        public int Count => _nodes.Count;
        public LinkedListNode<T>? First => _nodes.Count > 0 ? _nodes[0] : null;

        public LinkedListNode<T> AddLast(T value) { var node = new LinkedListNode<T>(value); _nodes.Add(node); return node; }

        public LinkedListNode<T>? Find(T value) => _nodes.FirstOrDefault(n => EqualityComparer<T>.Default.Equals(n.Value, value));
        public bool Contains(T value) => Find(value) != null;

        public bool Remove(T value)
        {
            var node = Find(value);
            if (node == null) return false;
            Remove(node);
            return true;
        }

        public void Remove(LinkedListNode<T> node)
        {
            _nodes.Remove(node);
        }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _nodes.Select(n => n.Value).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
