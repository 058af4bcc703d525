/*
 * Stand-in for Il2CppInterop.Runtime: type registration, Il2CppType.Of, GetIl2CppType and the
 * IL2CPP reference and struct arrays. Here managed objects are the IL2CPP objects, so these only
 * wrap managed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        /// <summary>
        /// Wraps the managed type, where Il2CppInterop returns the runtime's own IL2CPP type
        /// object.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        /// <summary>
        /// This only records the type in a set, whereas Il2CppInterop injects an IL2CPP class for
        /// it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (registered)
            {
                registered.Add(typeof(T));
            }
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            lock (registered)
            {
                return registered.Contains(typeof(T));
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;

        protected Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size])
        {
        }

        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone())
        {
        }
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] array) : base((T[])array.Clone())
        {
        }
    }
}
