/// <summary>
/// Face tracking data the host supplies per tracker type and role id.
/// </summary>
public interface IFaceTracker
{
    int GetFaceCount(FaceTrackerType trackerType, string id);
    float[] GetExpressionData(FaceTrackerType trackerType, string id);
    float[] GetHeadRotation(FaceTrackerType trackerType, string id);
    float[] GetHeadTranslation(FaceTrackerType trackerType, string id);
    float[] GetEyesRotation(FaceTrackerType trackerType, string id);
}
