/*
 * Stand-in for Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase. Every object gets a unique
 * Pointer, registered so that a wrapper made again from that Pointer (the "(IntPtr)" ctors) can
 * find the original through Original and share its state. Cast/TryCast return the object itself
 * or the original registered at its Pointer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> registry = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();
        private static long nextPointer = 0x1000;

        protected Il2CppObjectBase()
        {
            Register();
        }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            if (FromPointer(pointer) == null)
            {
                Register();
            }
            else
            {
                Pointer = pointer;
            }
        }

        public IntPtr Pointer { get; private set; }

        // The first object registered at this object's Pointer (itself unless this is a wrapper).
        protected internal Il2CppObjectBase Original => FromPointer(Pointer) ?? this;

        internal void Register()
        {
            Pointer = new IntPtr(Interlocked.Increment(ref nextPointer) * 16);
            lock (registry)
            {
                registry[Pointer] = new WeakReference<Il2CppObjectBase>(this);
            }
        }

        private static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (registry)
            {
                return registry.TryGetValue(pointer, out var reference) && reference.TryGetTarget(out var target) ? target : null;
            }
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T ?? Original as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}
