// Stand-in for UnityEngine.Canvas and RenderMode (Unity engine): the UI root; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        /// <summary>No canvas above this one.</summary>
        internal bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }
}
