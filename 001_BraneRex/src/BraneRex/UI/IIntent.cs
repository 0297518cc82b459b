namespace BraneRex.UI
{
    /// <summary>
    /// Marks the data passed to a UI presenter.
    /// </summary>
    public interface IIntent
    {
    }
}
