/*
 * Static stopwatches time startup stages and one face-edit save. Each Start method restarts its
 * own watch. The matching Stop method halts it and logs the elapsed time with a label through
 * DebugE.LogStopwatch. Each pair must be called Start before Stop. Calling Stop on a watch that
 * was never started logs zero, and calling it on one already stopped logs the earlier reading
 * again. Every watch is static, so all callers share one reading per stage.
 */
using System.Diagnostics;
using UnityEngine;

public class InitTimeDebuger{

    public static void StartWatch_SceneLoad()
    {
        // Restart sets the elapsed time to zero and starts again, so an earlier unfinished
        // measurement is dropped.
        watch_scene_load.Restart();
    }

    public static void StopWatch_SceneLoad()
    {
        watch_scene_load.Stop();
        DebugE.LogStopwatch("场景加载", watch_scene_load);
    }

    public static void StartWatch_SceneInit()
    {
        watch_scene_init.Restart();
    }

    public static void StopWatch_SceneInit()
    {
        watch_scene_init.Stop();
        DebugE.LogStopwatch("Unity层初始化总共", watch_scene_init);
    }

    public static void StartWatch_HeadbundleCreate()
    {
        watch_headbundle_create.Restart();
    }

    public static void StopWatch_HeadbundleCreate()
    {
        watch_headbundle_create.Stop();
        DebugE.LogStopwatch("照片->HeadBundle", watch_headbundle_create);
    }

    public static void StartWatch_P2AInit()
    {
        watch_p2a_init.Restart();
    }

    public static void StopWatch_P2AInit()
    {
        watch_p2a_init.Stop();
        DebugE.LogStopwatch("P2A初始化", watch_p2a_init);
    }

    public static void StartWatch_NamaInit()
    {
        watch_nama_init.Restart();
    }

    public static void StopWatch_NamaInit()
    {
        watch_nama_init.Stop();
        DebugE.LogStopwatch("Nama初始化", watch_nama_init);
    }

	#region 角色差异部分
    public static void StartWatch_RoleLoad()
    {
    }

	public static void StopWatch_RoleLoad()
    {
    }

    public static void StartWatch_FaceupSave()
    {
		watch_faceup_save.Restart();
	}

	public static void StopWatch_FaceupSave()
    {
        watch_faceup_save.Stop();
		DebugE.LogStopwatch("捏脸保存", watch_faceup_save);
	}
	#endregion

    /// <summary>
    /// The static initializers run before any of the class's static methods, so no watch is null
    /// when a Start or Stop method runs.
    /// </summary>
    private static Stopwatch watch_scene_load = new Stopwatch();
    private static Stopwatch watch_scene_init = new Stopwatch();
    private static Stopwatch watch_headbundle_create = new Stopwatch();
    private static Stopwatch watch_nama_init = new Stopwatch();
    private static Stopwatch watch_p2a_init = new Stopwatch();
    private static Stopwatch watch_role_load = new Stopwatch();
    private static Stopwatch watch_faceup_save = new Stopwatch();
}
