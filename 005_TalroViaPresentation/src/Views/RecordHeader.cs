/*
 * Builds a record page's header in code as a four-column grid. The first, star-sized column holds
 * a stack of text lines: back link, eyebrow, title, subtitle and status. The Auto columns hold the
 * leading content, an indeterminate busy bar and the actions panel. Styled properties hold the
 * values, and OnPropertyChanged copies each change into its child control, hiding optional lines
 * whose text is null or empty. A back click is marked handled and re-raised as the bubbling
 * BackRequested event from the header. Because Actions is the content property, children declared
 * inside the header in markup land in the actions panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using TalroVia.Presentation.Keyboard;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The head of a record page: a back link (when it has a label), an eyebrow over the title, the subtitle and a
/// status line under it, something leading before the actions (a search box) and the record's actions at the end.
/// The back link raises <see cref="BackRequested"/>; the page decides where back goes.
/// </summary>
public sealed class RecordHeader : Border
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<RecordHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<RecordHeader, string?>(nameof(Subtitle));

    public static readonly StyledProperty<string?> EyebrowProperty =
        AvaloniaProperty.Register<RecordHeader, string?>(nameof(Eyebrow));

    public static readonly StyledProperty<string?> StatusProperty =
        AvaloniaProperty.Register<RecordHeader, string?>(nameof(Status));

    public static readonly StyledProperty<string?> BackLabelProperty =
        AvaloniaProperty.Register<RecordHeader, string?>(nameof(BackLabel));

    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<RecordHeader, bool>(nameof(IsBusy));

    public static readonly StyledProperty<PageKeys?> PageKeysProperty =
        AvaloniaProperty.Register<RecordHeader, PageKeys?>(nameof(PageKeys));

    public static readonly StyledProperty<object?> LeadingProperty =
        AvaloniaProperty.Register<RecordHeader, object?>(nameof(Leading));

    public static readonly RoutedEvent<RoutedEventArgs> BackRequestedEvent =
        RoutedEvent.Register<RecordHeader, RoutedEventArgs>(nameof(BackRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Starts hidden, and OnPropertyChanged runs only on changes, so the back link stays hidden
    /// until BackLabel is set to non-empty text.
    /// </summary>
    private readonly Button back = new() { HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
    private readonly TextBlock eyebrow = new() { IsVisible = false };
    private readonly TextBlock title = new() { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock subtitle = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Hidden until IsBusy turns true. While shown, its fixed width of 80 plus column spacing is
    /// taken from the star column that holds the text.
    /// </summary>
    private readonly ProgressBar busy = new() { IsIndeterminate = true, Width = 80, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl leading = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Receives every child added through Actions, spaced 8 apart in order of addition.
    /// </summary>
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

    public RecordHeader()
    {
        back.Classes.Add("link");
        back.Click += (_, e) =>
        {
            // Marking the click handled stops it bubbling past the header, so ancestors hear the
            // press only as BackRequested, with the header as its source.
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(BackRequestedEvent, this));
        };
        eyebrow.Classes.Add("eyebrow");
        title.Classes.Add("page-title");
        subtitle.Classes.Add("hint");
        status.Classes.Add("hint");
        // Child order here is the top-to-bottom order. Hidden lines take no room in the stack, so
        // a header with only a title shows a single line.
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { back, eyebrow, title, subtitle, status } };
        Grid.SetColumn(leading, 1);
        Grid.SetColumn(busy, 2);
        Grid.SetColumn(actions, 3);
        // The star column gets whatever width the leading content, busy bar and actions leave, so
        // long text wraps instead of pushing the actions off. The words stack sits in column 0 by
        // default.
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 12,
            Children = { words, leading, busy, actions },
        };
    }

    /// <summary>The back link was pressed.</summary>
    public event EventHandler<RoutedEventArgs>? BackRequested
    {
        // Forwarding to the routed-event system means C# subscribers and handlers added on
        // ancestors for the bubbling event are both called.
        add => AddHandler(BackRequestedEvent, value);
        remove => RemoveHandler(BackRequestedEvent, value);
    }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

    public string? Eyebrow { get => GetValue(EyebrowProperty); set => SetValue(EyebrowProperty, value); }

    public string? Status { get => GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

    public string? BackLabel { get => GetValue(BackLabelProperty); set => SetValue(BackLabelProperty, value); }

    public bool IsBusy { get => GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

    /// <summary>The page's keys, whose hints the header may show.</summary>
    public PageKeys? PageKeys { get => GetValue(PageKeysProperty); set => SetValue(PageKeysProperty, value); }

    /// <summary>Something before the actions, such as the page's search box.</summary>
    public object? Leading { get => GetValue(LeadingProperty); set => SetValue(LeadingProperty, value); }

    /// <summary>The record's actions, at the end of the header.</summary>
    [Content]
    public Avalonia.Controls.Controls Actions => actions.Children;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call comes first so the control's own property handling still runs before the
        // children are updated.
        base.OnPropertyChanged(change);
        if (change.Property == TitleProperty)
        {
            // The title is copied but never hidden, so it keeps its row even when Title is null.
            title.Text = Title;
        }
        else if (change.Property == SubtitleProperty)
        {
            Show(subtitle, Subtitle);
        }
        else if (change.Property == EyebrowProperty)
        {
            Show(eyebrow, Eyebrow);
        }
        else if (change.Property == StatusProperty)
        {
            Show(status, Status);
        }
        else if (change.Property == BackLabelProperty)
        {
            back.Content = BackLabel;
            // Content is set even for an empty label, and only visibility depends on it: BackLabel
            // = "" hides the link, while "Back" shows it.
            back.IsVisible = !string.IsNullOrEmpty(BackLabel);
        }
        else if (change.Property == IsBusyProperty)
        {
            busy.IsVisible = IsBusy;
        }
        else if (change.Property == LeadingProperty)
        {
            leading.Content = Leading;
        }
    }

    /// <summary>
    /// Sets the text and shows the block only for non-empty text: null or "" hides it, while
    /// "Draft" shows it.
    /// </summary>
    private static void Show(TextBlock text, string? value)
    {
        text.Text = value;
        text.IsVisible = !string.IsNullOrEmpty(value);
    }
}
