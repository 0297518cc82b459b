using UnityEngine;
using UnityEngine.EventSystems;
namespace BraneRex.UI.UGUI
{
    /// <summary>
    /// Raises onClick when the pointer clicks the object, for UI graphics that have no Button.
    /// </summary>
    public class EventTriggerListener : MonoBehaviour, IPointerClickHandler
    {
        public DelegateE.GameObjectDelegate onClick;

        public static EventTriggerListener Get(GameObject go)
        {
            EventTriggerListener listener = go.GetComponent<EventTriggerListener>();
            if (listener == null)
            {
                listener = go.AddComponent<EventTriggerListener>();
            }
            return listener;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (onClick != null)
            {
                onClick(this.gameObject);
            }
        }
    }
}
