/// <summary>
/// Where the role camera renders to.
/// </summary>
public enum RoleCameraMode
{
    NoAttachRT,
    Attach,
    AttachLiveORRecordRT,
    AttachScalableRT
}
