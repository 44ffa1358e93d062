// Stand-in for Il2CppInterop (and the Il2CppSystem types it wraps): not the real runtime, only the
// members the plug-in calls, so that it can run on plain .NET.
#nullable disable
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed wrapper around an IL2CPP object; here every wrapper holds a fake handle.</summary>
    public abstract class Il2CppObjectBase
    {
        private static long nextPointer;

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(++nextPointer);
        }

        /// <summary>Non-zero while the wrapper holds an object.</summary>
        public IntPtr Pointer { get; private set; }

        internal void TakeNewPointer() => Pointer = new IntPtr(++nextPointer);

        /// <summary>The same object as a T, or null when it is no T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP side of a delegate; converting a System.Action wraps it.</summary>
    public sealed class Action<T>
    {
        private readonly System.Action<T> target;

        private Action(System.Action<T> target)
        {
            this.target = target;
        }

        public void Invoke(T obj) => target(obj);

        public static implicit operator Action<T>(System.Action<T> target) =>
            target == null ? null : new Action<T>(target);
    }
}
