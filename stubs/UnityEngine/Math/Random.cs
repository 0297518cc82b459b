// Stand-in for UnityEngine.Random (Unity engine): the random numbers the project draws.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>An int in [minInclusive, maxExclusive); minInclusive when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}
