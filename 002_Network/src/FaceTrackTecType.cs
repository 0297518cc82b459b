/// <summary>
/// Face tracking technology of GameConfig.faceTrackTecType (no value is read by the code).
/// </summary>
public enum FaceTrackTecType
{
}
