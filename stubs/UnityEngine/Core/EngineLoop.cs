// Stand-in for the Unity player loop (Unity engine): runs the frames that call the scripts'
// messages, coroutines and deferred Destroy. The player (stubs/Player) and the tests
// drive it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Component> scripts = new List<Component>();
        static readonly HashSet<Component> registered = new HashSet<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly Stopwatch pace = new Stopwatch();

        /// <summary>Hooks of other engine parts, in frame order.</summary>
        internal static event Action beforeUpdate, render, beginGUI, endGUI;

        /// <summary>Sleep so that frames follow real time at Application.targetFrameRate (the player sets it; tests don't).</summary>
        public static bool realTimePacing;
        public static bool quitRequested { get; internal set; }

        internal static void Register(Component c)
        {
            if (registered.Add(c)) scripts.Add(c);
        }
        internal static void Unregister(Component c)
        {
            if (registered.Remove(c)) scripts.Remove(c);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add((obj, Time.time + delay));
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            if (realTimePacing)
            {
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = 1000.0 / fps - pace.Elapsed.TotalMilliseconds;
                if (pace.IsRunning && wait > 0) Thread.Sleep((int)wait);
                pace.Restart();
            }
            Time.NextFrame();
            var list = scripts.ToArray();
            foreach (var c in list)
            {
                if (c.destroyed || c.started || !Live(c)) continue;
                c.started = true;
                Messages.Send(c, "Start");
            }
            beforeUpdate?.Invoke();
            Call(list, "FixedUpdate");
            RunCoroutines(Coroutine.Phase.Fixed);
            Call(list, "Update");
            RunCoroutines(Coroutine.Phase.Update);
            Call(list, "LateUpdate");
            render?.Invoke();
            beginGUI?.Invoke();
            Call(scripts.ToArray(), "OnGUI");
            endGUI?.Invoke();
            RunCoroutines(Coroutine.Phase.EndOfFrame);
            foreach (var d in pendingDestroy.ToArray())
            {
                if (d.due > Time.time) continue;
                pendingDestroy.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
        }

        static bool Live(Component c)
        {
            return c.go != null && c.go.live && c.isEnabledSelf && c.awoken;
        }

        static void Call(Component[] list, string message)
        {
            foreach (var c in list)
            {
                if (c.destroyed || !c.started || !Live(c)) continue;
                var m = Messages.Find(c.GetType(), message);
                if (m != null) Messages.Invoke(c, m);
            }
        }

        static void RunCoroutines(Coroutine.Phase phase)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.Ready(phase)) c.Step();
            }
        }

        /// <summary>Runs frames until the condition holds or the simulated time runs out; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            float end = Time.time + timeoutSeconds;
            while (!condition())
            {
                if (Time.time >= end || quitRequested) return condition();
                Frame();
            }
            return true;
        }

        /// <summary>Runs frames for the given simulated time.</summary>
        public static void RunFor(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end && !quitRequested) Frame();
        }

        /// <summary>Sends an application message (OnApplicationFocus, OnApplicationPause, OnApplicationQuit) to every live script.</summary>
        public static void SendApplicationMessage(string message, params object[] args)
        {
            foreach (var c in scripts.ToArray())
            {
                if (c.destroyed || !Live(c)) continue;
                var m = Messages.Find(c.GetType(), message);
                if (m != null) Messages.Invoke(c, m, args);
            }
        }
    }
}
