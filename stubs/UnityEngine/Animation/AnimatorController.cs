// Stand-in for UnityEngine.RuntimeAnimatorController and AnimatorOverrideController (Unity engine):
// states with names, layers and clips; an override controller replaces clips of the controller under it.
// JSON: {"$type":"RuntimeAnimatorController","states":[{"name":"idle","clip":{clip},"layer":0,
// "next":"idle","behaviours":[{"$type":"AnimationBase"}]}]} (first state of a layer is its default;
// "next" is the state taken when the state reaches its end); {"$type":"AnimatorOverrideController",
// "controller":{"asset":"base"} or inline,"overrides":{"original clip name":{clip}}}.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object, IJsonAsset
    {
        [Serializable]
        internal sealed class State
        {
            internal string name, next;
            internal int layer;
            internal AnimationClip clip;
            internal StateMachineBehaviour[] behaviours;
        }

        State[] ownStates = new State[0];

        internal virtual State[] states { get { return ownStates; } }
        internal virtual AnimationClip ClipOf(State s) { return s.clip; }

        public virtual AnimationClip[] animationClips
        {
            get
            {
                var list = new List<AnimationClip>();
                foreach (var s in ownStates) if (s.clip != null && !list.Contains(s.clip)) list.Add(s.clip);
                return list.ToArray();
            }
        }

        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            var list = new List<State>();
            if (json["states"] is JArray arr)
                foreach (JObject s in arr)
                    list.Add(new State
                    {
                        name = (string)s["name"], next = (string)s["next"], layer = (int?)s["layer"] ?? 0,
                        clip = (AnimationClip)reader.Convert(s["clip"], typeof(AnimationClip)),
                        behaviours = (StateMachineBehaviour[])reader.Convert(s["behaviours"], typeof(StateMachineBehaviour[])) ?? new StateMachineBehaviour[0]
                    });
            ownStates = list.ToArray();
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController, IJsonAsset
    {
        RuntimeAnimatorController controller;
        readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        /// <summary>
        /// Unity's parameterless constructor is public; this stub makes it private, so scripts can
        /// build an override controller only on a controller they pass in.
        /// </summary>
        AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { this.controller = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get { return controller; } }

        /// <summary>The replacement of the controller's clip of this name (the clip itself when none).</summary>
        public AnimationClip this[string name]
        {
            get { var c = Original(name); return c == null ? null : Map(c); }
            set { var c = Original(name); if (c != null) overrides[c] = value; }
        }

        AnimationClip Original(string name)
        {
            if (controller == null) return null;
            foreach (var c in controller.animationClips) if (c.name == name) return c;
            return null;
        }
        AnimationClip Map(AnimationClip c) { return c != null && overrides.TryGetValue(c, out var o) && o != null ? o : c; }

        internal override State[] states { get { return controller != null ? controller.states : new State[0]; } }
        internal override AnimationClip ClipOf(State s) { return Map(controller?.ClipOf(s)); }

        public override AnimationClip[] animationClips
        {
            get
            {
                if (controller == null) return new AnimationClip[0];
                var clips = controller.animationClips;
                for (int i = 0; i < clips.Length; i++) clips[i] = Map(clips[i]);
                return clips;
            }
        }

        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            controller = (RuntimeAnimatorController)reader.Convert(json["controller"], typeof(RuntimeAnimatorController));
            if (json["overrides"] is JObject map)
                foreach (var p in map.Properties()) this[p.Name] = (AnimationClip)reader.Convert(p.Value, typeof(AnimationClip));
        }
    }
}
