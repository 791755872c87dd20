// Stand-in for Il2CppInterop and the Il2CppSystem types it wraps: the game's objects live in
// native memory there, and each managed wrapper carries that object's pointer. Here every object
// gets a pointer of its own from a counter.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next = 0x1000;

        public IntPtr Pointer { get; internal set; }

        public Il2CppObjectBase() : this(NewPointer()) { }

        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        internal static IntPtr NewPointer() => new IntPtr(next += 0x10);

        // The native type check: null when the object is not a T.
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        readonly T[] items;

        public Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // IL2CPP creates an injected class through its IntPtr constructor; a class without one
        // can't be registered.
        public static void RegisterTypeInIl2Cpp<T>()
        {
            if (typeof(T).GetConstructor(new[] { typeof(IntPtr) }) == null)
                throw new InvalidOperationException($"{typeof(T).Name} has no IntPtr constructor to inject with");
        }
    }
}

namespace Il2CppInterop.Runtime
{
    // Only makes the namespace exist; nothing of it is called.
    public static class IL2CPP { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public int Count => items.Count;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public void Add(T item) => items.Add(item);

        public bool Remove(T item) => items.Remove(item);

        public void Clear() => items.Clear();

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
