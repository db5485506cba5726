using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A report frame's routed event that names the filter or chip it came from by its key.
/// </summary>
public sealed class ReportFrameKeyEventArgs : RoutedEventArgs
{
    public ReportFrameKeyEventArgs(RoutedEvent routedEvent, object? source, string key)
        : base(routedEvent, source)
    {
        Key = key;
    }

    /// <summary>The key of the filter or chip.</summary>
    public string Key { get; }
}
