/*
 * Receives commands from the native host and replays them on Unity's main loop through the bridge
 * method of the same name. Each public INative2UnityBridge handler wraps its method name and JSON
 * string in a OneNativeMsgCache and enqueues it under a lock. Update drains the queue each frame;
 * each dequeued message is looked up by name in a reflection table and invoked on nativeBridge
 * with the JSON as its only argument. Create must run once to attach the component, build the
 * AndroidBridge and fill that table, or nothing is dispatched. GenerateRole also saves its first
 * JSON to the game config until ResetFirstJson rearms it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

public class NativeReceiver : MonoBehaviour, INative2UnityBridge
{

    /// <summary>
    /// 底层发送 string
    /// </summary>
    /// <param name="data"></param>
    public delegate void StringDelegate(string data);
    /// <summary>
    /// 底层发送 无参无返回值
    /// </summary>
    public delegate void VoidDelegate();
    /// <summary>
    /// 底层发送 bool
    /// </summary>
    /// <param name="data"></param>
    public delegate void BoolDelegate(bool data);
    /// <summary>
    /// 底层发送 byte[]
    /// </summary>
    /// <param name="data"></param>
    public delegate void BytesgDelegate(byte[] data);

    public static StringDelegate onEncodeForRecordDone;
    public static NativeReceiver nativeReceiver { get; private set; }
    public static NativeConnect.INativeBridge nativeBridge { get; private set; }

    /// <summary>
    /// Idempotent: a second call returns the existing receiver and ignores obj, so only the first
    /// GameObject gets the component.
    /// </summary>
    public static NativeReceiver Create(GameObject obj)
    {
        if (nativeReceiver != null)
        {
            return nativeReceiver;
        }
        nativeReceiver = obj.AddComponent<NativeReceiver>();
        MethodInfo[] methods = null;
        nativeBridge = new NativeConnect.AndroidBridge();
        // GetMethods returns the public methods, inherited ones included, and each is keyed by its
        // name. Dictionary.Add throws on a repeated key, so two public methods with the same name
        // on AndroidBridge would stop Create partway.
        methods = typeof(NativeConnect.AndroidBridge).GetMethods();
        for (int i = 0; i < methods.Length; i++)
        {
            nativeReceiver.methodInfos.Add(methods[i].Name, methods[i]);
        }
        return nativeReceiver;
    }

    /// <summary>
    /// Maps a name to the AndroidBridge method that DequeueNativeMassage invokes. Handler names in
    /// this class must match these keys exactly, because a missing key means the message is
    /// dropped.
    /// </summary>
    Dictionary<string, MethodInfo> methodInfos = new Dictionary<string, MethodInfo>();
    /// <summary>
    /// Filled by handler calls and emptied by Update; every Enqueue and Dequeue goes through
    /// locker.
    /// </summary>
    Queue<OneNativeMsgCache> massageQueue = new Queue<OneNativeMsgCache>();

    /// <summary>
    /// Static, so every receiver shares this one lock, while each receiver has its own queue.
    /// </summary>
    private static object locker = new object();

    /// <summary>
    /// One pending native call: the bridge method name and its raw JSON argument.
    /// </summary>
    private class OneNativeMsgCache
    {
        public string json;
        public string methodName;

        public OneNativeMsgCache(string methodName, string json)
        {
            this.json = json;
            this.methodName = methodName;
        }
    }

    /// <summary>
    /// Starts true and is shared statically: GenerateRole clears it and ResetFirstJson sets it
    /// again.
    /// </summary>
    static bool isFirstGenerateRoleJson = true;
    /// <summary>
    /// 用于记录是生成4cc角色还是导入json角色,只用于缓存第一次生成角色的json，其他生成角色方式会覆盖（上次选中的角色不是生成的）
    /// </summary>
    public static void ResetFirstJson()
    {
        isFirstGenerateRoleJson = true;
    }

    void EnqueueNativeMassage(OneNativeMsgCache massage)
    {
        lock (locker)
        {
            massageQueue.Enqueue(massage);

        }
    }

    /// <summary>
    /// Called from Update on the main thread. A message whose name is not in methodInfos is
    /// discarded without logging. The invoke runs inside the lock, so handlers called on other
    /// threads wait until the bridge method returns. The target must take exactly one parameter
    /// that accepts a string, or Invoke throws.
    /// </summary>
    void DequeueNativeMassage()
    {
        lock (locker)
        {
            OneNativeMsgCache once = massageQueue.Dequeue();
            if (once == null)
            {
                return;
            }
            if (!methodInfos.ContainsKey(once.methodName))
            {
                return;
            }
            DebugE.LogFormat("-->Unity: {0}: {1}", once.methodName, once.json);
            methodInfos[once.methodName].Invoke(nativeBridge, new object[] { once.json });
        }
    }


    /// <summary>
    /// Drains every queued message in one frame, in arrival order, so a burst of commands runs
    /// within the same Update.
    /// </summary>
    void Update()
    {
        while (massageQueue.Count > 0)
        {
            DequeueNativeMassage();
        }
    }

    
    /// <summary>
    /// Every handler below follows this pattern. Nothing runs here; the call is deferred to the
    /// next Update and dispatched by the name string, which must equal the bridge method's name.
    /// </summary>
    public void SetZENDALORServerMode(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("SetZENDALORServerMode", json);
        EnqueueNativeMassage(once);
    }

    /// <summary>
    /// After ResetFirstJson, the first GenerateRole stores its JSON as lastLoadRoleJson and writes
    /// the config, and a second call only enqueues. The save happens at once on the calling thread,
    /// before the queued call runs.
    /// </summary>
    public void GenerateRole(string json)
    {
        if (isFirstGenerateRoleJson)
        {
            isFirstGenerateRoleJson = false;
            GameConfig.Ins.globalDataConfig.lastLoadRoleJson = json;
            GameConfig.Ins.SaveGlobalDataConfig();
        }
        OneNativeMsgCache once = new OneNativeMsgCache("GenerateRole", json);
        EnqueueNativeMassage(once);
    }

    public void LocalGenerateRole(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("LocalGenerateRole", json);
        EnqueueNativeMassage(once);
    }

    public void ClearGenerateRoleCache(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ClearGenerateRoleCache", json);
        EnqueueNativeMassage(once);
    }

    public void ShowRole(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ShowRole", json);
        EnqueueNativeMassage(once);
    }

    public void HideRole(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("HideRole", json);
        EnqueueNativeMassage(once);
    }

    public void HideAllRole(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("HideAllRole", json);
        EnqueueNativeMassage(once);
    }

    public void DestoryRole(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("DestoryRole", json);
        EnqueueNativeMassage(once);
    }

    public void ToogleFaceTrack(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ToogleFaceTrack", json);
        EnqueueNativeMassage(once);
    }

    public void SaveFaceup(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("SaveFaceup", json);
        EnqueueNativeMassage(once);
    }
    public void GenerateHeadPortrait(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GenerateHeadPortrait", json);
        EnqueueNativeMassage(once);
    }

    public void ApplyFaceupData(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ApplyFaceupData", json);
        EnqueueNativeMassage(once);
    }


    public void GetFaceupData(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetFaceupData", json);
        EnqueueNativeMassage(once);
    }

    public void GetAllFaceupData(string json)
    {

        OneNativeMsgCache once = new OneNativeMsgCache("GetAllFaceupData", json);
        EnqueueNativeMassage(once);
    }

    public void ApplyACC(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ApplyACC", json);
        EnqueueNativeMassage(once);
    }

    public void ApplyACCs(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ApplyACCs", json);
        EnqueueNativeMassage(once);
    }

    public void GetAllACC(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetAllACC", json);
        EnqueueNativeMassage(once);
    }

    public void GetDefaultACC(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetDefaultACC", json);
        EnqueueNativeMassage(once);
    }

    public void ApplyAnimation(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ApplyAnimation", json);
        EnqueueNativeMassage(once);
    }

    public void CreateAnimationGIF(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("CreateAnimationGIF", json);
        EnqueueNativeMassage(once);
    }

    public void ToogleCamPose(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ToogleCamPose", json);
        EnqueueNativeMassage(once);
    }

    public void RecordCam(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("RecordCam", json);
        EnqueueNativeMassage(once);
    }

    public void StopRecordCam(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("StopRecordCam", json);
        EnqueueNativeMassage(once);
    }

    public void StartLive(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("StartLive", json);
        EnqueueNativeMassage(once);
    }

    public void StopLive(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("StopLive", json);
        EnqueueNativeMassage(once);
    }


    public void PlayVideo(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("PlayVideo", json);
        EnqueueNativeMassage(once);
    }

    /// <summary>
    /// The parameter is named enable but is passed on as the message's json argument like the
    /// others.
    /// </summary>
    public void EnableRotate(string enable)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("EnableRotate", enable);
        EnqueueNativeMassage(once);
    }

    public void GetColorConfig(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetColorConfig", json);
        EnqueueNativeMassage(once);
    }

    public void Mirror(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("Mirror", json);
        EnqueueNativeMassage(once);
    }

    public void RoleSave(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("RoleSave", json);
        EnqueueNativeMassage(once);
    }

    public void GetRoleData(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetRoleData", json);
        EnqueueNativeMassage(once);
    }

    public void GetRoleBundle(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("GetRoleBundle", json);
        EnqueueNativeMassage(once);
    }

    public void ResetRoleState(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ResetRoleState", json);
        EnqueueNativeMassage(once);
    }

    public void DoAction(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("DoAction", json);
        EnqueueNativeMassage(once);
    }

    public void CameraShotcut(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("CameraShotcut", json);
        EnqueueNativeMassage(once);
    }

    public void ApplyPet(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ApplyPet", json);
        EnqueueNativeMassage(once);
    }

    public void StartTPT(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("StartTPT", json);
        EnqueueNativeMassage(once);
    }

    public void ExitTPT(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ExitTPT", json);
        EnqueueNativeMassage(once);
    }

    public void StartScalableMode(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("StartScalableMode", json);
        EnqueueNativeMassage(once);
    }

    public void ExitScalableMode(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("ExitScalableMode", json);
        EnqueueNativeMassage(once);
    }
    public void EnableClick(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("EnableClick", json);
        EnqueueNativeMassage(once);
    }

    public void EnableDrag(string json)
    {
        OneNativeMsgCache once = new OneNativeMsgCache("EnableDrag", json);
        EnqueueNativeMassage(once);
    }
}
