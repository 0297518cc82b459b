/// <summary>
/// Direction the role is turned to face the camera.
/// </summary>
public enum RoleCameraLookDirection
{
    Front,
    Back,
    Left,
    Right,
    FrontLeft,
    FrontRight
}
