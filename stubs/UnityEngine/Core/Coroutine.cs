// Stand-in for Unity's coroutines and yield instructions (Unity engine): Coroutine,
// WaitForSeconds(Realtime), WaitUntil, WaitForEndOfFrame, WaitForFixedUpdate,
// nested IEnumerators and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneCheck;
        public virtual bool isDone { get { return doneCheck == null || doneCheck(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Phase phase;
        Func<bool> waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
        internal bool Runs(IEnumerator routine) { return stack.Contains(routine); }

        internal void Stop()
        {
            if (done) return;
            done = true;
            owner.coroutines.Remove(this);
            EngineLoop.coroutines.Remove(this);
        }

        /// <summary>Whether the coroutine may run now, in the given phase of the frame.</summary>
        internal bool Ready(Phase now)
        {
            if (done || now != phase) return false;
            return waiting == null || !waiting();
        }

        /// <summary>Runs to the next yield and records what it waits for.</summary>
        internal void Step()
        {
            EngineLoop.coroutines.Remove(this);
            waiting = null;
            phase = Phase.Update;
            while (!done)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e is TargetInvocationException t ? t.InnerException : e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                Wait(y);
                EngineLoop.coroutines.Add(this);
                return;
            }
        }

        void Wait(object y)
        {
            switch (y)
            {
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    waiting = () => Time.time < until;
                    break;
                case CustomYieldInstruction c:
                    waiting = () => c.keepWaiting;
                    break;
                case WaitForEndOfFrame _:
                    phase = Phase.EndOfFrame;
                    break;
                case WaitForFixedUpdate _:
                    phase = Phase.Fixed;
                    break;
                case Coroutine other:
                    waiting = () => !other.done;
                    break;
                case AsyncOperation op:
                    waiting = () => !op.isDone;
                    break;
                default:
                    int frame = Time.frameCount;
                    waiting = () => Time.frameCount == frame;
                    break;
            }
        }
    }

    /// <summary>Finds and calls the script messages (Awake, Update, OnGUI ...) by name.</summary>
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Component) && m == null; t = t.BaseType)
                {
                    foreach (var mi in t.GetMethods(Flags | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && !mi.IsAbstract && (mi.GetParameters().Length == 0 || name.StartsWith("OnApplication"))) { m = mi; break; }
                }
                cache[(type, name)] = m;
                return m;
            }
        }

        internal static void Send(Component c, string name, params object[] args)
        {
            var m = Find(c.GetType(), name);
            if (m != null) Invoke(c, m, args);
        }

        internal static void Invoke(Component c, MethodInfo m, params object[] args)
        {
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(c, ps.Length == 0 ? null : args);
                if (result is IEnumerator routine && c is MonoBehaviour mb && mb.gameObject.live) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
