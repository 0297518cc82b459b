/*
 * On-screen tool for driving NativeReceiver without a native host. A left column lists every
 * method of INative2UnityBridge. Clicking one calls the NativeReceiver method of the same name,
 * passing the text area's content as its only argument. Pasted log text is parsed line by line
 * into log entries. Auto Replay then calls each logged API in order, pausing for the real-time gap
 * between their timestamps. The first OnGUI call only finds the receiver, and each screen-size
 * change spends one frame rebuilding the layout.
 */
using BraneRex;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.IO;
using System;

public class NativeAPIDebug : MonoBehaviour
{
    protected int logsCount { get { return nativeLogs.Count; } }
    /// <summary>
    /// Index of the entry being replayed, shown 1-based in the Auto Replay label.
    /// </summary>
    protected int currentIndex { get; private set; }


    protected NativeReceiver receiver { get; private set; }

    protected MethodInfo[] methodInfos;
    protected MethodInfo[] interface_methodInfos;

    private Vector2 pos;
    private Vector2 lastScreenSize;
    private Rect rect;
    private Rect rect2;
    private bool hide;

    private void OnGUI()
    {
        if (receiver == null)
        {
            InitData();
            return;
        }
        else
        {
            // True on a frame where the layout was just rebuilt, so nothing is drawn on that
            // frame.
            if(InitGUI())
            {
                return;
            }
            GUILayout.BeginHorizontal();

            if (GUILayout.Button(string.Format("Auto Replay {0}", (logsCount == 0 ? "" : (currentIndex + 1) + "/" + logsCount))))
            {
                // Re-parses the current text before replaying so the run matches the box; the
                // panel then hides.
                InitNativeLogs(content);
                ReplayNativeLogs();
                hide = true;
            }

            if (GUILayout.Button(hide ? "Show" : "Hide"))
            {
                hide = !hide;
            }

            if (!hide)
            {
                GUILayout.BeginArea(rect2);

                var text = content;
                text = GUILayout.TextArea(content,GUILayout.Width(rect2.width),GUILayout.MinHeight(100));
                
                // Any edit re-parses the logs at once.
                if(text != content)
                {
                    InitNativeLogs(text);
                }
                content = text;
                GUILayout.EndArea();
            }
            
            GUILayout.EndHorizontal();

            if (hide)
            {
                return;
            }

            GUILayout.BeginArea(rect);

            pos = GUILayout.BeginScrollView(pos);

            for (int i = 0; i < interface_methodInfos.Length; i++)
            {
                if (GUILayout.Button(interface_methodInfos[i].Name, GUILayout.MaxWidth(rect.width - 25)))
                {
                    try
                    {
                        // Any failure is swallowed so the GUI keeps drawing. That includes a name
                        // NativeReceiver lacks, where GetMethodInfo returns null.
                        GetMethodInfo(interface_methodInfos[i].Name).Invoke(receiver, new object[] { content });
                    }
                    catch
                    {  }

                }
            }
            GUILayout.EndScrollView();

            GUILayout.EndArea();
        }
    }

    protected virtual void InitData()
    {
        if (receiver != null)
        {
            return;
        }
        receiver = GameObject.FindObjectOfType<NativeReceiver>();
        interface_methodInfos = typeof(INative2UnityBridge).GetMethods();
        methodInfos = typeof(NativeReceiver).GetMethods();
    }



    protected bool InitGUI()
    {
        // lastScreenSize starts at (0,0), so the first call always builds the layout.
        if (lastScreenSize.x == Screen.width && lastScreenSize.y == Screen.height)
        {
            return false;
        }

        lastScreenSize = new Vector2(Screen.width, Screen.height);
        // The left column is 200 px wide starting at y=20, and the text area takes the rest. On a
        // 1080x1920 screen, rect is (0,20,200,1920) and rect2 is (200,20,880,1920).
        rect = new Rect(0,20, 200, Screen.height);
        rect2 = new Rect(rect.width, rect.y, Screen.width - rect.width, Screen.height);
        return true;
    }

    protected void InitNativeLogs(string logString)
    {
        // Empty text keeps the previous log list.
        if (string.IsNullOrEmpty(logString))
        {
            return;
        }

        nativeLogs = new List<BraneRex.NativeAPIDebug.INativeLog>();

        try
        {
            StringReader strReader = new StringReader(logString);
            string line = strReader.ReadLine();

            while (line != null)
            {
                BraneRex.NativeAPIDebug.INativeLog nativeLog = null;
                // Every line is tried as an Android Studio log line; lines that fail to convert
                // are dropped.
                nativeLog = new BraneRex.NativeAPIDebug.AndroidStudioNativeLog(line);
                if (nativeLog != null && nativeLog.ConvertedSuccess())
                {
                    nativeLogs.Add(nativeLog);

                }

                line = strReader.ReadLine();
            }

            DebugE.Log("NativeLogs:" + nativeLogs.Count);
        }
        catch
        {
        }
    }


    protected void ReplayNativeLogs()
    {
        StartCoroutine(ReplayNativeLogsAsync());
    }

    IEnumerator ReplayNativeLogsAsync()
    {
        if(nativeLogs == null || nativeLogs.Count == 0)
        {

            yield break;
        }
        double currentTime = 0;
        double lastTime = nativeLogs[0].GetMillTimeStamp();

        currentIndex = 0;
        for (int i = 0; i < nativeLogs.Count; i++)
        {
            currentIndex = i;
            currentTime = nativeLogs[i].GetMillTimeStamp();

            // Converts the gap from milliseconds to seconds: stamps 1000 and 1500 give a 0.5 s
            // wait. Equal or earlier stamps fire without waiting.
            if (currentTime > lastTime)
            {
                float inv = (float)((currentTime - lastTime) / 1000);

                // A realtime wait, so the pacing ignores Time.timeScale.
                yield return new WaitForSecondsRealtime(inv);
            }

            try
            {
                GetMethodInfo(nativeLogs[i].GetAPIName()).Invoke(receiver, new object[] { nativeLogs[i].GetAPIParamData() });
            }
            catch (Exception)
            {
            }

            lastTime = currentTime;
        }

        currentIndex = 0;
        DebugE.Log("ReplayNativeLogs Done!");
    }

    MethodInfo GetMethodInfo(string name)
    {
        // Linear search: the first method with a matching name wins, and null comes back when none
        // matches.
        for (int i = 0; i < methodInfos.Length; i++)
        {
            if (name == methodInfos[i].Name)
            {
                return methodInfos[i];
            }
        }

        return null;
    }

    List<BraneRex.NativeAPIDebug.INativeLog> nativeLogs = new List<BraneRex.NativeAPIDebug.INativeLog>();
    protected string content = "";
}
