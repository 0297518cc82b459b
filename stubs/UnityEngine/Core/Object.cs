// Stand-in for UnityEngine.Object (Unity engine): identity, the destroyed-equals-null rule,
// Destroy, Instantiate and the Find helpers the project calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int lastID;
        int instanceID = Interlocked.Increment(ref lastID);
        internal void NewIdentity() { instanceID = Interlocked.Increment(ref lastID); destroyed = false; }
        string objName = "";
        internal bool destroyed;

        public virtual string name { get { return objName; } set { objName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return instanceID; }

        static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return instanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored and assets are destroyed as well; Unity refuses to
            // destroy an asset unless it is true, and logs an error.
            if (Alive(obj)) obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>The player's one scene is never unloaded, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent, false); }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type)
        {
            foreach (var o in SceneObjects(type, false)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in SceneObjects(typeof(T), false)) list.Add((T)o);
            return list.ToArray();
        }

        static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (var root in SceneManagement.SceneManager.roots.ToArray())
            {
                foreach (var go in root.SelfAndDescendants())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    // When the requested type is Object, or any other type a GameObject also is,
                    // only GameObjects are yielded and components are skipped; Unity would return
                    // the components of active objects as well.
                    if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                    foreach (var c in go.components.ToArray())
                    {
                        if (type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
                    }
                }
            }
        }
    }
}
