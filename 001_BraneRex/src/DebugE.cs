/*
 * Wraps UnityEngine.Debug so that logging and debug drawing can be switched off with the static
 * enableDebug flag. Most methods return early when the flag is false. The exceptions are LogError
 * without a context, LogErrorFormat and LogException, which always log. LogStopwatch formats an
 * elapsed time and chooses a seconds or milliseconds unit by its size.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UDebug = UnityEngine.Debug;
public class DebugE
{
    public static bool enableDebug = true;
    public static string currentStackTrace
    {
        get
        {
            // Captures the calling thread's stack at the moment the property is read and returns
            // it as text.
            return new StackTrace().ToString();
        }
    }
    public static void Log(object message, UnityEngine.Object context)
    {
        if (!enableDebug) { return; }
        UDebug.Log(message, context);
    }

    public static void Log(object message)
    {
        if (!enableDebug) { return; }
        UDebug.Log(message);
    }
    public static void LogError(object message, UnityEngine.Object context)
    {
        if (!enableDebug) { return; }
        UDebug.LogError(message, context);
    }
    public static void LogError(object message)
    {
        UDebug.LogError(message);
    }
    public static void LogErrorFormat(string format, params object[] args)
    {
        UDebug.LogErrorFormat(format, args);
    }
    public static void LogException(Exception exception)
    {
        UDebug.LogException(exception);
    }
    public static void LogFormat(string format, params object[] args)
    {
        if (!enableDebug) { return; }
        UDebug.LogFormat(format, args);
    }
    public static void LogWarning(object message)
    {
        if (!enableDebug) { return; }
        UDebug.LogWarning(message);
    }
    public static void LogWarning(object message, UnityEngine.Object context)
    {
        if (!enableDebug) { return; }
        UDebug.LogWarning(message, context);
    }
    public static void LogWarningFormat(string format, params object[] args)
    {
        if (!enableDebug) { return; }
        UDebug.LogWarningFormat(format, args);
    }

    public static void DrawLine(Vector3 start, Vector3 end, Color color)
    {
        if (!enableDebug) { return; }
        UDebug.DrawLine(start, end, color);
    }
    public static void DrawRay(Vector3 start, Vector3 dir, Color color)
    {
        if (!enableDebug) { return; }
        UDebug.DrawRay(start, dir, color);
    }

    public static void LogStopwatch(string msg, Stopwatch stopwatch)
    {
        LogStopwatch("TIME", msg, stopwatch);
    }

    public static void LogStopwatch(string tag, string msg, Stopwatch stopwatch)
    {
        if (!enableDebug) { return; }
        var log = "";
        var timeLong = stopwatch.ElapsedMilliseconds;
        // Times above 1000 ms are shown in seconds: 2500 ms prints as 2.500 followed by the
        // seconds label. Exactly 1000 ms or less prints whole milliseconds through the same
        // format, so 350 prints as 350.000.
        if (timeLong > 1000)
        {
            log = string.Format("[时长LOG] {0} - {1}: {2:0.000}秒", tag, msg, timeLong / 1000f);
        }
        else
        {
            log = string.Format("[时长LOG] {0} - {1}: {2:0.000}毫秒", tag, msg, timeLong);
        }
        DebugE.Log(log);
    }
}
