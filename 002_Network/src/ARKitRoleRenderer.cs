/// <summary>
/// Renderer for the ARKit tracker: the Unity renderer's maps and head/eye handling (ARKit roles
/// start mirrored, and RoleRendererBase skips the symmetry fix for them).
/// </summary>
public class ARKitRoleRenderer : UnityRoleRenderer
{
}
