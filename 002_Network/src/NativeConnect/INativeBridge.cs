namespace NativeConnect
{
    /// <summary>
    /// The platform bridge NativeAPI calls: host calls plus face tracking data.
    /// </summary>
    public interface INativeBridge : IUnity2NativeBridge, IFaceTracker
    {
    }
}
