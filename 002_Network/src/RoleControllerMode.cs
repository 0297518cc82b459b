/// <summary>
/// Input mode of the editor main panel.
/// </summary>
public enum RoleControllerMode
{
    UI
}
