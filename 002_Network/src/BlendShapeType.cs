/// <summary>
/// Head mesh part; the value indexes BlendShapeGenerator.PART_NAME.
/// </summary>
public enum BlendShapeType
{
    Face,
    Tooth,
    EyeL,
    EyeR
}
