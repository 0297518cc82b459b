// Stand-in for Dynamic Shadow Projector (DynamicShadowProjector): the shadow-caster target and the
// shadow texture renderer as plain components (no shadow texture is drawn).
using UnityEngine;

namespace DynamicShadowProjector
{
    public class DrawTargetObject : MonoBehaviour
    {
        /// <summary>Root of the objects drawn into the shadow texture.</summary>
        public Transform target { get; set; }
    }

    public class ShadowTextureRenderer : MonoBehaviour { }
}
