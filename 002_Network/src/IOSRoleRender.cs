/// <summary>
/// Renderer of the older RoleController path; RoleRenderBase does the work.
/// </summary>
public class IOSRoleRender : RoleRenderBase
{
}
