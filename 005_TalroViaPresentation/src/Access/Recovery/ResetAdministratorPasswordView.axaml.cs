using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Recovery;

public sealed partial class ResetAdministratorPasswordView : UserControl
{
    /// <summary>
    /// Only ever declared here; nothing in this file reads or writes it.
    /// </summary>
    private bool couldSignIn;

    /// <summary>
    /// Assumes DataContext is always a ResetAdministratorPasswordViewModel; any other context
    /// throws on cast.
    /// </summary>
    private ResetAdministratorPasswordViewModel Model => (ResetAdministratorPasswordViewModel)DataContext!;

    public ResetAdministratorPasswordView(ResetAdministratorPasswordViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // Focus starts on the sign-in button and is kept on a control whenever the page redraws,
        // so Escape and Enter always have somewhere to land.
        viewModel.PropertyChanged += KeepFocusOnCancel;
        Loaded += (_, _) => Dispatcher.UIThread.Post(KeepFocusOnAControl, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sign-in while it can be pressed, else Cancel, unless focus is already on an enabled control
    /// inside the page.
    /// </summary>
    private void KeepFocusOnAControl()
    {
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Control { IsEffectivelyEnabled: true, IsEffectivelyVisible: true } focused
            && this.IsVisualAncestorOf(focused))
        {
            return;
        }

        Control? target = GoogleButton is { IsEffectivelyEnabled: true, IsEffectivelyVisible: true } ? GoogleButton : CancelButton;
        target?.Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Skips keys a child already handled, so Escape consumed inside a control never cancels
        // the whole recovery.
        if (e.Key == Key.Escape && !e.Handled)
        {
            e.Handled = true;
            Model.Cancel();
        }
    }

    private void OnSignIn(object? sender, RoutedEventArgs e) => Observe(Model.SignInAsync());

    private void OnCancel(object? sender, RoutedEventArgs e) => Model.Cancel();

    private void OnToggleDetails(object? sender, RoutedEventArgs e) => Model.ToggleDetails();

    private void OnWhatsApp(object? sender, RoutedEventArgs e) => Observe(Model.OpenWhatsAppAsync());

    /// <summary>
    /// Sign-in and WhatsApp are fire-and-forget; routing their tasks here keeps failures from going
    /// unobserved.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task task) => ViewTasks.ObserveAndRethrow(task);

    private void KeepFocusOnCancel(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(KeepFocusOnAControl, DispatcherPriority.Loaded);
    }
}
