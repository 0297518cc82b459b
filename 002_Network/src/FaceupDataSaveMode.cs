/// <summary>
/// How edited face-up weights are baked into the head bundle: by the local p2a library or by the server.
/// </summary>
public enum FaceupDataSaveMode
{
    WithProcess,
    WithServer
}
