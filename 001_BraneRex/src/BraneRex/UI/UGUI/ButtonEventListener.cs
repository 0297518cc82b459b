/*
 * Forwards a Button's clicks to the onClick delegate, passing along the GameObject that was
 * clicked. Both Get overloads reuse a listener component that is already present, or add one if
 * none exists. The GameObject overload wires the click only when the object has a Button
 * component, while the Button overload always wires it.
 */
using UnityEngine;
using UnityEngine.UI;
namespace BraneRex.UI.UGUI
{
    public class ButtonEventListener : MonoBehaviour
    {
        public DelegateE.GameObjectDelegate onClick;
        /// <summary>
        /// The listener is added to the button's onClick only once, so calling it again does not make
        /// onClick fire more than once per click.
        /// </summary>
        public static ButtonEventListener Get(GameObject go)
        {
            ButtonEventListener listener = go.GetComponent<ButtonEventListener>();
            if (listener == null)
            {
                listener = go.AddComponent<ButtonEventListener>();
            }
            Button btn = go.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveListener(listener.OnClick);
                btn.onClick.AddListener(listener.OnClick);
            }
            return listener;
        }

        public static ButtonEventListener Get(Button btn)
        {
            ButtonEventListener listener = btn.gameObject.GetComponent<ButtonEventListener>();
            if (listener == null)
            {
                listener = btn.gameObject.AddComponent<ButtonEventListener>();
            }
            btn.onClick.RemoveListener(listener.OnClick);
            btn.onClick.AddListener(listener.OnClick);
            return listener;
        }

        /// <summary>
        /// When no handler is assigned, the click is dropped.
        /// </summary>
        void OnClick()
        {
            if (onClick != null)
            {
                onClick(this.gameObject);
            }
        }
    }
}
