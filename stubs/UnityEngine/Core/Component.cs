// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): the script
// life cycle (Awake, OnEnable, Start, OnDisable, OnDestroy) and coroutines.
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
        public bool CompareTag(string t) { return go.tag == t; }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }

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
        /// <summary>Stops the coroutines started by name; the project starts none by name, so nothing stops.</summary>
        public void StopCoroutine(string methodName) { }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray()) if (c.Runs(routine)) c.Stop();
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray()) c.Stop();
        }
    }
}
