/*
 * Base MonoBehaviour for UI views, bound to a Presenter through InitByPresent. It reads the
 * presenter's Intent and calls the presenter's UIDestroy when the view is destroyed.
 */
using UnityEngine;
namespace BraneRex.UI
{
    public abstract class View : MonoBehaviour, IView
    {
        protected Presenter _presenter { get; set; }
        protected Intent _intent { get { return _presenter._intent; } }
        public void InitByPresent(Presenter p)
        {
            _presenter = p;
        }
        public abstract void Init();
        public abstract void RegistButton();
        public void OnDestroy()
        {
            _presenter.UIDestroy();
        }
    }
}
