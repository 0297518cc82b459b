// Stand-in for UnityEngine.Camera and CameraClearFlags (Unity engine): camera settings, real projection
// math, and rendering that only clears the target to the background colour (nothing is drawn).
// Enabled cameras with a target texture render every frame; OnRenderImage goes to the camera's scripts.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> enabledCameras = new List<Camera>();
        static readonly Dictionary<Type, MethodInfo> renderImage = new Dictionary<Type, MethodInfo>();

        static Camera() { EngineLoop.render += RenderTargets; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0.02f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main { get { return enabledCameras.Find(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera")); } }

        void OnEnable() { if (!enabledCameras.Contains(this)) enabledCameras.Add(this); }
        void OnDisable() { enabledCameras.Remove(this); }

        /// <summary>The size of the target texture, else of the screen (the viewport is the whole target).</summary>
        public int pixelWidth { get { return targetTexture ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture ? targetTexture.height : Screen.height; } }

        /// <summary>Copies the other camera's settings, target texture, position and rotation.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>A ray from the camera through the screen point (origin bottom-left), starting on the near plane.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            int w = pixelWidth, h = pixelHeight;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * nearClipPlane;
            float nx = w > 0 ? pos.x / w * 2f - 1f : 0f, ny = h > 0 ? pos.y / h * 2f - 1f : 0f;
            Vector3 origin = transform.position + transform.rotation * new Vector3(nx * t * (h > 0 ? (float)w / h : 1f), ny * t, nearClipPlane);
            return new Ray(origin, origin - transform.position);
        }

        #region Rendering
        /// <summary>Clears the target to the background colour, then runs the OnRenderImage chain of the camera's scripts into it.</summary>
        public void Render()
        {
            var previous = RenderTexture.active;
            var chain = new List<MonoBehaviour>();
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled && RenderImageMethod(mb.GetType()) != null) chain.Add(mb);
            if (chain.Count == 0) Clear(targetTexture);
            else
            {
                var src = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24);
                Clear(src);
                for (int i = 0; i < chain.Count; i++)
                {
                    var dst = i == chain.Count - 1 ? targetTexture : RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24);
                    try { RenderImageMethod(chain[i].GetType()).Invoke(chain[i], new object[] { src, dst }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    RenderTexture.ReleaseTemporary(src);
                    src = dst;
                }
            }
            RenderTexture.active = previous;
        }

        void Clear(RenderTexture target)
        {
            if (target) Array.Fill(target.pixels, (Color32)backgroundColor);
        }

        static MethodInfo RenderImageMethod(Type type)
        {
            lock (renderImage)
            {
                if (renderImage.TryGetValue(type, out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
                return renderImage[type] = m;
            }
        }

        /// <summary>Frame hook: enabled cameras with a target texture render, lowest depth first.</summary>
        static void RenderTargets()
        {
            var cams = enabledCameras.FindAll(c => c && c.isActiveAndEnabled && c.targetTexture);
            cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var c in cams) if (c) c.Render();
        }
        #endregion
    }
}
