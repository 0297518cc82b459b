/// <summary>
/// Source of face tracking data; its int value goes to the host.
/// </summary>
public enum FaceTrackerType
{
    ElnoriaOfUnity,
    ElnoriaOfAndroid,
    ElnoriaOfiOS,
    ARKit,
    Unknown,
    None
}
