// Stand-in for UnityEngine.UI Selectable, Button, Toggle and the layout groups (Unity UI): a click
// (pointer click event) invokes Button.onClick or flips Toggle.isOn; layout groups don't lay out.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Takes pointer down/up, so they don't reach handlers above it.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        [NonSerialized] ButtonClickedEvent clicked;
        public ButtonClickedEvent onClick { get { return clicked ?? (clicked = new ButtonClickedEvent()); } }

        public virtual void OnPointerClick(PointerEventData eventData) { onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public bool isOn { get; set; } = true;

        public virtual void OnPointerClick(PointerEventData eventData) { isOn = !isOn; }
    }

    public abstract class LayoutGroup : UIBehaviour { }
    public class VerticalLayoutGroup : LayoutGroup { }
}
