namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

/// <summary>
/// Progress bar with a value-driven fill, label, progress text and detail.
/// </summary>
public sealed partial class DeterminateProgressBar : TemplatedControl
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, double>(
            nameof(Value),
            defaultValue: 0d,
            coerce: Coerce);

    public static readonly StyledProperty<bool> IsIndeterminateProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, bool>(nameof(IsIndeterminate));

    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, string?>(nameof(Label));

    public static readonly StyledProperty<string?> ProgressTextProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, string?>(nameof(ProgressText));

    public static readonly StyledProperty<string?> DetailProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, string?>(nameof(Detail));

    public static readonly StyledProperty<bool> IsPageWaitProperty =
        AvaloniaProperty.Register<DeterminateProgressBar, bool>(nameof(IsPageWait));

    public static readonly DirectProperty<DeterminateProgressBar, bool> ShowsLoaderProperty =
        AvaloniaProperty.RegisterDirect<DeterminateProgressBar, bool>(
            nameof(ShowsLoader),
            bar => bar.ShowsLoader);

    public static readonly DirectProperty<DeterminateProgressBar, bool> ShowsProgressTextProperty =
        AvaloniaProperty.RegisterDirect<DeterminateProgressBar, bool>(
            nameof(ShowsProgressText),
            bar => bar.ShowsProgressText);

    /// <summary>
    /// The page-wait fit works from a floor of 360 and a share of 0.7, used together with the
    /// scroller's viewport.
    /// </summary>
    private const double PageWaitFloor = 360;
    private const double PageWaitShare = 0.7;

    private bool showsLoader;
    private bool showsProgressText;
    private ScrollViewer? scroller;

    public bool IsPageWait
    {
        get => GetValue(IsPageWaitProperty);
        set => SetValue(IsPageWaitProperty, value);
    }

    public bool ShowsLoader => showsLoader;

    public bool ShowsProgressText => showsProgressText;

    // One page can hand the bar between scroller instances, so the
    // subscription moves with it rather than binding by property.
    private void Follow(ScrollViewer? next)
    {
        // Following the same scroller again would subscribe the handler twice.
        if (ReferenceEquals(scroller, next))
        {
            return;
        }

        if (scroller is not null)
        {
            // Unsubscribing from the old scroller keeps it from calling into this bar after the
            // hand-over.
            scroller.PropertyChanged -= OnScrollerPropertyChanged;
        }

        scroller = next;

        if (scroller is not null)
        {
            scroller.PropertyChanged += OnScrollerPropertyChanged;
        }

        // Refitted immediately, since the new scroller's viewport can differ from the last.
        FitPageWait();
    }

    /// <summary>
    /// A page wait takes most of the visible page: 0.7 of the scroller's viewport height, never less than 360.
    /// Any other bar, or one with no scroller to measure, sizes itself.
    /// </summary>
    private void FitPageWait()
    {
        if (!IsPageWait || scroller is null)
        {
            ClearValue(MinHeightProperty);
            return;
        }

        MinHeight = Math.Max(PageWaitFloor, scroller.Viewport.Height * PageWaitShare);
    }

    // Viewport is the only scroller value the fit depends on.
    private void OnScrollerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ScrollViewer.ViewportProperty)
        {
            FitPageWait();
        }
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsIndeterminate
    {
        get => GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? ProgressText
    {
        get => GetValue(ProgressTextProperty);
        set => SetValue(ProgressTextProperty, value);
    }

    public string? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    private static double Coerce(AvaloniaObject sender, double value)
    {
        // NaN becomes 0 and everything else is held to 0 through 1: 1.4 gives 1 and -0.2 gives 0.
        return double.IsNaN(value) ? 0d : Math.Clamp(value, 0d, 1d);
    }
}
