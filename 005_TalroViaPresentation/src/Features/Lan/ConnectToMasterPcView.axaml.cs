/*
 * Code-behind that connects the page's buttons and keys to its view model and moves keyboard focus
 * as the page changes. Button handlers start the model's async connect and look operations through
 * ViewTasks.ObserveAndRethrow. When Face changes, focus goes to the sign-in button once connected
 * and to the code box otherwise. Focus moves are posted at Loaded priority so the newly shown
 * controls are laid out first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Views;
using System.ComponentModel;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// Shows the connect-to-a-Master-PC steps on the standard set-up page.
/// </summary>
[EditionFeature(Feature.Lan)]
public sealed partial class ConnectToMasterPcView : UserControl
{
    /// <summary>
    /// Any DataContext other than this view model makes the cast throw.
    /// </summary>
    private ConnectToMasterPcViewModel Model => (ConnectToMasterPcViewModel)DataContext!;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConnectToMasterPcViewModel.Face))
        {
            return;
        }

        var target = Model.IsConnected ? "SignInButton" : "CodeBox";

        Dispatcher.UIThread.Post(() =>
        {
            var control = this.FindControl<Control>(target);
            // The posted focus move does nothing if the current face has no visible target
            // control.
            if (control is null || !control.IsEffectivelyVisible)
            {
                return;
            }

            control.Focus(NavigationMethod.Directional);

            if (control is TextBox box)
            {
                box.CaretIndex = box.Text?.Length ?? 0;
                box.SelectAll();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnMastersPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Enter is marked handled only when PressPrimary reports that it acted, so otherwise
            // it keeps routing.
            e.Handled = this.FindControl<SetupPage>("ChoosePage")!.PressPrimary();
        }
    }

    private void OnConnect(object? sender, RoutedEventArgs e) => ViewTasks.ObserveAndRethrow(Model.ConnectAsync());

    private void OnLook(object? sender, RoutedEventArgs e) => ViewTasks.ObserveAndRethrow(Model.LookAsync());

    private void OnBack(object? sender, RoutedEventArgs e) => Model.GoBack();

    private void OnSignIn(object? sender, RoutedEventArgs e) => Model.SignIn();

    private void OnLoaded(object? sender, RoutedEventArgs e) => Dispatcher.UIThread.Post(FocusOpening, DispatcherPriority.Loaded);
}
