// Stand-in for DOTween (DG.Tweening): tweens interpolated linearly over frames by a hidden host
// that steps them each Update with Time.deltaTime.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public abstract class Tween
    {
        public TweenCallback onUpdate;
        public TweenCallback onComplete;
        internal float duration, elapsed;
        internal bool started, killed;
        internal UnityEngine.Object target;

        /// <summary>Reads the start value (on the first step, as DOTween does).</summary>
        internal abstract void Begin();
        /// <summary>Sets the value at progress t (0..1).</summary>
        internal abstract void Apply(float t);
    }

    public abstract class Tweener : Tween { }

    sealed class Vector3Tweener : Tweener
    {
        readonly DOGetter<Vector3> getter;
        readonly DOSetter<Vector3> setter;
        readonly Vector3 end;
        Vector3 start;
        internal Vector3Tweener(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 end) { this.getter = getter; this.setter = setter; this.end = end; }
        internal override void Begin() { start = getter(); }
        internal override void Apply(float t) { setter(start + (end - start) * t); }
    }

    /// <summary>Rotation tweened through euler angles, each axis the short way round (RotateMode.Fast).</summary>
    sealed class QuaternionTweener : Tweener
    {
        readonly DOGetter<Quaternion> getter;
        readonly DOSetter<Quaternion> setter;
        readonly Vector3 end;
        Vector3 start, change;
        internal QuaternionTweener(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Vector3 end) { this.getter = getter; this.setter = setter; this.end = end; }
        internal override void Begin()
        {
            start = getter().eulerAngles;
            change = new Vector3(Short(end.x - start.x), Short(end.y - start.y), Short(end.z - start.z));
        }
        internal override void Apply(float t) { setter(Quaternion.Euler(start + change * t)); }
        static float Short(float d)
        {
            d %= 360f;
            return d > 180f ? d - 360f : d < -180f ? d + 360f : d;
        }
    }

    public static class DOTween
    {
        public static Tweener To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Vector3 endValue, float duration)
        {
            return DOTweenHost.Add(new QuaternionTweener(getter, setter, endValue), duration, null);
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTweenHost.Add(new Vector3Tweener(() => target.localPosition, v => target.localPosition = v, endValue), duration, target);
        }
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            return DOTweenHost.Add(new QuaternionTweener(() => target.localRotation, q => target.localRotation = q, endValue), duration, target);
        }
    }

    public static class TweenExtensions
    {
        /// <summary>Stops the tween where it is; safe on null (an extension, as in DOTween).</summary>
        public static void Kill(this Tween t)
        {
            if (t != null) t.killed = true;
        }
    }

    /// <summary>The hidden "[DOTween]" object that steps all tweens each frame.</summary>
    sealed class DOTweenHost : MonoBehaviour
    {
        static DOTweenHost host;
        static readonly List<Tween> tweens = new List<Tween>();

        internal static T Add<T>(T t, float duration, UnityEngine.Object target) where T : Tween
        {
            if (host == null)
            {
                var go = new GameObject("[DOTween]");
                DontDestroyOnLoad(go);
                host = go.AddComponent<DOTweenHost>();
            }
            t.duration = duration;
            t.target = target;
            tweens.Add(t);
            return t;
        }

        void Update()
        {
            foreach (var t in tweens.ToArray())
            {
                if (!t.killed && !ReferenceEquals(t.target, null) && t.target == null) t.killed = true;
                if (t.killed) { tweens.Remove(t); continue; }
                if (!t.started) { t.started = true; t.Begin(); }
                t.elapsed += Time.deltaTime;
                float p = t.duration <= 0f ? 1f : Math.Min(1f, t.elapsed / t.duration);
                // Progress is applied linearly. DOTween's default ease is OutQuad, so values
                // between start and end differ from the library's.
                t.Apply(p);
                t.onUpdate?.Invoke();
                if (p < 1f || t.killed) continue;
                t.killed = true;
                tweens.Remove(t);
                t.onComplete?.Invoke();
            }
        }
    }
}
