using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

/// <summary>Routes token editor events with a string value.</summary>
public sealed class TokenListEditorEventArgs : RoutedEventArgs
{
    /// <summary>Creates event args.</summary>
    public TokenListEditorEventArgs(RoutedEvent? routedEvent, object? source, string? value)
        : base(routedEvent, source)
    {
        // Carries the string of the row the action came from; it may be null.
        this.Value = value;
    }

    /// <summary>Value.</summary>
    public string? Value { get; }
}
