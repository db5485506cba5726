using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Setup;

/// <summary>The backup setup page for an edition without backups: a notice
/// with the data folder path and a copy button.</summary>
public sealed partial class NotBackedUpPage : UserControl
{
    /// <summary>
    /// The page takes its ViewModel by injection; a null one throws before any control is built.
    /// </summary>
    public NotBackedUpPage(NotBackedUpPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Parameterless constructor for the AXAML designer only;
    /// runtime resolves the ViewModel constructor.</summary>
    public NotBackedUpPage()
    {
        InitializeComponent();
    }

    // The page's controls hand to the ViewModel.

    private void OnCancelStartOver(object? sender, RoutedEventArgs e)
    {
        if (DataContext is NotBackedUpPageViewModel viewModel)
        {
            viewModel.CancelStartOver();
        }
    }

    /// <summary>
    /// Async void because Avalonia event handlers return void; an exception from the copy escapes
    /// to the UI thread's handler.
    /// </summary>
    private async void OnCopyFolder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is NotBackedUpPageViewModel viewModel)
        {
            await viewModel.CopyFolderAsync();
        }
    }
}

/// <summary>One numbered step on the notice - display only.</summary>
public sealed record NotBackedUpStep(string Number, string Text);

/// <summary>The not-backed-up page ViewModel - a display-only page: a
/// notice with the shop's data folder path and a copy button. No
/// settings, so Save is off.</summary>
public sealed class NotBackedUpPageViewModel : SettingsPageViewModel
{
    private readonly IClipboardWriter clipboard;
    private string copyStatus = string.Empty;

    public NotBackedUpPageViewModel(
        ILocaliser localiser,
        SetupNavigator navigator,
        string dataFolder,
        IClipboardWriter clipboard,
        StartOverPanelViewModel? startOver = null)
        : base(
            localiser,
            NavigationDestination.SetupBackup,
            SetupBackupStringKeys.LiteTitle,
            navigator)
    {
        ArgumentNullException.ThrowIfNull(dataFolder);
        ArgumentNullException.ThrowIfNull(clipboard);

        this.FolderPath = dataFolder;
        this.clipboard = clipboard;
        StartOver = startOver;

        if (startOver is not null)
        {
            // The start-over panel's dialog state lives in the panel, so its changes are relayed
            // as IsStartOverOpen for bindings on this page.
            startOver.PropertyChanged += (_, change) =>
            {
                // A null or empty property name means every property may have changed, so the
                // relay fires then too.
                if (string.IsNullOrEmpty(change.PropertyName)
                    || change.PropertyName is nameof(
                        StartOverPanelViewModel.IsDialogOpen)
                        or nameof(StartOverPanelViewModel.Dialog))
                {
                    Notify(nameof(IsStartOverOpen));
                }
            };

            // The panel's state is loaded each time the page is shown, not once at construction.
            RefreshWhenShown(() => startOver.LoadAsync());
        }

        // Called last, after FolderPath, clipboard and StartOver are set, so base setup and
        // Resolve can read them.
        Initialise();
    }

    /// <summary>The shared start-over panel. Null when the page hosts
    /// none.</summary>
    public StartOverPanelViewModel? StartOver { get; }

    /// <summary>True when the page hosts the panel and may show it.</summary>
    public bool OffersStartOver => StartOver is not null;

    /// <summary>True while the panel's own dialog is up.</summary>
    public bool IsStartOverOpen => StartOver?.IsDialogOpen ?? false;

    /// <summary>
    /// Reports the panel's dialog to the base class, so the base can treat the page as busy while
    /// that dialog is up.
    /// </summary>
    protected override bool IsDialogOpen => IsStartOverOpen;

    /// <summary>
    /// Running and restarting both count as an operation in progress; with no panel neither is
    /// true.
    /// </summary>
    protected override bool IsOperationRunning =>
        StartOver?.IsRunning is true || StartOver?.IsRestarting is true;

    protected override void EndInPageStep()
    {
        StartOver?.EndStep();
    }

