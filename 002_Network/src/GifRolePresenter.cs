/// <summary>
/// Subclass of RolePresenter that adds no members, so it behaves exactly like its base.
/// </summary>
public class GifRolePresenter : RolePresenter {

}
