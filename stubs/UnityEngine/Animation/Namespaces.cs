// Stand-in for the namespaces UnityEngine.Animations and UnityEngine.Playables (Unity engine): the
// project imports them and uses nothing from them, so each holds one small enum of Unity's.
namespace UnityEngine.Animations
{
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
}
