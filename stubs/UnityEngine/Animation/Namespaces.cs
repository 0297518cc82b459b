// Stand-in for the namespaces UnityEngine.Animations and UnityEngine.Playables (Unity engine): the
// project imports them and uses nothing from them, so each holds one empty enum named after Unity's.
namespace UnityEngine.Animations
{
    public enum Axis { }
}

namespace UnityEngine.Playables
{
    public enum PlayState { }
}
