using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalroVia.Presentation.Access.Finishing;

public sealed partial class FinishingPageView : UserControl
{
    public FinishingPageView(FinishingPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // The handler is never removed, so the view model keeps a reference to this view for as
        // long as it lives.
        viewModel.PropertyChanged += OnModelChanged;
    }

    /// <summary>
    /// The constructor sets DataContext before anything else, so this cast holds unless the
    /// DataContext is replaced later.
    /// </summary>
    private FinishingPageViewModel Model => (FinishingPageViewModel)DataContext!;

    /// <summary>
    /// Every task started from a button is watched here, so that a failure is never swallowed silently.
    /// </summary>
    private static void Observe(Task task) => ViewTasks.ObserveAndRethrow(task);

    /// <remarks>
    /// The swap is the page changing what it is for, not a line of copy changing under an image, and a
    /// person who has just pressed the thing this page has stopped asking for should find themselves
    /// where they put it. Only the mode, and never the countdown.
    /// </remarks>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so it is treated as
        // a possible mode change too.
        if (e.PropertyName is null or "" or nameof(FinishingPageViewModel.Mode))
        {
            // Posting at Loaded priority lets the bindings redraw the new mode before focus moves,
            // so focus lands on controls that exist.
            Dispatcher.UIThread.Post(FocusFace, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Puts focus on the first control that takes it in the face now showing, so a keyboard user
    /// lands on what the page now asks for.
    /// </summary>
    private void FocusFace()
    {
        Control? face = Model.Mode switch
        {
            FinishingPageMode.Unreachable or FinishingPageMode.Refused => TroubleFace,
            FinishingPageMode.ForeignData => ForeignFace,
            FinishingPageMode.Telephone => TelephoneFace,
            FinishingPageMode.ConfirmIdentity => ConfirmFace,
            FinishingPageMode.OnHold => OnHoldFace,
            _ => WorkingFace,
        };
        face?.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(element => element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
            ?.Focus();
    }

    /// <summary>
    /// Async handlers go through Observe instead of being discarded, so their exceptions surface;
    /// the synchronous ones need no such wrapper.
    /// </summary>
    private void OnTryNow(object? sender, RoutedEventArgs e) => Observe(Model.TryNowAsync());

    private void OnSetUpByPhone(object? sender, RoutedEventArgs e) => Model.SetUpByPhone();

    private void OnConfirmIdentity(object? sender, RoutedEventArgs e) => Model.ConfirmIdentity();

    private void OnWhatsApp(object? sender, RoutedEventArgs e) => Observe(Model.OpenWhatsAppAsync());

    private void OnCopyNumber(object? sender, RoutedEventArgs e) => Observe(Model.CopyNumberAsync());

    private void OnForeignWhatsApp(object? sender, RoutedEventArgs e) =>
        Observe(Model.Foreign.OpenWhatsAppAsync());

    private void OnForeignCopyNumber(object? sender, RoutedEventArgs e) =>
        Observe(Model.Foreign.CopyNumberAsync());
}
