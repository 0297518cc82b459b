/// <summary>
/// Role animation mode; the name selects the animator override controller.
/// </summary>
public enum RoleAnimationMode
{
    Normal,
    Faceup,
    Facetrack,
    Invisible,
    CustomAnimtion,
    END
}
