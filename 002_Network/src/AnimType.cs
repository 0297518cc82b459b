/// <summary>
/// Kind of custom animation; the name, lower-cased, is the bundle folder and Animator state. The first four are the animation menus.
/// </summary>
public enum AnimType
{
    Emotion,
    Action,
    Pose,
    Expression,
    Emoji,
    TPT,
    END
}
