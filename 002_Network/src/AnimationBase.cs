/*
 * Resets the animator's integer parameter "Animation" to 0 whenever an attached state exits.
 */
using UnityEngine;

public class AnimationBase : StateMachineBehaviour
{
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        animator.SetInteger("Animation", 0);
    }
}
