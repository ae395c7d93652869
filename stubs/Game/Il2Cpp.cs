// Stand-in for IL2CPP interop (Il2CppInterop.Runtime), the IL2CPP base library (Il2CppSystem) and the
// game's network library (Il2CppFishNet): each object has its own native pointer, a cast is a plain
// type test, lists behave as lists and arrays wrap T[]. One process stands for host and guests.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        public nint Pointer { get; } = (nint)System.Threading.Interlocked.Add(ref _next, 16);
        /// <summary>
        /// Here this is a plain C# type test: it gives null unless this very object already is a T.
        /// Il2CppInterop instead checks the object's native class and can return a new T wrapper
        /// over the same pointer.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] => _items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType().Name);
    }

    public class Type
    {
        public Type(string name) { Name = name; }
        public string Name { get; }
    }

    public enum DateTimeKind { Unspecified, Utc, Local }

    public struct DateTime
    {
        public DateTime(System.DateTime d) { Ticks = d.Ticks; Kind = (DateTimeKind)(int)d.Kind; }
        public long Ticks { get; }
        public DateTimeKind Kind { get; }
    }

    public struct Guid
    {
        private readonly System.Guid _id;
        public Guid(System.Guid id) { _id = id; }
        public override string ToString() => _id.ToString();
    }

    /// <summary>
    /// This stub's Nullable carries no value at all, unlike the IL2CPP Nullable, which holds a
    /// value and a HasValue flag.
    /// </summary>
    public class Nullable<T> where T : struct { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        // Single player: this machine is both the server and a client.
        public static bool IsServer { get; set; } = true;
        public static bool IsClient { get; set; } = true;
        public static Il2CppFishNet.Managing.Server.ServerManager ServerManager { get; } = new Il2CppFishNet.Managing.Server.ServerManager();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager
    {
        /// <summary>
        /// The despawn type is ignored here, so the object is always destroyed, where FishNet can
        /// also pool it instead.
        /// </summary>
        public void Despawn(Il2CppFishNet.Object.NetworkObject nob, Il2CppSystem.Nullable<Il2CppFishNet.Object.DespawnType> how)
            => UnityEngine.Object.Destroy(nob.gameObject);
    }
}

namespace Il2CppFishNet.Object
{
    public enum DespawnType { Destroy }
    public class NetworkObject : UnityEngine.MonoBehaviour { }
}
