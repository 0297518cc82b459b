// Stand-in for UnityEngine.SceneManagement (Unity engine): the one scene the player builds in code
// and the sceneLoaded event.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>Root objects of the scene, in creation order.</summary>
        internal static readonly List<GameObject> roots = new List<GameObject>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Raised by the player once it has built the named scene.</summary>
        public static void RaiseSceneLoaded(string name)
        {
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}
