// Stand-in for UnityEngine.Application, Screen, Debug, SleepTimeout, Resolution and
// RuntimePlatform (Unity engine). The player sets the paths and the platform; logs go to stderr.
using System;
using System.Collections;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
    }
    public enum UserAuthorization { WebCam = 1 }
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        public static string dataPath { get; set; }
        public static string identifier { get; set; } = "com.example.avatar";
        public static int targetFrameRate { get; set; } = -1;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(string message, string stack, LogType type)
        {
            logMessageReceived?.Invoke(message, stack, type);
        }

        /// <summary>
        /// This always grants here. Unity reports whether the user actually granted it.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) { return true; }
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { return new AsyncOperation(); }

        public static void Quit()
        {
            if (EngineLoop.quitRequested) return;
            EngineLoop.SendApplicationMessage("OnApplicationQuit");
            EngineLoop.quitRequested = true;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 720;
        public static int height { get; private set; } = 1280;
        public static float dpi { get; set; } = 320f;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
        public static void SetResolution(int w, int h, bool fullscreen) { SetResolution(w, h, fullscreen, 0); }
        /// <summary>
        /// fullscreen and preferredRefreshRate are ignored here, and the refresh rate stays 60.
        /// Unity applies them.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen, int preferredRefreshRate)
        {
            width = w;
            height = h;
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (gate)
            {
                Console.Error.WriteLine((type == LogType.Log ? "" : type + ": ") + text);
            }
            // Listeners get an empty stack trace here. Unity passes the call stack.
            Application.Log(text, "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }
}
