// Stand-in for UnityEngine.Analytics (Unity engine): the switches the project turns off; plain flags.
namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static bool enabled { get; set; } = true;
        public static bool deviceStatsEnabled { get; set; } = true;
        public static bool initializeOnStartup { get; set; } = true;
        public static bool limitUserTracking { get; set; }
    }

    public static class PerformanceReporting
    {
        public static bool enabled { get; set; } = true;
    }
}
