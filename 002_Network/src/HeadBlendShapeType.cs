/// <summary>
/// Head mesh part; the name is the prefix of its blend-shape names.
/// </summary>
public enum HeadBlendShapeType
{
    head,
    tooth,
    eyeL,
    eyeR
}
