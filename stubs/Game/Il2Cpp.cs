// Stand-in for Il2CppInterop and the Il2CppSystem interop types: plain managed wrappers, since
// there is no IL2CPP runtime here.
using System.Collections;

namespace Il2CppSystem
{
    public class Object
    {
        public Object() { }
        /// <summary>
        /// The pointer is dropped here, whereas the Il2CppInterop base keeps it as the handle of
        /// the native object it wraps.
        /// </summary>
        public Object(nint pointer) { }
    }

    /// Wraps the managed type that an IL2CPP type would describe.
    public sealed class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) => Managed = managed;
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public override string ToString() => Managed.FullName;
    }

    public struct Nullable_Unboxed<T> where T : struct
    {
        public bool has_value;
        public T value;
        public Nullable_Unboxed(T value) { this.value = value; has_value = true; }
        public bool HasValue => has_value;
        public T Value => has_value ? value : throw new InvalidOperationException("no value");
    }

    public struct Nullable<T> where T : struct
    {
        public bool has_value;
        public T value;
        public Nullable(T value) { this.value = value; has_value = true; }
        public bool HasValue => has_value;
        public T Value => has_value ? value : throw new InvalidOperationException("no value");
    }

    public readonly struct Guid
    {
        public readonly System.Guid Value;
        public Guid(string text) => Value = System.Guid.Parse(text);
        public override string ToString() => Value.ToString();
    }
}

namespace Il2CppSystem.Text
{
    public sealed class StringBuilder
    {
        readonly System.Text.StringBuilder inner = new();
        public StringBuilder Append(string text) { inner.Append(text); return this; }
        public StringBuilder AppendLine(string text) { inner.AppendLine(text); return this; }
        public int Length => inner.Length;
        public override string ToString() => inner.ToString();
    }
}

namespace Il2CppSystem.Collections
{
    /// An IL2CPP-side enumerator: here it simply carries the managed one.
    public class IEnumerator
    {
        public readonly System.Collections.IEnumerator Managed;
        public IEnumerator(System.Collections.IEnumerator managed) => Managed = managed;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        /// <summary>
        /// Wraps the very array, so later writes to it show through the wrapper; Il2CppInterop
        /// instead copies the items into a new native array.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}
