/// <summary>
/// Platform the app is built for.
/// </summary>
public enum GameRunPlatform
{
    Android
}
