namespace BraneRex.NativeAPIDebug
{
    /// <summary>
    /// One logged host-to-Unity call parsed for replay.
    /// </summary>
    public interface INativeLog
    {
        bool ConvertedSuccess();
        string GetAPIName();
        string GetAPIParamData();
        double GetMillTimeStamp();
    }
}
