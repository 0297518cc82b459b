namespace BraneRex.UI
{
    /// <summary>
    /// Marks a UI presenter.
    /// </summary>
    public interface IPresenter
    {
    }
}
