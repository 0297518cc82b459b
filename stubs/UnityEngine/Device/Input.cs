// Stand-in for UnityEngine.Input, Touch, TouchPhase, KeyCode and Gyroscope (Unity engine): the
// touches, mouse and keys of the current frame (fed by InputFeed); the gyro is a still device.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum KeyCode { Escape = 27 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }
        public float updateInterval { get; set; } = 0.0167f;
        public Quaternion attitude { get { return Quaternion.identity; } }
        /// <summary>A phone held upright and still.</summary>
        public Vector3 gravity { get { return Vector3.down; } }
        public Vector3 userAcceleration { get { return Vector3.zero; } }
        public Vector3 rotationRate { get { return Vector3.zero; } }
        public Vector3 rotationRateUnbiased { get { return Vector3.zero; } }
    }

    public static class Input
    {
        static readonly Gyroscope gyroscope = new Gyroscope();
        internal static Touch[] current = new Touch[0];
        internal static Vector3 mouse;
        internal static readonly bool[] held = new bool[3], up = new bool[3];
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        /// <summary>A phone: true (the player may set it).</summary>
        public static bool touchSupported { get; set; } = true;
        public static int touchCount { get { return current.Length; } }
        public static Touch GetTouch(int index) { return current[index]; }
        public static Vector3 mousePosition { get { return mouse; } }
        public static Vector2 mouseScrollDelta { get { return Vector2.zero; } }
        public static bool GetMouseButton(int button) { return held[button]; }
        public static bool GetMouseButtonUp(int button) { return up[button]; }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static Gyroscope gyro { get { return gyroscope; } }
    }

    /// <summary>Stand-in only: the player's input, applied one step per frame before Update.</summary>
    public static class InputFeed
    {
        static readonly Queue<System.Action> steps = new Queue<System.Action>();

        static InputFeed() { EngineLoop.beforeUpdate += Step; }

        /// <summary>Touch Began, then Ended on the next frame; mirrored as mouse button 0 down/up.</summary>
        public static void Tap(Vector2 screenPoint) { Drag(screenPoint, screenPoint, 0); }

        /// <summary>Touch Began at from, Moved over the given frames to to, then Ended; mirrored as mouse button 0.</summary>
        public static void Drag(Vector2 from, Vector2 to, int frames)
        {
            lock (steps)
            {
                steps.Enqueue(() => { Set(from, Vector2.zero, TouchPhase.Began); Input.held[0] = true; });
                Vector2 last = from;
                for (int i = 1; i <= frames; i++)
                {
                    float k = (float)i / frames;
                    var p = new Vector2(from.x + (to.x - from.x) * k, from.y + (to.y - from.y) * k);
                    var delta = p - last;
                    last = p;
                    steps.Enqueue(() => Set(p, delta, delta == Vector2.zero ? TouchPhase.Stationary : TouchPhase.Moved));
                }
                steps.Enqueue(() => { Set(to, Vector2.zero, TouchPhase.Ended); Input.held[0] = false; Input.up[0] = true; });
            }
        }

        /// <summary>The key is down for one frame.</summary>
        public static void Key(KeyCode k)
        {
            lock (steps) steps.Enqueue(() => Input.keysDown.Add(k));
        }

        static void Set(Vector2 p, Vector2 delta, TouchPhase phase)
        {
            Input.current = new[] { new Touch { fingerId = 0, position = p, deltaPosition = delta, phase = phase } };
            Input.mouse = p;
        }

        static void Step()
        {
            System.Array.Clear(Input.up, 0, 3);
            Input.keysDown.Clear();
            if (Input.current.Length > 0 && Input.current[0].phase == TouchPhase.Ended) Input.current = new Touch[0];
            System.Action next = null;
            lock (steps) if (steps.Count > 0) next = steps.Dequeue();
            next?.Invoke();
        }
    }
}
