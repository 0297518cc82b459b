namespace BraneRex.ECS
{
    /// <summary>
    /// Marks an entity (RoleEntity).
    /// </summary>
    public interface IEntity
    {
    }
}
