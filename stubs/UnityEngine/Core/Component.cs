// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): the script
// life cycle (Awake, OnEnable, Start, OnDisable, OnDestroy), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, started, activeCalled;

        public GameObject gameObject { get { return go; } internal set { go = value; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go != null ? go.name : base.name; } set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool CompareTag(string t) { return go.tag == t; }

        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return go.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return go.GetComponentsInParent<T>(includeInactive); }
        public void SendMessage(string methodName) { go.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { go.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { go.SendMessage(methodName, value, options); }

        internal virtual bool isEnabledSelf { get { return true; } }

        /// <summary>The object's hierarchy became live (or the component was added to a live object).</summary>
        internal void Activate()
        {
            if (destroyed || go == null || !go.live) return;
            EngineLoop.Register(this);
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed || !go.live) return;
            }
            if (isEnabledSelf && !activeCalled)
            {
                activeCalled = true;
                Messages.Send(this, "OnEnable");
            }
        }
        internal void Deactivate()
        {
            if (activeCalled)
            {
                activeCalled = false;
                Messages.Send(this, "OnDisable");
            }
            (this as MonoBehaviour)?.StopAllCoroutines();
        }
        internal void Dispose()
        {
            if (destroyed) return;
            if (go != null && go.live) Deactivate();
            if (awoken) Messages.Send(this, "OnDestroy");
            (this as MonoBehaviour)?.StopAllCoroutines();
            destroyed = true;
            EngineLoop.Unregister(this);
        }
        internal override void DestroyNow()
        {
            if (this is Transform) { go.DestroyNow(); return; }
            Dispose();
            go?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (go == null || !go.live || !awoken) return;
                if (value && !activeCalled) { activeCalled = true; Messages.Send(this, "OnEnable"); }
                else if (!value && activeCalled) { activeCalled = false; Messages.Send(this, "OnDisable"); }
            }
        }
        internal override bool isEnabledSelf { get { return isEnabled; } }
        internal void SetEnabledSilently(bool value) { isEnabled = value; }
        public bool isActiveAndEnabled { get { return isEnabled && go != null && go.live && awoken; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        [NonSerialized] readonly List<EngineLoop.Timer> invokes = new List<EngineLoop.Timer>();

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var c = StartCoroutine((IEnumerator)m.Invoke(this, null));
            if (c != null) c.methodName = methodName;
            return c;
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in coroutines.ToArray()) if (c.methodName == methodName) c.Stop();
        }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray()) if (c.Runs(routine)) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray()) c.Stop();
        }

        public void Invoke(string methodName, float time) { InvokeRepeating(methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called."); return; }
            EngineLoop.Timer timer = null;
            timer = EngineLoop.AddTimer(time, repeatRate, () =>
            {
                if (destroyed) { timer.cancelled = true; return; }
                if (repeatRate < 0) invokes.Remove(timer);
                if (isActiveAndEnabled || repeatRate < 0) Messages.Invoke(this, m);
            }, methodName);
            invokes.Add(timer);
        }
        public void CancelInvoke()
        {
            foreach (var t in invokes) t.cancelled = true;
            invokes.Clear();
        }
        public void CancelInvoke(string methodName)
        {
            foreach (var t in invokes.ToArray()) if (t.tag == methodName) { t.cancelled = true; invokes.Remove(t); }
        }
        public bool IsInvoking(string methodName)
        {
            foreach (var t in invokes) if (t.tag == methodName && !t.cancelled) return true;
            return false;
        }
        public bool IsInvoking()
        {
            foreach (var t in invokes) if (!t.cancelled) return true;
            return false;
        }
    }
}
