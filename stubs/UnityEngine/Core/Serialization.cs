// Stand-in for Unity's serialization rules (Unity engine): which fields of a script are
// serialized, used by Instantiate (copy) and by the asset JSON reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        static readonly Type[] bases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };

        internal static bool IsEngine(Type t) { return t.Assembly == typeof(Object).Assembly; }

        /// <summary>Serialized instance fields: all fields of engine types, Unity's rules for scripts.</summary>
        internal static FieldInfo[] For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var found)) return found;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && Array.IndexOf(bases, t) < 0 && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(Flags))
                    {
                        if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (IsEngine(t) ? true : (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && IsSerializable(f.FieldType)) list.Add(f);
                    }
                }
                return cache[type] = list.ToArray();
            }
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElement(t.GetGenericArguments()[0]);
            if (IsEngine(t)) return t.IsValueType || t.IsSerializable;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && t != typeof(object) && !typeof(Delegate).IsAssignableFrom(t)
                && !typeof(IDictionary).IsAssignableFrom(t) && !t.IsGenericTypeDefinition;
        }
        static bool IsElement(Type e)
        {
            return !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(e);
        }

        /// <summary>Copies a serialized value; references to objects inside the copied hierarchy are remapped.</summary>
        internal static object Copy(object value, Dictionary<Object, Object> remap)
        {
            switch (value)
            {
                // A null value stays null in the copy; Unity's serializer gives a null field of a
                // plain serializable class a new default instance instead.
                case null: return null;
                case Object o: return remap != null && remap.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), remap), i);
                    return na;
                case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var e in l) nl.Add(Copy(e, remap));
                    return nl;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || IsEngine(type) && type.IsValueType) return value;
            if (!IsSerializable(type)) return type.IsValueType ? value : null;
            object copy = type.IsValueType ? value : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType)
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (ctor != null) copy = ctor.Invoke(null);
            }
            foreach (var f in For(type)) f.SetValue(copy, Copy(f.GetValue(value), remap));
            return copy;
        }
    }

    /// <summary>Instantiate: copies a hierarchy (serialized fields, remapped references) or an asset.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var remap = new Dictionary<Object, Object>();
            var newRoot = Build(srcGo, remap);
            newRoot.name = srcGo.name + "(Clone)";
            var all = new List<GameObject>(newRoot.SelfAndDescendants());
            foreach (var pair in remap)
            {
                if (!(pair.Key is Component sc)) continue;
                var dc = (Component)pair.Value;
                if (sc is Transform st)
                {
                    var dt = (Transform)dc;
                    dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
                }
                foreach (var f in SerializedFields.For(sc.GetType())) f.SetValue(dc, SerializedFields.Copy(f.GetValue(sc), remap));
                if (sc is Behaviour sb) ((Behaviour)dc).SetEnabledSilently(sb.enabled);
            }
            if (parent != null) newRoot.transform.SetParent(parent, worldPositionStays);
            foreach (var go in all) go.building = false;
            foreach (var go in all) if (go.live) go.OnHierarchyActivated();
            return remap[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> remap)
        {
            var go = new GameObject(src.name, false) { building = true, layer = src.layer, tag = src.tag };
            go.SetActiveSilently(src.activeSelf);
            remap[src] = go;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            remap[src.transform] = go.transform;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                go.components.Add(nc);
                remap[c] = nc;
            }
            foreach (var child in src.transform.children)
            {
                var cg = Build(child.gameObject, remap);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            // The copy is memberwise, so every field carries over, serialized or not, and
            // reference fields other than arrays and generic lists stay shared with the original;
            // Unity's Instantiate copies only serialized data and copies nested serializable
            // classes deeply.
            var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            copy.NewIdentity();
            for (var t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(original);
                    if (v is Array || v is IList && v.GetType().IsGenericType) f.SetValue(copy, SerializedFields.Copy(v, null));
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
