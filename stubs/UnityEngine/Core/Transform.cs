// Stand-in for UnityEngine.Transform (Unity engine): the hierarchy and the local/world position,
// rotation and scale of scene objects.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] Transform parentT;
        Vector3 lPos = Vector3.zero;
        Quaternion lRot = Quaternion.identity;
        Vector3 lScale = Vector3.one;

        protected internal Transform() { }

        internal void CopyFrom(Transform old)
        {
            lPos = old.lPos; lRot = old.lRot; lScale = old.lScale;
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentT = this;
        }

        public Vector3 localPosition { get { return lPos; } set { lPos = value; } }
        public Quaternion localRotation { get { return lRot; } set { lRot = value; } }
        public Vector3 localScale { get { return lScale; } set { lScale = value; } }
        public Vector3 localEulerAngles { get { return lRot.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Enumerates a snapshot, so moving children elsewhere inside a foreach still visits each
        /// one once here; Unity walks the live list by index and skips some.
        /// </summary>
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var wasLive = new List<GameObject>();
            foreach (var g in go.SelfAndDescendants()) if (g.live) wasLive.Add(g);
            if (parentT != null) parentT.children.Remove(this);
            else SceneManagement.SceneManager.roots.Remove(go);
            parentT = p;
            if (p != null) p.children.Add(this);
            else if (!go.isAsset && !go.destroyed) SceneManagement.SceneManager.roots.Add(go);
            if (p != null && p.go.isAsset != go.isAsset) foreach (var g in go.SelfAndDescendants()) g.isAsset = p.go.isAsset;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                lScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            foreach (var g in go.SelfAndDescendants())
            {
                if (g.live && !wasLive.Contains(g)) g.OnHierarchyActivated();
                else if (!g.live && wasLive.Contains(g)) g.OnHierarchyDeactivated();
            }
        }
        static float Div(float a, float b) { return b == 0 ? 0 : a / b; }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.children) if (c.go.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lPos, lRot, lScale);
                return parentT != null ? parentT.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return parentT != null ? parentT.localToWorldMatrix.MultiplyPoint3x4(lPos) : lPos; }
            set { localPosition = parentT != null ? parentT.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentT != null ? parentT.rotation * lRot : lRot; }
            set { localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
        }
        public Vector3 lossyScale
        {
            get { return parentT != null ? Vector3.Scale(parentT.lossyScale, lScale) : lScale; }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public void Translate(Vector3 t) { Translate(t, Space.Self); }
        public void Translate(Vector3 t, Space relativeTo)
        {
            position += relativeTo == Space.World ? t : TransformDirection(t);
        }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lRot * q;
            else rotation = q * rotation;
        }
    }
}
