namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Security;
using TalroVia.Presentation.Setup;

/// <summary>The "Start over" tab of Backup &amp; restore: the panel holds the work, the page shows it.
/// Tab visibility is <see cref="OffersStartOver"/>.</summary>
public sealed partial class BackupSettingsViewModel
{
    /// <summary>The panel the tab renders, when the actor may run Start over; null otherwise.</summary>
    public StartOverPanelViewModel? StartOver => this.startOver;

    /// <summary>True when the page was built with Start over — the declared tab is dropped otherwise.</summary>
    public bool OffersStartOver => this.offersStartOver;

    /// <summary>True while the Start-over tab is the shown one.</summary>
    public bool IsStartOverTabSelected
        => this.offersStartOver && string.Equals(this.SelectedTabKey, StartOverTab, StringComparison.Ordinal);

    /// <summary>True while the Start-over dialog is open.</summary>
    public bool IsStartOverOpen => this.StartOverDialogOpen;

    /// <summary>True while any dialog on Backup &amp; restore is open.</summary>
    public bool IsAnyDialogOpen => this.confirm is not null || this.StartOverDialogOpen;

    private bool StartOverDialogOpen => this.startOver is { IsDialogOpen: true };

    private void NotifyConfirmOpen()
    {
        this.Notify(nameof(this.IsRestoreOpen));
        this.Notify(nameof(this.IsAnyDialogOpen));
    }

    /// <summary>True while the panel is running or restarting.</summary>
    private bool StartOverBusy => this.startOver is { IsRunning: true } or { IsRestarting: true };

    /// <summary>Keeps the page's dialog-open notifications in step with the Start-over panel.</summary>
    private void WatchStartOver()
    {
        if (this.startOver is not { } startOver)
        {
            return;
        }

        startOver.PropertyChanged += (_, change) =>
        {
            // A null or empty name means every property changed, so the dialog flags are
            // re-announced too.
            if (string.IsNullOrEmpty(change.PropertyName) || change.PropertyName is "IsDialogOpen" or "Dialog")
            {
                this.Notify(nameof(this.IsStartOverOpen));
                this.Notify(nameof(this.IsAnyDialogOpen));
            }
        };
    }

    /// <summary>Closes the open Start-over dialog.</summary>
    public void CancelStartOver() => this.startOver?.CancelDialog();

    /// <summary>Entering the Start-over tab loads the panel; leaving it ends the panel's step.</summary>
    protected override void OnTabSelected(string tabKey)
    {
        base.OnTabSelected(tabKey);
        this.Notify(nameof(this.IsStartOverTabSelected));
        // Entering the tab loads the panel; leaving it for any other tab ends its step.
        if (string.Equals(tabKey, StartOverTab, StringComparison.Ordinal))
        {
            this.startOver?.LoadAsync();
        }
        else
        {
            this.startOver?.EndStep();
        }
    }
}
