// Stand-in for UnityEngine.Handheld (Unity engine): no video player; a full-screen movie call is logged.
namespace UnityEngine
{
    public enum FullScreenMovieControlMode { Full = 0 }
    public enum FullScreenMovieScalingMode { AspectFit = 1 }

    public static class Handheld
    {
        public static bool PlayFullScreenMovie(string path) { return PlayFullScreenMovie(path, Color.black, FullScreenMovieControlMode.Full, FullScreenMovieScalingMode.AspectFit); }
        public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode, FullScreenMovieScalingMode scalingMode)
        {
            Debug.Log("Handheld.PlayFullScreenMovie " + path);
            return true;
        }
    }
}
