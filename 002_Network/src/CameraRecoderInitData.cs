/*
 * Holds the settings passed to a camera recorder. The constructor fixes the camera and output
 * size, fills in default bitrate and keyframe interval, and takes the audio format from Unity's
 * current audio output only when the microphone is recorded.
 */
using NatCorder;
using UnityEngine;

public class CameraRecoderInitData
{
    //Video Settings
    public Camera cam { get; private set; }
    public int width { get; private set; }
    public int height { get; private set; }
    //Audio Settings
    public bool recordMicrophone;
    public string recordingDirectory;
    public string recordingFilename;

    public int videoFramerate;
    public int audioSampleRate;
    public int audioChannelCount;
    public int videoBitrate;
    public int videoKeyframeInterval;
    public CameraRecoderInitData(Camera cam, int width, int height, bool recordMicrophone)
    {
        this.cam = cam;
        this.width = width;
        this.height = height;
        this.recordMicrophone = recordMicrophone;

        recordingDirectory = "";
        recordingFilename = "";

        videoBitrate = 5909760;
        videoKeyframeInterval = 3;
        audioSampleRate = recordMicrophone ? AudioSettings.outputSampleRate : 0;
        // The speaker mode enum value is cast to a channel count. Without the microphone, sample
        // rate and channel count are both 0.
        audioChannelCount = recordMicrophone ? (int)AudioSettings.speakerMode : 0;
    }
}
public class CameraRecordCallbackData
{
    public string previewFilePath;
    public string videoFilePath;
}
