/*
 * Lazily creates one GameObject carrying a CustomMono component, giving static code a
 * MonoBehaviour to run coroutines on and a way to read the screen size. The Ins getter uses
 * double-checked locking and marks the object DontDestroyOnLoad so it survives scene loads.
 */
using UnityEngine;
namespace BraneRex
{
    public class CustomMono : MonoBehaviour
    {
        private static readonly object obj = new object();
        private static volatile CustomMono _instance;
        private CustomMono() { }
        public static CustomMono Ins
        {
            get
            {
                if (null == _instance)
                {
                    lock (obj)
                    {
                        if (null == _instance)
                        {
                            var go = new GameObject("Custom Mono Runer");
                            _instance = go.AddComponent<CustomMono>();
                            GameObject.DontDestroyOnLoad(go);
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// <para>用一个MonoBehaviour来帮我们执行协程</para>
        /// <para>用.mono来访问</para>
        /// </summary>
        public CustomMono mono
        {
            get
            {
                // Returns the static instance created by Ins rather than reading this component.
                return _instance;
            }
        }
        public int screenHeight
        {
            get
            {
                return Screen.height;
            }
        }
        public int screenWidth
        {
            get
            {
                return Screen.width;
            }
        }
    }
}
