/*
 * Extension methods that look up an animation clip in an Animator's controller by name. Each
 * lookup tries an exact name match first, then falls back to the first clip whose name starts with
 * the given text. ReplaceClip wraps the current controller in a new AnimatorOverrideController,
 * maps the matched clip to the replacement and assigns the override back to the animator. GetClip
 * only reads the clip list.
 */
using UnityEngine;
public static class AniamtorE
{
    public static bool ReplaceClip(this Animator _animator, AnimationClip clip, string targetName)
    {
        if (clip == null)
        {
            return false;
        }
        // A fresh override is built on each call, over whatever controller is currently assigned,
        // and that may already be an earlier override.
        var overrideController = new AnimatorOverrideController(_animator.runtimeAnimatorController);
        var anims = overrideController.runtimeAnimatorController.animationClips;
        bool flag = false;

        //先优先匹配名字
        for (int i = 0; i < anims.Length; i++)
        {
            if (anims[i].name == targetName)
            {
                overrideController[anims[i].name] = clip;
                flag = true;
                break;
            }
        }
        // Prefix fallback: with targetName "Run" and clips "Idle" and "Run_Fast", there is no
        // exact match, so "Run_Fast" is replaced.
        if (!flag)
        {
            //优先匹配前缀
            for (int i = 0; i < anims.Length; i++)
            {
                if (anims[i].name.StartsWith(targetName))
                {
                    overrideController[anims[i].name] = clip;
                    flag = true;
                    break;
                }
            }
        }
        // When neither pass matches, the animator is left untouched and false is returned.
        if (flag)
        {
            _animator.runtimeAnimatorController = null;
            _animator.runtimeAnimatorController = overrideController;
            return true;
        }
        else
        {
            return false;
        }
    }

    public static AnimationClip GetClip(this Animator _animator, string clipName)
    {
        // Returns null when no clip matches either the exact pass or the prefix pass.
        var anims = _animator.runtimeAnimatorController.animationClips;
        if (anims == null)
        {
            return null;
        }
        bool flag = false;
        //先优先匹配名字
        for (int i = 0; i < anims.Length; i++)
        {
            if (clipName == anims[i].name)
            {
                flag = true;
                return anims[i];
            }
        }
        if (!flag)
        {
            //优先匹配前缀
            for (int i = 0; i < anims.Length; i++)
            {
                if (anims[i].name.StartsWith(clipName))
                {
                    flag = true;
                    return anims[i];
                }
            }
        }
        return null;
    }
}
