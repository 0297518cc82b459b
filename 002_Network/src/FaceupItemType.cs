/// <summary>
/// Control a face-up menu item shows.
/// </summary>
public enum FaceupItemType
{
    Slider,
    Color
}