    /// <summary>Closes the panel's dialog without restarting.</summary>
    public void CancelStartOver()
    {
        StartOver?.CancelDialog();
    }
    /// <summary>
    /// The page has no settings to write, so Save is never offered.
    /// </summary>
    public override bool HasSave => false;

    protected override string DisplayOnlySubtitle
    {
        get
        {
            return Localiser.Text(SetupBackupStringKeys.LiteSubtitle);
        }
    }

    /// <summary>The shop's data folder path - shown and copyable.</summary>
    public string FolderPath { get; }

    /// <summary>The confirmation after a copy, or empty before any.</summary>
    public string CopyStatus => copyStatus;

    /// <summary>True when a copy result is showing.</summary>
    public bool HasCopyStatus => copyStatus.Length > 0;

    public async Task CopyFolderAsync()
    {
        // ConfigureAwait(true) resumes on the UI thread, where the status text and its
        // notifications are set.
        var copied = await clipboard.WriteAsync(FolderPath).ConfigureAwait(true);
        // A failed write still sets a status, so HasCopyStatus is true after any copy attempt.
        copyStatus = Localiser.Text(
            copied
                ? SetupBackupStringKeys.LiteCopied
                : SetupBackupStringKeys.LiteCopyFailed);
        Notify(nameof(CopyStatus));
        Notify(nameof(HasCopyStatus));
    }

    /// <summary>
    /// Nothing to save, so the result reports all applied with a count of 0.
    /// </summary>
    protected override Task<SettingsSaveResult> SaveCoreAsync(
        CancellationToken cancellationToken)
    {
        return Task.FromResult(SettingsSaveResult.AllApplied(0));
    }

    protected override void DiscardCore()
    {
        // Nothing to discard: the page has no editable settings.
    }

    /// <summary>
    /// Runs on each language change as well as at start, so every text, the steps included, is
    /// built fresh from the localiser.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        Lead = Localiser.Text(SetupBackupStringKeys.LiteLead);
        Text = Localiser.Text(SetupBackupStringKeys.LiteText);
        CopyTitle = Localiser.Text(SetupBackupStringKeys.LiteCopyTitle);
        Steps =
        [
            new NotBackedUpStep("1", Localiser.Text(SetupBackupStringKeys.LiteStep1)),
            new NotBackedUpStep("2", Localiser.Text(SetupBackupStringKeys.LiteStep2)),
            new NotBackedUpStep("3", Localiser.Text(SetupBackupStringKeys.LiteStep3)),
        ];
        FolderName = Localiser.Text(SetupBackupStringKeys.LiteFolderName);
        CopyLabel = Localiser.Text(SetupBackupStringKeys.LiteCopyButton);
        WantTitle = Localiser.Text(SetupBackupStringKeys.LiteWantTitle);
        WantText = Localiser.Text(SetupBackupStringKeys.LiteWantText);
        Note = Localiser.Text(SetupBackupStringKeys.LiteNote);
        // The support number is grouped before it goes into the localised text's "number" slot.
        Contact = Localiser.Text(
            SetupBackupStringKeys.LiteContact,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = TelmeZoSupport.Grouped("+15550100100"),
            });
    }

    // --- Read-only display ---

    /// <summary>No save-time settings - the page displays.</summary>
    public static readonly IReadOnlyList<SettingSpec> Specs =
    [
        new SettingSpec(
            "backup.lite.notice",
            SetupBackupStringKeys.LiteTitle,
            SetupBackupStringKeys.LiteSubtitle),
    ];

    public string Lead { get; private set; } = string.Empty;

    public string Text { get; private set; } = string.Empty;

    public string CopyTitle { get; private set; } = string.Empty;

    public IReadOnlyList<NotBackedUpStep> Steps { get; private set; } = [];

    public string FolderName { get; private set; } = string.Empty;

    public string CopyLabel { get; private set; } = string.Empty;

    public string WantTitle { get; private set; } = string.Empty;

    public string WantText { get; private set; } = string.Empty;

    public string Contact { get; private set; } = string.Empty;

    public string Note { get; private set; } = string.Empty;
}
