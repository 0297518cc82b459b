/*
 * Holds one AssetBundle with its name and reference count; Unload keeps loaded assets, UnloadForce
 * also destroys them.
 */
using UnityEngine;

namespace BraneRex.AB
{
    public class AssetBundleData
    {
        public string name;
        public int refCount;
        public AssetBundle bundle;

        public void Unload()
        {
            bundle.Unload(false);
        }
        public void UnloadForce()
        {
            bundle.Unload(true);
            bundle = null;
        }
    }
}
