/*
 * Stores an Animator's settings in serialized fields and rebuilds an Animator from them.
 * DepartAniamtor copies the settings from the object's current Animator. BuildAnimator then
 * replaces any Animator on the object with a new one carrying those values and keeps it in
 * animator. DepartAniamtor has to run while an Animator is still present; otherwise BuildAnimator
 * applies the field values as they stand.
 */
using UnityEngine;
using UnityEngine.Animations;


public class CustomAnimator : MonoBehaviour
{
    public RuntimeAnimatorController animatorController;
    public UnityEngine.Avatar avatar;
    public bool applyRootMotion = true;
    public AnimatorUpdateMode updateMode;
    public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;

    public Animator animator;

    public void DepartAniamtor()
    {
        var animator = this.gameObject.GetComponent<Animator>();
        if (animator == null)
        {
            DebugE.LogError("CustomAnimator DepartAniamtor 为空!");
            return;
        }

        this.animatorController = animator.runtimeAnimatorController;
        this.applyRootMotion = animator.applyRootMotion;
        this.avatar = animator.avatar;
        this.updateMode = animator.updateMode;
        this.cullingMode = animator.cullingMode;
    }

    public Animator BuildAnimator()
    {
        Animator _animator = this.gameObject.GetComponent<Animator>();
        if (_animator != null)
        {
            // DestroyImmediate removes the old component now rather than at the end of the frame,
            // so it is gone before AddComponent runs.
            GameObject.DestroyImmediate(_animator);
        }
        _animator = this.gameObject.AddComponent<Animator>();

        _animator.runtimeAnimatorController = animatorController;
        _animator.applyRootMotion = applyRootMotion;
        _animator.avatar = avatar;
        _animator.updateMode = updateMode;
        _animator.cullingMode = cullingMode;


        animator = _animator;

        return _animator;
    }
}
