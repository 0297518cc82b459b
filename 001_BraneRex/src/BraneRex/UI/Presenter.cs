/*
 * Base class for UI presenters: holds an Intent that subclasses set and Views read, and requires a
 * UIDestroy handler.
 */
using BraneRex.UI;

namespace BraneRex.UI
{
    public abstract class Presenter : IPresenter
    {
        View u;
        Intent __intent;

        public abstract void UIDestroy();

        public Intent _intent
        {
            get
            {
                return __intent;
            }
            protected set
            {
                __intent = value;
            }
        }
    }
}
