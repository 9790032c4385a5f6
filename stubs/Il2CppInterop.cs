// Stand-in for the Il2CppInterop runtime and Il2CppSystem: interop objects are plain managed
// objects here, and an Il2CppSystem.Object boxes a managed value.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T Cast<T>() where T : Il2CppObjectBase => TryCast<T>() ?? throw new InvalidCastException($"{GetType()} is no {typeof(T)}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] arr) : base(arr) { }
    }
}

namespace Il2CppSystem
{
    /// <summary>
    /// Equal, hashed and printed by its boxed value; one without a value (a derived interop
    /// object) is equal only to itself.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        readonly object _value;

        protected Object() { }
        Object(object value) => _value = value;

        public static implicit operator Object(string value) => new(value);
        public static implicit operator Object(bool value) => new(value);
        public static implicit operator Object(byte value) => new(value);
        public static implicit operator Object(int value) => new(value);

        public T Unbox<T>() => _value is T value ? value : throw new InvalidCastException($"{_value?.GetType() ?? GetType()} is no {typeof(T)}");

        public override bool Equals(object obj) => _value is null ? ReferenceEquals(this, obj) : obj is Object other && _value.Equals(other._value);
        public override int GetHashCode() => _value?.GetHashCode() ?? base.GetHashCode();
        public override string ToString() => _value?.ToString() ?? base.ToString();
    }
}
