// Stand-in for UnityEngine.RectTransform (Unity engine): the UI rectangle (anchors, pivot, size);
// a root screen-space canvas's rectangle follows the screen.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 aPos, size = new Vector2(100f, 100f);

        public Vector2 anchoredPosition { get { return aPos; } set { aPos = value; } }
        public Vector2 sizeDelta { get { Driven(); return size; } set { if (!Driven()) size = value; } }

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 s = sizeDelta, p = ParentSize();
                float w = s.x + p.x * (aMax.x - aMin.x), h = s.y + p.y * (aMax.y - aMin.y);
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get { var s = sizeDelta; return new Vector2(aPos.x - s.x * piv.x, aPos.y - s.y * piv.y); }
            set
            {
                Vector2 s = sizeDelta, o = offsetMin, d = new Vector2(value.x - o.x, value.y - o.y);
                sizeDelta = new Vector2(s.x - d.x, s.y - d.y);
                aPos = new Vector2(aPos.x + d.x * (1f - piv.x), aPos.y + d.y * (1f - piv.y));
            }
        }
        public Vector2 offsetMax
        {
            get { var s = sizeDelta; return new Vector2(aPos.x + s.x * (1f - piv.x), aPos.y + s.y * (1f - piv.y)); }
            set
            {
                Vector2 s = sizeDelta, o = offsetMax, d = new Vector2(value.x - o.x, value.y - o.y);
                sizeDelta = new Vector2(s.x + d.x, s.y + d.y);
                aPos = new Vector2(aPos.x + d.x * piv.x, aPos.y + d.y * piv.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            Vector2 s = sizeDelta, p = ParentSize();
            if (axis == Axis.Horizontal) s.x = value - p.x * (aMax.x - aMin.x);
            else s.y = value - p.y * (aMax.y - aMin.y);
            sizeDelta = s;
        }

        Vector2 ParentSize()
        {
            var r = parent as RectTransform;
            if (r == null) return Vector2.zero;
            var pr = r.rect;
            return new Vector2(pr.width, pr.height);
        }

        /// <summary>A root canvas outside world space is sized by the screen (scale factor 1).</summary>
        bool Driven()
        {
            var c = go != null ? go.GetComponent<Canvas>() : null;
            if (c == null || c.renderMode == RenderMode.WorldSpace || !c.isRootCanvas) return false;
            size = new Vector2(Screen.width, Screen.height);
            return true;
        }
    }
}
