// Stand-in for EasyTouch (HedgehogTeam.EasyTouch): turns the player's touches (or the mouse as
// finger 0) into simple-tap and drag gestures, picking the object under the finger by raycast.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HedgehogTeam.EasyTouch
{
    public class Gesture
    {
        public int fingerIndex;
        public Vector2 position;
        public GameObject pickedObject;

        /// <summary>World point under the touch at the camera depth of position3D.</summary>
        public Vector3 GetTouchToWorldPoint(Vector3 position3D, Camera cam)
        {
            Ray ray = cam.ScreenPointToRay(position);
            Vector3 fwd = cam.transform.forward;
            float depth = Vector3.Dot(position3D - cam.transform.position, fwd);
            float along = (depth - Vector3.Dot(ray.origin - cam.transform.position, fwd)) / Vector3.Dot(ray.direction, fwd);
            return ray.origin + ray.direction * along;
        }
    }

    public class EasyTouch : MonoBehaviour
    {
        public delegate void SimpleTapHandler(Gesture gesture);
        public delegate void DragStartHandler(Gesture gesture);
        public delegate void DragHandler(Gesture gesture);
        public delegate void DragEndHandler(Gesture gesture);

        static SimpleTapHandler simpleTap;
        static DragStartHandler dragStart;
        static DragHandler drag;
        static DragEndHandler dragEnd;

        public static event SimpleTapHandler On_SimpleTap { add { Ensure(); simpleTap += value; } remove { simpleTap -= value; } }
        public static event DragStartHandler On_DragStart { add { Ensure(); dragStart += value; } remove { dragStart -= value; } }
        public static event DragHandler On_Drag { add { Ensure(); drag += value; } remove { drag -= value; } }
        public static event DragEndHandler On_DragEnd { add { Ensure(); dragEnd += value; } remove { dragEnd -= value; } }

        const float StationaryTolerance = 15f;   // pixels before a touch counts as moving
        const float LongTapTime = 1f;            // seconds; longer presses are no simple tap

        sealed class Finger
        {
            internal Vector2 start, last;
            internal float startTime;
            internal GameObject picked;
            internal bool moved, dragging;
        }

        static EasyTouch instance;
        static readonly List<Camera> cameras = new List<Camera>();
        readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();

        static void Ensure()
        {
            if (instance != null) return;
            instance = FindObjectOfType<EasyTouch>();
            if (instance != null) return;
            var go = new GameObject("EasyTouch");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<EasyTouch>();
        }

        /// <summary>Adds a camera whose view is used to pick objects.</summary>
        public static void AddCamera(Camera cam, bool guiCam)
        {
            // guiCam is ignored here, unlike EasyTouch, which stores the flag with the camera.
            if (!cameras.Contains(cam)) cameras.Add(cam);
        }

        void Awake()
        {
            if (instance == null) instance = this;
        }

        void Update()
        {
            var seen = new HashSet<int>();
            int n = Input.touchCount;
            for (int i = 0; i < n; i++)
            {
                Touch t = Input.GetTouch(i);
                seen.Add(t.fingerId);
                Step(t.fingerId, t.position, t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            }
            if (n == 0 && Input.GetMouseButton(0))
            {
                seen.Add(0);
                Step(0, Input.mousePosition, false);
            }
            foreach (var id in new List<int>(fingers.Keys))
                if (!seen.Contains(id)) Step(id, fingers[id].last, true);
        }

        void Step(int id, Vector2 pos, bool ended)
        {
            if (!fingers.TryGetValue(id, out var f))
            {
                f = new Finger { start = pos, last = pos, startTime = Time.unscaledTime, picked = Pick(pos) };
                fingers[id] = f;
            }
            if (!f.moved && Vector2.Distance(pos, f.start) > StationaryTolerance) f.moved = true;
            if (f.moved && f.picked != null)
            {
                if (!f.dragging)
                {
                    f.dragging = true;
                    dragStart?.Invoke(Make(id, pos, f.picked));
                }
                else if (pos != f.last) drag?.Invoke(Make(id, pos, f.picked));
            }
            f.last = pos;
            if (!ended) return;
            fingers.Remove(id);
            if (f.dragging) dragEnd?.Invoke(Make(id, pos, f.picked));
            else if (!f.moved && Time.unscaledTime - f.startTime < LongTapTime) simpleTap?.Invoke(Make(id, pos, Pick(pos)));
        }

        static Gesture Make(int id, Vector2 pos, GameObject picked)
        {
            return new Gesture { fingerIndex = id, position = pos, pickedObject = picked };
        }

        /// <summary>The object hit through the point by the registered cameras (Camera.main if none).</summary>
        static GameObject Pick(Vector2 pos)
        {
            cameras.RemoveAll(c => c == null);
            var list = cameras.Count > 0 ? cameras : new List<Camera> { Camera.main };
            foreach (var cam in list)
            {
                if (cam == null || !cam.isActiveAndEnabled) continue;
                RaycastHit hit;
                if (Physics.Raycast(cam.ScreenPointToRay(pos), out hit)) return hit.collider.gameObject;
            }
            return null;
        }
    }
}
