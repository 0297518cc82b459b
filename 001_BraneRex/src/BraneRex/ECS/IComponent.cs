namespace BraneRex.ECS
{
    /// <summary>
    /// A component that can destroy itself.
    /// </summary>
    public interface IComponent
    {
        void DestoryComponent();
    }
}
