/*
 * An on-screen debug panel built with immediate-mode GUI. It can delete a GameObject by name,
 * start and stop a live recording, switch the role camera's framing, redirect or restore that
 * camera, rebuild it and reset it. It can also change the screen resolution. Start fills in the
 * recording directory and audio settings from the runtime and enlarges the buttons on phones.
 * GetRecordCamData then copies the public fields into the RecordCamData passed to LiveManager.
 */
using Live;
using NativeConnect;
using UnityEngine;

public class RecordCamDebug : MonoBehaviour {
    public int width = 480;
    public int height = 640;
    public bool recordMicrophone;
    public string recordingDirectory;
    public string recordingFilename = "test.mp4";
    public int videoFramerate = 30;
    public int audioSampleRate;
    public int audioChannelCount;
    public int videoBitrate = 5909760;
    public int videoKeyframeInterval = 3;
    public Camera cam;

    private Vector2 scrollPos;
    private string delString = "";
    private int btnWidth = 50;
    private int btnHeight = 20;
    private string resString = "";

    private void Start()
    {
        // The output folder is derived at runtime, so any value set in the Inspector is replaced.
        recordingDirectory = Application.persistentDataPath + "/Debug/";
        audioSampleRate = AudioSettings.outputSampleRate;
        // The speaker-mode enum value is used as the channel count; Mono gives 1 and Stereo gives
        // 2.
        audioChannelCount = ((int)AudioSettings.speakerMode);
        // Buttons are made larger on iOS and Android so they are big enough to tap.
        if(Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
        {
            btnWidth = 150;
            btnHeight = 100;
        }
    }

    private void OnGUI()
    {
        GUILayout.BeginHorizontal();
        delString = GUILayout.TextArea(delString, GUILayout.Height(btnHeight),GUILayout.Width(btnWidth));
        if (GUILayout.Button("DEL",GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            // GameObject.Find only finds active objects, and it returns null when nothing matches,
            // in which case nothing is deleted.
            GameObject del = GameObject.Find(delString);
            if(del != null)
            {
                // Destroy takes effect at the end of the frame, not immediately.
                Destroy(del);
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();

        if (GUILayout.Button("Start", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            // The settings are read when the button is pressed, so Inspector edits apply to the
            // next recording.
            LiveManager.Ins.StartLive(GetRecordCamData());
        }
        if (GUILayout.Button("Stop", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            LiveManager.Ins.StopLive();
        }

        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Full", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Full, false);
        }

        if (GUILayout.Button("TQHalf", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.TQHalf, false);
        }

        if (GUILayout.Button("Half", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            CameraManager.Ins.ToogleRoleCameraCloseLook(RoleCameraLookPosition.Half, false);
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("ToRT", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            CameraManager.Ins.CameraDeformToRT(RoleManager.Ins.currentRole.roleCamera.cam);
        }

        if (GUILayout.Button("Back", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            CameraManager.Ins.CameraDeformBack();
        }

        if (GUILayout.Button("newCam", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            // The replacement copies only the old camera's name, parent and local transform. Any
            // other component on the old camera object is lost when that object is destroyed.
            var oldCam = RoleManager.Ins.currentRole.roleCamera.cam;
            GameObject temp = new GameObject(oldCam.gameObject.name);
            temp.SetParent(oldCam.transform.parent);
            temp.transform.localPosition = oldCam.transform.localPosition;
            temp.transform.localRotation = oldCam.transform.localRotation;
            temp.transform.localScale = oldCam.transform.localScale;
            var camTemp = temp.AddComponent<Camera>();
            camTemp.clearFlags = CameraClearFlags.SolidColor;
            // The lens is set to a narrow 8.6 degree view, with clipping from 10 to 2300 units.
            camTemp.fieldOfView = 8.6f;
            camTemp.nearClipPlane = 10;
            camTemp.farClipPlane = 2300;
            camTemp.allowHDR = true;
            camTemp.allowMSAA = true;
            // The role's reference is switched to the new camera before the old object is
            // destroyed, so roleCamera never points at a destroyed camera.
            RoleManager.Ins.currentRole.roleCamera.cam = camTemp;
            Destroy(oldCam.gameObject);

        }

        if (GUILayout.Button("Reset", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            RoleManager.Ins.currentRole.roleCamera.ResetCamera();
        }
        GUILayout.EndHorizontal();

        GUILayout.Label(resString);

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        scrollPos = GUILayout.BeginScrollView(scrollPos);
        // Draws one button per resolution the display reports; each label reads
        // width,height,refresh rate, and the buttons are 2.5 times wider to fit that text.
        foreach (Resolution r in Screen.resolutions)
        {
            if (GUILayout.Button(string.Format("{0},{1},{2}", r.width, r.height, r.refreshRate), GUILayout.Height(btnHeight), GUILayout.Width(btnWidth * 2.5f)))
            {
                Screen.SetResolution(r.width, r.height, true, r.refreshRate);
            }
        }
        GUILayout.Space(10);
        // The labels give the long side first, but the calls set portrait sizes, for example 720
        // wide by 1280 high.
        if (GUILayout.Button("1280 720", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            Screen.SetResolution(720, 1280, true);
        }

        if (GUILayout.Button("640 360", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            Screen.SetResolution(360, 640, true);
        }

        if (GUILayout.Button("320 180", GUILayout.Height(btnHeight), GUILayout.Width(btnWidth)))
        {
            Screen.SetResolution(180, 320, true);
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        // resString is updated after the label above has been drawn, so the label shows the
        // previous pass's resolution and DPI.
        resString = string.Format("{0},{1}",Screen.currentResolution, Screen.dpi);
        GUILayout.EndHorizontal();
    }

    private RecordCamData GetRecordCamData()
    {
        RecordCamData recordCamData = new RecordCamData()
        {
            width = width,
            height = height,
            recordMicrophone = recordMicrophone,
            recordingDirectory = recordingDirectory,
            recordingFilename = recordingFilename,
            videoFramerate = videoFramerate,
            audioSampleRate = audioSampleRate,
            audioChannelCount = audioChannelCount,
            videoBitrate = videoBitrate
        };

        // The keyframe interval is set after the initializer, which has the same effect as setting
        // it inside it.
        recordCamData.videoKeyframeInterval = videoKeyframeInterval;

        return recordCamData;
    }
}
