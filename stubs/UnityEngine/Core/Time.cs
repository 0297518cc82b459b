// Stand-in for UnityEngine.Time (Unity engine): simulated frame time advanced by the frame loop;
// realtimeSinceStartup is the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void NextFrame()
        {
            // deltaTime is fixed at one over targetFrameRate, or 1/60; Unity measures real frames.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            unscaledDeltaTime = 1f / fps;
            deltaTime = unscaledDeltaTime;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
            frameCount++;
        }
    }
}
