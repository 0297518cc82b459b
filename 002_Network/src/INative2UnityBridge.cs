/// <summary>
/// Host-to-Unity calls, one JSON string each. Longer names come before names they contain.
/// </summary>
public interface INative2UnityBridge
{
    void SetZENDALORServerMode(string json);
    void LocalGenerateRole(string json);
    void ClearGenerateRoleCache(string json);
    /// <summary>
    /// GenerateRole and LocalGenerateRole are separate entry points; InitRoleData has a constructor
    /// for NativeConnect.GenerateRoleData and another for NativeConnect.LocalGenerateRoleData.
    /// </summary>
    void GenerateRole(string json);
    void ShowRole(string json);
    void HideRole(string json);
    void HideAllRole(string json);
    void DestoryRole(string json);
    void ToogleFaceTrack(string json);
    void SaveFaceup(string json);
    void GenerateHeadPortrait(string json);
    void ApplyFaceupData(string json);
    /// <summary>
    /// Every call returns void, so getters such as GetFaceupData, GetAllACC or GetRoleData cannot
    /// hand their result back as a return value.
    /// </summary>
    void GetFaceupData(string json);
    void GetAllFaceupData(string json);
    /// <summary>
    /// The plural and singular forms are two separate calls, each with its own JSON string.
    /// </summary>
    void ApplyACCs(string json);
    void ApplyACC(string json);
    void GetAllACC(string json);
    void GetDefaultACC(string json);
    void ApplyAnimation(string json);
    void CreateAnimationGIF(string json);
    void ToogleCamPose(string json);
    void StopRecordCam(string json);
    void RecordCam(string json);
    void StartLive(string json);
    void StopLive(string json);
    void PlayVideo(string json);
    void EnableRotate(string json);
    void GetColorConfig(string json);
    void Mirror(string json);
    void RoleSave(string json);
    void GetRoleData(string json);
    void GetRoleBundle(string json);
    void ResetRoleState(string json);
    void DoAction(string json);
    void CameraShotcut(string json);
    void ApplyPet(string json);
    void StartTPT(string json);
    void ExitTPT(string json);
    void StartScalableMode(string json);
    void ExitScalableMode(string json);
    void EnableClick(string json);
    void EnableDrag(string json);
}
