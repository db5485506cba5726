using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The licence lock-out screen: shown when the licence is expired or has been revoked.
/// It offers Check now, unlock by phone and WhatsApp support. Pressing Enter activates
/// the primary control; Escape on the by-phone page goes back.
/// </summary>
[EditionFeature(Feature.Licence)]
public sealed partial class LicenceLockedOutView : UserControl
{
    /// <summary>
    /// Assumes DataContext is always a LicenceLockedOutViewModel; any other value throws on the
    /// cast.
    /// </summary>
    private LicenceLockedOutViewModel Model => (LicenceLockedOutViewModel)DataContext!;

    public LicenceLockedOutView()
    {
        InitializeComponent();
        // Posted at Loaded priority so focus is set once the controls are laid out; setting it
        // directly here could target a control not yet ready.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(FocusPrimary, DispatcherPriority.Loaded);
    }

    // Observes a task whose result no caller awaits, so a fault in it is not swallowed.
    private static void Observe(System.Threading.Tasks.Task task) => ViewTasks.ObserveAndRethrow(task);

    // Enter activates the primary control; Escape leaves the by-phone page.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys with Ctrl, Alt, Shift or another modifier are left to other handlers.
        if (e.KeyModifiers != KeyModifiers.None)
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Observe(PressPrimaryAsync());
        }
        else if (e.Key == Key.Escape && Model.IsByPhone)
        {
            e.Handled = true;
            Model.Back();
            RequestFocus();
        }
    }

    /// <summary>
    /// Each page switch replaces the visible controls, so focus is re-applied after the new page
    /// has loaded.
    /// </summary>
    private void RequestFocus() => Dispatcher.UIThread.Post(FocusPrimary, DispatcherPriority.Loaded);

    // One method for Enter on either page: the first page opens the by-phone page,
    // the by-phone page submits; a refused unlock comes back here with focus restored.
    private async System.Threading.Tasks.Task PressPrimaryAsync()
    {
        if (!Model.IsByPhone)
        {
            Model.ShowByPhone();
            RequestFocus();
            return;
        }

        // A successful unlock leaves this screen, so focus is restored only when the unlock is
        // refused.
        if (await Model.SendByPhoneAsync())
            return;

        RequestFocus();
    }

    // Runs one check at a time. Non-fatal faults are observed and rethrown rather than
    // swallowed, and the in-progress state always ends so Check now is re-enabled.
    private async System.Threading.Tasks.Task CheckNowAsync()
    {
        // A false result means a check is already running, so repeated clicks start no second
        // check.
        if (!Model.TryBeginCheckNow())
            return;

        try
        {
            await Model.CheckNowAsync();
        }
        catch (Exception exception) when (!BrarivanException.IsFatal(exception))
        {
            ViewTasks.ObserveAndRethrow(exception);
        }
        finally
        {
            // Runs even when the check throws, so the in-progress state set by TryBeginCheckNow
            // always ends and Check now becomes usable again.
            Model.EndCheckInProgress();
        }
    }

    private void OnCheckNow(object? sender, RoutedEventArgs e) => Observe(CheckNowAsync());

    private void OnByPhone(object? sender, RoutedEventArgs e)
    {
        Model.ShowByPhone();
        RequestFocus();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        Model.Back();
        RequestFocus();
    }

    private void OnSubmitPhone(object? sender, RoutedEventArgs e) => Observe(PressPrimaryAsync());

    private void OnWhatsApp(object? sender, RoutedEventArgs e) => Observe(Model.OpenWhatsAppAsync());
}
