namespace TalroVia.Presentation.Access;

/// <summary>An access page view model with work to start once its page is shown.</summary>
public interface IAccessPageStart
{
    /// <summary>Starts the page's work; the host calls it after the page is shown.</summary>
    void Begin();
}
