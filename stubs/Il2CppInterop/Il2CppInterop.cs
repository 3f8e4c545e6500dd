// Stand-in for Il2CppInterop (not the real one): object base with a unique Pointer, casts, Il2Cpp arrays, Il2CppType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        /// <summary>
        /// Pointer is only a per-object counter value, 16 apart, not an address; in Il2CppInterop
        /// it is the native object's pointer.
        /// </summary>
        private readonly IntPtr _pointer = new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        public IntPtr Pointer => _pointer;

        /// <summary>
        /// This is only a managed type check; Il2CppInterop's Cast checks the native class and
        /// gives a new wrapper of type T.
        /// </summary>
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // A fixed-length array; converts to and from a managed array.
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items ?? new T[0]; }

        public int Length => _items.Length;
        public int Count => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array._items.Clone();
        internal static Il2CppArrayBase<T> Wrap(T[] items) => new Il2CppPlainArray<T>(items);
    }

    internal sealed class Il2CppPlainArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppPlainArray(T[] items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}
