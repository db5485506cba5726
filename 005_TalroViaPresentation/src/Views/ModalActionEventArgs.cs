namespace TalroVia.Presentation.Views;

using Avalonia.Interactivity;

/// <summary>
/// A named action a shell commits through its predecessor, captured before it closes.
/// </summary>
public sealed class ModalActionEventArgs : RoutedEventArgs
{
    public ModalActionEventArgs(RoutedEvent routedEvent, string? action)
        : base(routedEvent)
    {
        Action = action;
    }

    /// <summary>
    /// Null when the shell commits without naming an action.
    /// </summary>
    public string? Action { get; }
}
