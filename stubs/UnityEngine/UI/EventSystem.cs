// Stand-in for UnityEngine.EventSystems (Unity engine): the event system, pointer event data and the
// pointer handler interfaces that UI objects implement.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler { }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public GameObject pointerPress { get; set; }
    }

    /// <summary>Plain: UI objects are clicked by path (UIInput), so no pointer is ever over the UI.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }

        public bool IsPointerOverGameObject() { return false; }
        public bool IsPointerOverGameObject(int pointerId) { return false; }
    }
}
