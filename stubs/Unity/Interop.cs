// Stand-in for the Il2CppInterop bases that every engine and game object derives from: a unique
// native pointer, the collected flag, TryCast and the runtime type.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        public Il2CppObjectBase()
        {
            NewPointer();
        }

        public IntPtr Pointer { get; private set; }

        // The stand-in keeps no native heap, so nothing is ever collected under a live wrapper.
        public bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }

        internal void NewPointer()
        {
            Pointer = new IntPtr(Interlocked.Add(ref _next, 16));
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType()
        {
            return new Type(GetType().Name);
        }
    }

    public class Type
    {
        public Type(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
