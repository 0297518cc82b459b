// Stand-in for UnityEngine.GameObject (Unity engine): components, activation, hierarchy lookups
// and the messages a scene object receives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        internal bool building;
        bool selfActive = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            if (!asset) SceneManagement.SceneManager.roots.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any layer number is kept here; Unity accepts only 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which rejects a tag not
        /// defined in the project with an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return selfActive; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                var p = transform.parent;
                return selfActive && (p == null || p.gameObject.activeInHierarchy);
            }
        }
        internal bool inScene { get { return !isAsset && !destroyed && !building; } }
        internal bool live { get { return inScene && activeInHierarchy; } }

        internal void SetActiveSilently(bool value) { selfActive = value; }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            var before = new List<GameObject>();
            foreach (var go in SelfAndDescendants()) if (go.live) before.Add(go);
            selfActive = value;
            if (!value)
            {
                foreach (var go in before) if (!go.live) go.OnHierarchyDeactivated();
            }
            else
            {
                foreach (var go in SelfAndDescendants()) if (go.live && !before.Contains(go)) go.OnHierarchyActivated();
            }
        }

        internal void OnHierarchyActivated()
        {
            foreach (var c in components.ToArray()) c.Activate();
        }
        internal void OnHierarchyDeactivated()
        {
            foreach (var c in components.ToArray()) c.Deactivate();
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.SelfAndDescendants()) yield return go;
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform)
            {
                var old = transform;
                var nt = (Transform)c;
                nt.gameObject = this;
                nt.CopyFrom(old);
                components[0] = nt;
                return nt;
            }
            c.gameObject = this;
            components.Add(c);
            if (live) c.Activate();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        public static GameObject Find(string name)
        {
            foreach (var root in SceneManagement.SceneManager.roots.ToArray())
            {
                if (!root.activeInHierarchy || root.destroyed) continue;
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (path.Substring(0, slash) != root.name) continue;
                    var t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    continue;
                }
                foreach (var go in root.SelfAndDescendants())
                    if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled && !(c is MonoBehaviour)) continue;
                for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    var m = FindMessage(t, methodName, value);
                    if (m == null) continue;
                    received = true;
                    var args = m.GetParameters().Length == 0 ? null : new[] { value };
                    try { m.Invoke(c, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    break;
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        static MethodInfo FindMessage(Type t, string name, object value)
        {
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var m in t.GetMethods(f))
            {
                if (m.Name != name) continue;
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) return m;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool wasLive = live;
            var all = new List<GameObject>(SelfAndDescendants());
            if (wasLive) foreach (var go in all) if (go.live) go.OnHierarchyDeactivated();
            foreach (var go in all)
            {
                foreach (var c in go.components.ToArray()) c.Dispose();
            }
            transform.parent?.children.Remove(transform);
            SceneManagement.SceneManager.roots.Remove(this);
            foreach (var go in all) go.destroyed = true;
        }
    }
}
