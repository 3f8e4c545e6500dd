// Stand-in for Il2CppSystem (not the real one): the Il2Cpp base object, Type and the generic List.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
    }

    // An Il2Cpp type handle; wraps the managed type it stands for.
    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> _types = new Dictionary<System.Type, Type>();
        public System.Type ManagedType { get; }
        private Type(System.Type type) { ManagedType = type; }

        public static Type From(System.Type type)
        {
            if (type == null) return null;
            lock (_types)
            {
                if (!_types.TryGetValue(type, out Type t)) _types[type] = t = new Type(type);
                return t;
            }
        }

        public override string ToString() => ManagedType.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Only Count, the indexer, Add, RemoveAt, Clear and enumeration exist here; the real Il2Cpp
    /// List has List's full set of members.
    /// </summary>
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items;

        public List() { _items = new System.Collections.Generic.List<T>(); }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
