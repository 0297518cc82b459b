/*
 * Singleton that loads an AnimationClipConfigAsset from Resources on first access and looks up its
 * named animator override controllers.
 */
using UnityEngine;

public class AnimationClipConfig
{
    private AnimationClipConfig() { }
    private static volatile AnimationClipConfig _instance;
    public static AnimationClipConfig Ins
    {
        get
        {
            if (_instance == null)
            {
                lock (obj)
                {
                    if (_instance == null)
                    {
                        _instance = new AnimationClipConfig();
                        // A failed load leaves baseConfig null, which GetOverrideController checks
                        // for.
                        _instance.baseConfig = Resources.Load<AnimationClipConfigAsset>(assetConfigPath);
                    }
                }
            }

            return _instance;
        }
    }
    private static readonly object obj = new object();
    private const string assetConfigPath = "Asset/AnimationClipConfigAsset";
    private AnimationClipConfigAsset baseConfig;

    /// <summary>
    /// Scans the entries in order and uses the first whose name matches. If no name matches, or the
    /// asset or its array is missing, it returns null. With instantiate false, callers share the
    /// asset's own controller. With instantiate true, they get a new controller built on that
    /// entry's runtimeAnimatorController.
    /// </summary>
    public AnimatorOverrideController GetOverrideController(string name, bool instantiate = false)
    {
        if (baseConfig == null || baseConfig.overrideControllers == null)
        {
            return null;
        }
        for (int i = 0; i < baseConfig.overrideControllers.Length; i++)
        {
            if (baseConfig.overrideControllers[i].name == name)
            {
                if (!instantiate)
                {
                    return baseConfig.overrideControllers[i].controller;
                }
                else
                {
                    return new AnimatorOverrideController(baseConfig.overrideControllers[i].controller.runtimeAnimatorController);
                }
            }
        }
        return null;
    }
}

/// <summary>
/// Asset type loaded by AnimationClipConfig, holding named override controllers.
/// </summary>
[System.Serializable]
public class AnimationClipConfigAsset : ScriptableObject
{
    public OneAnimationOverrideCtrl[] overrideControllers;
}

/// <summary>
/// Pairs a lookup name with an override controller.
/// </summary>
[System.Serializable]
public class OneAnimationOverrideCtrl
{
    public string name;
    public AnimatorOverrideController controller;
}
