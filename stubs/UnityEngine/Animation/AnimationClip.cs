// Stand-in for UnityEngine.AnimationClip (Unity engine): a placeholder clip by name, length and frame
// rate, read from asset JSON {"$type":"AnimationClip","name":"wave","length":1.5,"frameRate":30}.
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object, IJsonAsset
    {
        public float length { get; private set; }
        public float frameRate { get; private set; } = 60f;

        void IJsonAsset.ReadJson(JObject json, AssetReader reader)
        {
            length = (float?)json["length"] ?? 0f;
            frameRate = (float?)json["frameRate"] ?? 60f;
        }
    }
}
