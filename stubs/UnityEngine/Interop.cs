// Stand-in for Il2CppInterop (the IL2CPP interop layer): only what the mod and the UnityEngine stand-in use.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    // Present so the namespace exists (the mod imports it).
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    // Root of every engine object: a unique native pointer and a checked cast.
    public abstract class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public IntPtr Pointer { get; } = new IntPtr(_next += 16);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // A managed view of an engine array.
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppArrayBase(T[] items) { _items = items ?? Array.Empty<T>(); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new Il2CppArrayBase<T>(items);
    }
}
