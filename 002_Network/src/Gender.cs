/// <summary>
/// Gender sent to the avatar server as its int value (Male = 0).
/// </summary>
public enum Gender
{
    Male,
    Female
}
