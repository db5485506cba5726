/*
 * Forwards the business-profile form's Continue and Back clicks to its view model; both handlers
 * cast DataContext, so any other DataContext type throws on click.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>The Business-profile form.</summary>
public sealed partial class BusinessProfilePageView : UserControl
{
    public BusinessProfilePageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Continue's result is not used here; a form that fails its checks stays on the page.
    /// </summary>
    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        ((BusinessProfilePageViewModel)DataContext!).Continue();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        ((BusinessProfilePageViewModel)DataContext!).GoBack();
    }
}
