// Stand-in for the IL2CPP interop layer, which wraps the game's native objects in managed ones.
// Here every object is managed; Pointer is a distinct, non-zero stand-in address for each object.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;

        public nint Pointer { get; } = (nint)Interlocked.Add(ref _nextPointer, 0x10);

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no registration with a native runtime here.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
