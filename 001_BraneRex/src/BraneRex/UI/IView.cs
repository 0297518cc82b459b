namespace BraneRex.UI
{
    /// <summary>
    /// Marks a UI view.
    /// </summary>
    public interface IView
    {
    }
}
