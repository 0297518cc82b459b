// Stand-in for UnityEngine.Projector (Unity engine): a component that is switched on and off; it projects nothing.
namespace UnityEngine
{
    public sealed class Projector : Behaviour { }
}
