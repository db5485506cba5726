/*
 * Code-behind for the help page that forwards clicks for updates, support contacts and about
 * details to the HelpViewModel set as DataContext. Every handler first checks that DataContext is
 * a HelpViewModel and does nothing otherwise. Async view-model calls are handed to Observe instead
 * of being awaited, so each handler returns at once. Facts are reloaded both on load and whenever
 * the page is shown. IsConfirmOpen is watched so the confirm button gets focus once each time the
 * confirmation opens.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.ComponentModel;
using System.Threading.Tasks;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Help — support, updates and device info.
/// </summary>
public sealed partial class HelpView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Value written to HelpViewModel.SelectedTab by OnGoToAbout to switch to the about section.
    /// </summary>
    private const int AboutTab = 1;

    /// <summary>
    /// Last seen value of Update.IsConfirmOpen; comparing against it lets OnUpdateStateChanged act
    /// only on a false-to-true change.
    /// </summary>
    private bool confirmWasOpen;

    public HelpView() => InitializeComponent();

    /// <summary>
    /// Shares ReadFacts with OnPageShown, so facts can be requested twice when loading and showing
    /// both happen.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e) => ReadFacts();

    /// <summary>
    /// firstTime is ignored: facts are reloaded and Update.Show is called on every showing, not
    /// just the first.
    /// </summary>
    public void OnPageShown(bool firstTime)
    {
        ReadFacts();

        if (DataContext is HelpViewModel viewModel)
        {
            viewModel.Update.Show();
        }
    }

    /// <summary>
    /// Nothing is stopped or released when the page is hidden.
    /// </summary>
    public void OnPageHidden()
    {
    }

    private void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            // The task is not awaited here; Observe takes it so the click handler returns
            // immediately.
            Observe(viewModel.Update.CheckAsync());
        }
    }

    private void OnInstallUpdate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Update.OpenConfirmAsync());
        }
    }

    private void OnRemindUpdate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Update.RemindAsync());
        }
    }

    private void OnSkipUpdate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Update.SkipAsync());
        }
    }

    private void OnUpdateConfirm(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Update.ConfirmInstallAsync());
        }
    }

    private void OnUpdateCancelConfirm(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            // Synchronous call, so unlike the async actions it is not passed to Observe.
            viewModel.Update.CancelConfirm();
        }
    }

    private void OnUpdateCancelDownload(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            viewModel.Update.CancelDownload();
        }
    }

    private void OnUpdateDismiss(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            viewModel.Update.Dismiss();
        }
    }

    private void OnUpdateHideReport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Update.HideReportAsync());
        }
    }

    private void OnUpdateContactSupport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            // Contact support is handled by the page view model itself rather than by its Update
            // part.
            viewModel.ShowSupport();
        }
    }

    private void OnUpdateOpenBackups(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            viewModel.Update.OpenBackups();
        }
    }

    private void FocusConfirm() => UpdateConfirmButton.Focus();

    /// <summary>
    /// The open state is read from the view model, not from e.PropertyName, so any property change
    /// re-runs the check; it counts as closed when DataContext is not a HelpViewModel or Update is
    /// null.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        var opened = DataContext is HelpViewModel viewModel
            && viewModel.Update is { } update
            && update.IsConfirmOpen;

        // Only when it opens — not while it merely stays open.
        if (opened && !confirmWasOpen)
        {
            // Posted at Background priority rather than called directly, so focus is set after
            // pending higher-priority dispatcher work.
            Dispatcher.UIThread.Post(FocusConfirm, DispatcherPriority.Background);
        }

        // Updated on every call; for states false, true, true, false, true, focus moves twice.
        confirmWasOpen = opened;
    }

    private void OnGoToAbout(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            viewModel.SelectedTab = AboutTab;
        }
    }

    private void OnOpenHelpSite(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.OpenHelpSiteAsync());
        }
    }

    private void OnCopyHelpSite(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.CopyHelpSiteAsync());
        }
    }

    private void OnOpenEmail(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.OpenEmailAsync());
        }
    }

    private void OnOpenWhatsApp(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.OpenWhatsAppAsync());
        }
    }

    private void OnCopyEmail(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.CopyEmailAsync());
        }
    }

    private void OnCopyPhone(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.Support.CopyPhoneAsync());
        }
    }

    private void OnCopyAboutRow(object? sender, RoutedEventArgs e)
    {
        // The row comes from the sender's Tag; if the sender is not a Control whose Tag is an
        // AboutRowViewModel, nothing is copied.
        if (DataContext is HelpViewModel viewModel
            && sender is Control { Tag: AboutRowViewModel row })
        {
            Observe(viewModel.About.CopyRowAsync(row));
        }
    }

    private void OnCopyAllAboutDetails(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.About.CopyAllAsync());
        }
    }

    private void ReadFacts()
    {
        if (DataContext is HelpViewModel viewModel)
        {
            Observe(viewModel.LoadFactsAsync());
        }
    }

    /// <summary>
    /// Single route for every fire-and-forget task in this view, delegating to ViewTasks.Observe.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
