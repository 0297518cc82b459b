// Stand-in for UnityEngine.Animator, AnimatorStateInfo, StateMachineBehaviour, Avatar and the animator
// enums (Unity engine): the current state per layer and its clip (through override controllers), normalized
// time advancing with the frame time and speed, plain switches for Play/CrossFade. No pose is sampled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has Normal (0) and AnimatePhysics (1); here only UnscaledTime is named, so
    /// the default 0 stands for Normal, and any mode but UnscaledTime advances by the scaled frame
    /// time.
    /// </summary>
    public enum AnimatorUpdateMode { UnscaledTime = 2 }
    /// <summary>
    /// Unity's AlwaysAnimate (0) and CullCompletely (2) are not named here, and no culling mode
    /// culls anything in this stub.
    /// </summary>
    public enum AnimatorCullingMode { CullUpdateTransforms = 1 }

    public class Avatar : Object
    {
        Avatar() { }
    }

    public struct AnimatorStateInfo
    {
        internal string name;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool IsName(string stateName) { return stateName == name; }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Animator : Behaviour
    {
        sealed class Playing
        {
            internal RuntimeAnimatorController.State state;
            internal float time;
        }

        RuntimeAnimatorController controller;
        [NonSerialized] Playing[] layers;

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                if (ReferenceEquals(controller, value)) return;
                controller = value;
                if (isActiveAndEnabled) Rebind();
            }
        }

        /// <summary>Every layer back at its default (first) state.</summary>
        void Rebind()
        {
            var states = controller ? controller.states : new RuntimeAnimatorController.State[0];
            int count = 0;
            foreach (var s in states) count = Math.Max(count, s.layer + 1);
            layers = new Playing[count];
            foreach (var s in states) if (layers[s.layer] == null) layers[s.layer] = new Playing { state = s };
        }
        void OnEnable() { Rebind(); }
        void OnDisable() { layers = null; }

        public void Play(string stateName, int layer, float normalizedTime) { Switch(stateName, layer, normalizedTime); }
        /// <summary>Switches at once (no blend), starting the state from its beginning.</summary>
        public void CrossFade(string stateName, float transitionDuration) { Switch(stateName, -1, 0f); }

        /// <summary>Parameters drive no transitions here (a state's "next" does), so the value isn't kept.</summary>
        public void SetInteger(string name, int value) { }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var p = layers != null && layerIndex < layers.Length ? layers[layerIndex] : null;
            return p == null ? new AnimatorStateInfo() : Info(p);
        }

        /// <summary>Advances the animator by deltaTime (scaled by speed).</summary>
        public void Update(float deltaTime)
        {
            if (layers == null) return;
            for (int i = 0; i < layers.Length; i++)
            {
                var p = layers[i];
                if (p == null) continue;
                p.time += deltaTime * speed;
                if (p.state.next != null && p.time >= Length(p.state)) Switch(p.state.next, i, 0f);
            }
        }
        void Update() { Update(updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime); }

        void Switch(string stateName, int layer, float normalizedTime)
        {
            // While disabled or without a controller this returns silently, where Unity warns that
            // the animator is not playing an AnimatorController.
            if (layers == null || !controller) return;
            RuntimeAnimatorController.State target = null;
            foreach (var s in controller.states)
                if (s.name == stateName && (layer < 0 || s.layer == layer)) { target = s; break; }
            if (target == null)
            {
                Debug.LogWarning("Animator.GotoState: State could not be found: " + stateName);
                return;
            }
            var p = layers[target.layer];
            if (p != null)
                foreach (var b in p.state.behaviours) if (b) b.OnStateExit(this, Info(p), target.layer);
            layers[target.layer] = new Playing { state = target, time = normalizedTime * Length(target) };
        }

        float Length(RuntimeAnimatorController.State s)
        {
            var clip = controller ? controller.ClipOf(s) : null;
            return clip != null && clip.length > 0 ? clip.length : 1f;
        }
        AnimatorStateInfo Info(Playing p)
        {
            float length = Length(p.state);
            return new AnimatorStateInfo { name = p.state.name, length = length, normalizedTime = p.time / length };
        }
    }
}
