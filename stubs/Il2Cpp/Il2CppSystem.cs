/*
 * Stand-in for the Il2CppSystem types the plug-in names: Type, Action<T1, T2> (made from a
 * System.Action and combined with + and - like a multicast delegate), Collections.Generic.List<T>
 * and ArraySegment<T>. Each wraps its managed counterpart.
 */
namespace Il2CppSystem
{
    public partial class Type
    {
        public Type(global::System.Type managedType)
        {
            ManagedType = managedType;
        }

        // The managed type this one names; stand-ins use it where Unity takes an Il2CppSystem.Type.
        public global::System.Type ManagedType { get; }

        public string FullName => ManagedType.FullName;
    }

    public sealed partial class Action<T1, T2>
    {
        private readonly global::System.Action<T1, T2> action;

        public Action(global::System.Action<T1, T2> action)
        {
            this.action = action;
        }

        public void Invoke(T1 arg1, T2 arg2) => action(arg1, arg2);

        private static Action<T1, T2> Wrap(global::System.Delegate combined) =>
            combined == null ? null : new Action<T1, T2>((global::System.Action<T1, T2>)combined);

        public static implicit operator Action<T1, T2>(global::System.Action<T1, T2> action) =>
            action == null ? null : new Action<T1, T2>(action);

        public static Action<T1, T2> operator +(Action<T1, T2> left, Action<T1, T2> right) =>
            Wrap(global::System.Delegate.Combine(left?.action, right?.action));

        public static Action<T1, T2> operator -(Action<T1, T2> left, Action<T1, T2> right) =>
            Wrap(global::System.Delegate.Remove(left?.action, right?.action));
    }

    public partial struct ArraySegment<T>
    {
        private readonly global::System.ArraySegment<T> segment;

        public ArraySegment(global::System.ArraySegment<T> segment)
        {
            this.segment = segment;
        }

        public int Count => segment.Count;

        public static implicit operator ArraySegment<T>(global::System.ArraySegment<T> segment) => new ArraySegment<T>(segment);

        public static implicit operator global::System.ArraySegment<T>(ArraySegment<T> segment) => segment.segment;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T>
    {
        private readonly global::System.Collections.Generic.List<T> items = new global::System.Collections.Generic.List<T>();

        public int Count => items.Count;

        /// <summary>
        /// The indexer is read-only here, unlike Il2CppSystem's List&lt;T&gt;, whose indexer can
        /// also set.
        /// </summary>
        public T this[int index] => items[index];

        public void Add(T item) => items.Add(item);

        public void Clear() => items.Clear();

        /// <summary>
        /// This returns the managed List enumerator rather than Il2CppSystem's own
        /// List&lt;T&gt;.Enumerator.
        /// </summary>
        public global::System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
    }
}
