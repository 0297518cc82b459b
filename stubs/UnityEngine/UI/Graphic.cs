// Stand-in for UnityEngine.UI Graphic, MaskableGraphic, Text and RawImage (Unity UI): they hold what
// they show; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Texture mainTexture { get { return texture; } }
    }
}
