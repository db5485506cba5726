/*
 * Code-behind for the welcome-back page. The constructor sets the view model as DataContext before
 * InitializeComponent, so bindings find it when the markup loads. Each button handler casts
 * DataContext back and calls the matching view model method.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding;

public sealed partial class WelcomeBackPageView : UserControl
{
    public WelcomeBackPageView(WelcomeBackPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnChoicesPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Handled takes PressPrimary's result, so Enter with no modifiers keeps bubbling when
            // the page does not act on it.
            e.Handled = this.FindControl<SetupPage>("Page")!.PressPrimary();
        }
    }

    private void OnContinue(object? sender, RoutedEventArgs e) => ((WelcomeBackPageViewModel)DataContext!).Continue();

    private void OnUseOtherGoogle(object? sender, RoutedEventArgs e) => ((WelcomeBackPageViewModel)DataContext!).UseDifferentAccount();

    private void OnSupportWhatsApp(object? sender, RoutedEventArgs e) => ((WelcomeBackPageViewModel)DataContext!).RequestSupportWhatsApp();

    private void OnSupportCopy(object? sender, RoutedEventArgs e) => ((WelcomeBackPageViewModel)DataContext!).RequestSupportCopy();
}
