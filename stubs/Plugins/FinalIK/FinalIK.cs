// Stand-in for Final IK (RootMotion.FinalIK): the full-body biped IK and its head effector as plain
// components (no solving: bones keep their animated pose; the effector is just a transform to move).
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class FullBodyBipedIK : MonoBehaviour { }

    public class FBBIKHeadEffector : MonoBehaviour { }
}
