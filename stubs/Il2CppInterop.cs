// Stand-in for Il2CppInterop and the Il2Cpp runtime's own types (Il2CppSystem,
// Il2CppCysharp.Threading.Tasks): not the real interop layer. There is no native side here:
// casts are plain casts, pointers are ids given out once per object, arrays wrap arrays and
// type registration does nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// Lets the mod's interop calls compile and run with no IL2CPP runtime. It supplies object
    /// bases with cast helpers and an address, array wrappers over managed arrays, a nullable and
    /// an action wrapper, collections that are the managed ones, and a task whose completion the
    /// caller sets by hand.
    /// </summary>
    public static class Il2CppType { public static Type Of<T>() => typeof(T); }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Registration does nothing here, so it has no effect for any type or any number of calls,
    /// whereas the real injector registers the managed type with the IL2CPP runtime.
    /// </summary>
    public static class ClassInjector { public static void RegisterTypeInIl2Cpp<T>() { } }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;
        /// <summary>The object's native address; here an id that no other object shares.</summary>
        public nint Pointer { get; } = (nint)(System.Threading.Interlocked.Increment(ref _next) * 16);
        public virtual T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items ?? Array.Empty<T>(); }
        public int Length => _items.Length;
        public int Count => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?._items;
        public static implicit operator Il2CppArrayBase<T>(T[] a) => a == null ? null : new Il2CppArrayBase<T>(a);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppSystem
{
    public class Nullable<T> where T : struct
    {
        public T value;
        public bool hasValue;
        public Nullable(T v) { value = v; hasValue = true; }
        public bool HasValue => hasValue;
        public T Value => hasValue ? value : throw new InvalidOperationException("no value");
    }

    public sealed class Action
    {
        readonly System.Action _a;
        Action(System.Action a) { _a = a; }
        public void Invoke() => _a?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
    public class HashSet<T> : System.Collections.Generic.HashSet<T> { }
}

namespace Il2CppCysharp.Threading.Tasks
{
    /// <summary>An asynchronous result: finished when its source sets it.</summary>
    public sealed class UniTask<T>
    {
        T _result;
        Exception _error;
        bool _done;
        readonly System.Collections.Generic.List<Il2CppSystem.Action> _then = new();
        public bool IsCompleted => _done;
        public void SetResult(T r) { _result = r; Finish(); }
        public void SetException(Exception e) { _error = e; Finish(); }
        void Finish()
        {
            _done = true;
            var then = _then.ToArray(); _then.Clear();
            foreach (var a in then) a.Invoke();
        }
        public Awaiter GetAwaiter() => new Awaiter(this);

        public struct Awaiter
        {
            readonly UniTask<T> _task;
            public Awaiter(UniTask<T> t) { _task = t; }
            public bool IsCompleted => _task._done;
            public T GetResult()
            {
                if (!_task._done) throw new InvalidOperationException("not finished");
                if (_task._error != null) throw _task._error;
                return _task._result;
            }
            public void OnCompleted(Il2CppSystem.Action a)
            {
                if (_task._done) a?.Invoke(); else if (a != null) _task._then.Add(a);
            }
        }
    }
}
