using Avalonia.Controls;
using Avalonia.Threading;

namespace TalroVia.Presentation.Access;

/// <summary>The first-run welcome screen for signing in with Google. The Google button is the primary action; once signed in the owner can continue or
/// switch to a different account. The corner button runs the view model's corner action when one is offered.</summary>
public sealed partial class SignInWithGoogleView : UserControl
{
    public SignInWithGoogleView(SignInWithGoogleViewModel viewModel)
    {
        // A UserControl has no Window.Opened; focus the primary action once the view has loaded instead.
        ArgumentNullException.ThrowIfNull(viewModel);
        // The context is set before InitializeComponent so the compiled bindings resolve against
        // this view model from the start; Model relies on it never being replaced.
        DataContext = viewModel;
        InitializeComponent();
        // Posted at Loaded priority so focus moves only after layout and bindings settle;
        // FocusPrimary runs once per Loaded, which can fire again if the view is re-attached.
        Loaded += (_, _) => Dispatcher.UIThread.Post(FocusPrimary, DispatcherPriority.Loaded);
    }

    private SignInWithGoogleViewModel Model => (SignInWithGoogleViewModel)DataContext!;

    /// <summary>Focus lands on Continue once signed in, else on the Google button while it can be pressed.</summary>
    private void FocusPrimary()
    {
        Control? primary = Model.IsSignedIn ? ContinueButton : GoogleButton;
        if (primary is { IsEffectivelyEnabled: true, IsEffectivelyVisible: true })
        {
            primary.Focus();
        }
    }
    private void OnSignIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.SignIn();
    private void OnContinue(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.Continue();
    private void OnUseDifferentAccount(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.UseDifferentAccount();
    private void OnToggleDetails(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.ToggleDetails();
    private void OnPrivacy(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Observe(Model.OpenPrivacyAsync());
    private void OnTerms(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Observe(Model.OpenTermsAsync());
    private void OnCorner(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button is hidden unless HasCorner, but a click can still arrive, so the check and
        // the null-conditional call keep a missing corner action harmless.
        if (Model.HasCorner)
        {
            Model.Corner?.Invoke();
        }
    }

    /// <summary>
    /// The link handlers return void, so their tasks go to ViewTasks to be observed rather than
    /// dropped.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task task) => ViewTasks.ObserveAndRethrow(task);
}
