/// <summary>
/// Role camera position; the name is the camera stand name.
/// </summary>
public enum RoleCameraLookPosition
{
    Full,
    Half,
    TQHalf,
    CloseFull,
    HalfForPortrait,
    FullForPortrait
}
