// Stand-in-only player input for Unity UI (no Unity counterpart): clicks a UI object, raising pointer
// down, up and click like a tap on it.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class UIInput
    {
        /// <summary>Clicks the object; false when nothing takes the click.</summary>
        public static bool Click(GameObject go)
        {
            var data = new PointerEventData(EventSystem.current) { pointerPress = go };
            Raise<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            Raise<IPointerUpHandler>(go, h => h.OnPointerUp(data));
            return Raise<IPointerClickHandler>(go, h => h.OnPointerClick(data));
        }

        /// <summary>Calls the enabled handlers of the first object, from go upwards, that has any.</summary>
        static bool Raise<T>(GameObject go, Action<T> call)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                bool found = false;
                foreach (var h in t.gameObject.GetComponents<T>())
                {
                    if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                    found = true;
                    try { call(h); } catch (Exception e) { Debug.LogException(e); }
                }
                if (found) return true;
            }
            return false;
        }
    }
}
