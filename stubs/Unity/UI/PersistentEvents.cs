/*
 * Stand-in for UnityEvent's persistent (editor-set) listeners, which the UI's events carry: a
 * target object, a method name and an optional fixed argument, counted by GetPersistentEventCount,
 * run on Invoke, and kept by the copy Instantiate makes of a UI component (with the target moved
 * to its copy, while runtime listeners are dropped, as in Unity). GameHost adds them where the
 * game's scenes have them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    internal sealed class PersistentCall
    {
        public Object target;
        public string methodName;
        public object argument;

        // Runs target.methodName, passing its own argument (or else the event's) if the method takes one.
        public void Run(object eventArgument)
        {
            var argument = this.argument ?? eventArgument;
            if (target == null) return;
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == methodName && m.GetParameters().Length <= 1);
            method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
        }

        public Object Remap(Dictionary<Object, Object> map) =>
            map.TryGetValue(target.core.primary, out var copy) ? copy : target;
    }

    public partial class UnityEvent
    {
        private readonly List<PersistentCall> persistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => persistentCalls.Count;

        public string GetPersistentMethodName(int index) => persistentCalls[index].methodName;

        public void AddPersistentListener(Object target, string methodName, object argument = null)
        {
            var call = new PersistentCall { target = target, methodName = methodName, argument = argument };
            persistentCalls.Add(call);
            AddListener(new UnityAction(() => call.Run(null)));
        }

        internal UnityEvent CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            foreach (var call in persistentCalls) copy.AddPersistentListener(call.Remap(map), call.methodName, call.argument);
            return copy;
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<PersistentCall> persistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => persistentCalls.Count;

        public string GetPersistentMethodName(int index) => persistentCalls[index].methodName;

        public void AddPersistentListener(Object target, string methodName)
        {
            var call = new PersistentCall { target = target, methodName = methodName };
            persistentCalls.Add(call);
            AddListener(new UnityAction<T0>(argument => call.Run(argument)));
        }

        internal UnityEvent<T0> CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEvent<T0>)Activator.CreateInstance(GetType());
            foreach (var call in persistentCalls) copy.AddPersistentListener(call.Remap(map), call.methodName);
            return copy;
        }
    }
}
