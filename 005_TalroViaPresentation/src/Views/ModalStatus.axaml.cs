namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;

/// <summary>
/// An inline waiting or outcome report for a modal to place above its content.
/// </summary>
/// <remarks>
/// Two signals ride together because one without the other lies: the brand loader says a request is
/// still in flight, the notice says what came back.
/// </remarks>
public partial class ModalStatus : UserControl
{
    public ModalStatus()
    {
        InitializeComponent();
    }

    /// <summary>
    /// True while a request is in flight, drawing the loader beside the line.
    /// </summary>
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<ModalStatus, bool>(nameof(IsBusy));

    /// <summary>
    /// The waiting or outcome line.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ModalStatus, string?>(nameof(Text));

    /// <summary>
    /// The outcome tone, ignored while busy.
    /// </summary>
    public static readonly StyledProperty<InlineNoticeTone> ToneProperty =
        AvaloniaProperty.Register<ModalStatus, InlineNoticeTone>(nameof(Tone), InlineNoticeTone.Info);

    /// <summary>
    /// Backing field for ShowsLoader; a direct property reads it through the getter registered
    /// below rather than through the styled value store.
    /// </summary>
    private bool showsLoader;

    /// <summary>
    /// Busy with a visible line to carry it, so the loader never stands alone on a silent modal.
    /// </summary>
    public static readonly DirectProperty<ModalStatus, bool> ShowsLoaderProperty =
        AvaloniaProperty.RegisterDirect<ModalStatus, bool>(
            nameof(ShowsLoader),
            status => status.ShowsLoader);

    /// <summary>
    /// Backing field for ShowsNotice; the loader panel and the notice share one grid cell, so at
    /// most one of these should be true at a time.
    /// </summary>
    private bool showsNotice;

    /// <summary>
    /// A non-empty line that is not in flight, that is, the post-request outcome.
    /// </summary>
    public static readonly DirectProperty<ModalStatus, bool> ShowsNoticeProperty =
        AvaloniaProperty.RegisterDirect<ModalStatus, bool>(
            nameof(ShowsNotice),
            status => status.ShowsNotice);

    /// <summary>
    /// Busy takes precedence over Tone: while true, the outcome tone is ignored and only the loader
    /// line applies.
    /// </summary>
    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public InlineNoticeTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// Bound by the markup to the loader panel's visibility, so the loader and the hint line appear
    /// and vanish together.
    /// </summary>
    public bool ShowsLoader => showsLoader;

    /// <summary>
    /// Bound by the markup to the InlineNotice's visibility; the notice reuses Text, so one string
    /// serves as both waiting line and outcome.
    /// </summary>
    public bool ShowsNotice => showsNotice;
}
