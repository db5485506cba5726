namespace TalroVia.Presentation.Status;

/// <summary>
/// A notifier that discards every notification, for consumers that show no alerts.
/// </summary>
public sealed class NullNotifier : INotifier
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to get this notifier.
    /// </summary>
    private NullNotifier()
    {
    }

    public static NullNotifier Instance { get; } = new();

    public void Info(string text)
    {
    }

    public void Warning(string text)
    {
    }

    public void Danger(string text)
    {
    }

    /// <summary>
    /// Unlike UiNotifier, no argument is validated, so null or empty text is accepted silently.
    /// </summary>
    public void Raise(StatusAlert alert)
    {
    }
}
