/// <summary>
/// Renderer for the host's iOS Nama tracker: the Unity renderer's maps and head/eye handling.
/// </summary>
public class iOSRoleRenderer : UnityRoleRenderer
{
}
