namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Controls;

/// <summary>
/// Content that is built the first time it is opened or laid out unseen.
/// It can be measured before it is shown, because the content is assigned
/// while IsVisible is held false.
/// </summary>
public sealed class DeferredContent : ContentControl
{
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<DeferredContent, bool>(nameof(IsOpen));

    public static readonly StyledProperty<object?> SourceProperty =
        AvaloniaProperty.Register<DeferredContent, object?>(nameof(Source));

    private bool built;

    public DeferredContent()
    {
        // Hidden from the start, so nothing is shown until opened.
        IsVisible = false;
    }

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Control? Child => Presenter?.Child;

    /// <summary>
    /// Builds the content and gives it a settled measure while the control
    /// is, and remains, hidden. The content lives on this control, still
    /// closed, so showing it afterwards is free.
    /// </summary>
    public void LayOutUnseen(Size area)
    {
        // Open content is already visible and laid out through the normal passes.
        if (IsOpen)
        {
            return;
        }

        if (!built)
        {
            built = true;
            Content = Source;
        }

        // Made visible only for the duration of the measure, since hidden controls are not
        // measured.
        IsVisible = true;

        try
        {
            Measure(area);
            Arrange(new Rect(area));
        }
        finally
        {
            // Restored in finally, so a throwing measure never leaves closed content showing.
            IsVisible = IsOpen;
        }
    }

    /// <summary>
    /// Styled as a plain ContentControl, so the templates for it apply here.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ContentControl);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A newly shown popup needs the content in its presenter immediately.
        if (change.Property == IsOpenProperty)
        {
            IsVisible = IsOpen;

            // Content is assigned only once, on first open, unless LayOutUnseen has already built
            // it.
            if (IsOpen && !built)
            {
                built = true;
                Content = Source;
            }

            return;
        }

        // Once built, a new source replaces the content.
        if (change.Property == SourceProperty && built)
        {
            Content = Source;
        }
    }
}
