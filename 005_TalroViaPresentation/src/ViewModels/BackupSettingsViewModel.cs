/*
 * Runs the Backup & restore settings page: taking a backup, moving the backup folder, the
 * saved-backup list and the restore wizard, and it hosts the clean-up and start-over state.
 * History is read off the UI thread into prefetched, and ReloadHistory then uses that reading once
 * to rebuild the history rows, the restore choices and the headline. Choosing a restore entry
 * starts a preview read guarded by previewTicket; ResolveRestoreFacts turns the preview into
 * texts, and CanRestore gates the wizard's choose step. The confirm dialog is a single field
 * shared by the restore and clean-up flows, with confirmIsPurge telling them apart. A staged
 * restore moves the wizard to its done step and calls the restart callback.
 */
namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Backup;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Localisation;

/// <summary>Setup → Backup &amp; restore: the backup tab, the restore wizard, the history clean-up tab and
/// the start-over tab.</summary>
[EditionFeature(Feature.DailyBackups)]
public sealed partial class BackupSettingsViewModel : SettingsPageViewModel
{
    /// <summary>
    /// The tabs in their shown order; the constructor drops the clean-up and start-over tabs when
    /// they are not offered.
    /// </summary>
    public static readonly IReadOnlyList<SettingsTabSpec> TabSpecs = new[]
    {
        new SettingsTabSpec("backup", SetupBackupStringKeys.TabBackup),
        new SettingsTabSpec("restore", SetupBackupStringKeys.TabRestore),
        new SettingsTabSpec("history", SetupBackupPurgeStringKeys.TabHistory),
        new SettingsTabSpec("start_over", SetupStartOverStringKeys.Tab),
    };

    /// <summary>The searchable settings of the page, one per surface; the last one is registered only when
    /// the clean-up tab is offered.</summary>
    public static readonly IReadOnlyList<SettingSpec> Specs = new[]
    {
        new SettingSpec("backup.take", SetupBackupStringKeys.TakeLabel, SetupBackupStringKeys.TakeHint, "backup",
                        Synonyms: SetupBackupStringKeys.TakeSynonyms, Permission: Permissions.BackupManage,
                        Feature: Feature.DailyBackups, ThisComputer: false),
        new SettingSpec("backup.folder", SetupBackupStringKeys.FolderLabel, SetupBackupStringKeys.FolderHint, "backup",
                        Synonyms: SetupBackupStringKeys.FolderSynonyms, Permission: Permissions.BackupManage,
                        Feature: Feature.DailyBackups, ThisComputer: true),
        new SettingSpec("backup.schedule", SetupBackupStringKeys.ScheduleLabel, SetupBackupStringKeys.ScheduleHint, "backup",
                        Synonyms: SetupBackupStringKeys.ScheduleSynonyms, Permission: Permissions.BackupManage,
                        Feature: Feature.DailyBackups, ThisComputer: false),
        new SettingSpec("backup.history", SetupBackupStringKeys.HistoryLabel, SetupBackupStringKeys.HistoryHint, "backup",
                        Synonyms: SetupBackupStringKeys.HistorySynonyms, Permission: Permissions.BackupManage,
                        Feature: Feature.DailyBackups, ThisComputer: false),
        new SettingSpec("backup.restore", SetupBackupStringKeys.RestoreLabel, SetupBackupStringKeys.RestoreHint, "restore",
                        Synonyms: SetupBackupStringKeys.RestoreSynonyms, Permission: Permissions.BackupRestore,
                        Feature: Feature.DailyBackups, ThisComputer: false),
        new SettingSpec("backup.purge", SetupBackupPurgeStringKeys.Label, SetupBackupPurgeStringKeys.Hint, "history",
                        Synonyms: SetupBackupPurgeStringKeys.Synonyms, Permission: Permissions.DataPurge,
                        Feature: Feature.DailyBackups, ThisComputer: false),
    };

    /// <summary>The page's tab keys.</summary>
    public const string BackupTab = "backup";

    /// <summary>
    /// These keys must match the keys written out in TabSpecs and the tab names in Specs; tab
    /// checks compare them ordinally.
    /// </summary>
    public const string RestoreTab = "restore";

    public const string HistoryTab = "history";

    public const string StartOverTab = "start_over";

    /// <summary>The list shows at most the newest this-many saved backups.</summary>
    public const int HistoryDepth = 14;
    /// <summary>
    /// The restore wizard's step keys; the constructor builds the steps with them and CurrentStepIs
    /// compares them ordinally.
    /// </summary>
    private const string ChooseStep = "choose";
    private const string RestoreStep = "restore";
    private const string DoneStep = "done";
    /// <summary>
    /// 50 MiB, 52,428,800 bytes: the free space ResolveFailure asks for when no verified backup
    /// gives a size.
    /// </summary>
    private const long MinimumFreeBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Bound lists that are cleared and refilled in place, so the same instances stay bound to the
    /// view.
    /// </summary>
    private readonly ObservableCollection<BackupRowViewModel> rows = [];
    private readonly ObservableCollection<RestoreChoiceViewModel> choices = [];
    private readonly IValueFormatter formatter;
    private readonly IBackupHistoryStore history;
    private readonly TakeBackupOperation take;
    private readonly RestoreFromBackupOperation restore;
    /// <summary>
    /// Reads a restore preview for a file path; LoadPreviewAsync calls it off the UI thread.
    /// </summary>
    private readonly Func<string, RestorePreviewInfo> preview;
    /// <summary>
    /// Returns the acting user, or null; every operation call first checks for null and refuses.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Gives the backup folder now in force; it is read on each resolve and history reload.
    /// </summary>
    private readonly Func<string> folder;
    /// <summary>
    /// Checks the backup folder's drive; ReadHistory calls it off the UI thread and ResolveFailure
    /// on the UI thread.
    /// </summary>
    private readonly Func<BackupTargetProbe> probe;
    /// <summary>
    /// The live sale count, or null when unknown; ExposureText compares it with a backup's sale
    /// total.
    /// </summary>
    private readonly Func<long?> liveSales;
    private readonly ChangeBackupFolderOperation? changeFolder;
    /// <summary>
    /// A reading handed from LoadAsync to the next ReloadHistory, which clears it after use, so
    /// each reading is shown once.
    /// </summary>
    private BackupHistoryReading? prefetched;
    /// <summary>
    /// Set only while the constructor runs Initialise, so ReloadHistory uses an empty reading
    /// instead of reading the store.
    /// </summary>
    private bool skipFirstRead;
    private BackupHeadline headline;
    private string headlineLead = string.Empty;
    private string headlineText = string.Empty;
    private InlineNoticeTone headlineTone = InlineNoticeTone.Neutral;
    private string actionNotice = string.Empty;
    private bool folderOnSystemDrive;
    private string folderNotice = string.Empty;
    private InlineNoticeTone folderNoticeTone = InlineNoticeTone.Neutral;
    private bool running;
    /// <summary>
    /// The file the operator picked; ReloadHistory keeps it first in the restore list until
    /// EndInPageStep removes it.
    /// </summary>
    private RestoreChoiceViewModel? fileChoice;
    /// <summary>
    /// The restore choice in force, written directly during reloads so that no new preview read
    /// starts.
    /// </summary>
    private RestoreChoiceViewModel? selected;
    private RestorePreviewInfo? previewInfo;
    /// <summary>
    /// True while a preview read is in flight; CanRestore and the start reason wait on it.
    /// </summary>
    private bool reading;
    /// <summary>
    /// Set while the choices list is rebuilt so the SelectedChoice setter ignores what the bound
    /// list pushes during the rebuild.
    /// </summary>
    private bool reloading;
    /// <summary>
    /// Each preview read takes the next value; a read whose value is no longer current drops its
    /// result.
    /// </summary>
    private int previewTicket;
    private bool restoring;
    private string restoreStatus = string.Empty;
    /// <summary>
    /// The open confirmation dialog, restore or clean-up; null while none is open.
    /// </summary>
    private ConsequenceDialogViewModel? confirm;
    /// <summary>
    /// The chosen backup's time and preview, saved for the done step's texts after a staged
    /// restore.
    /// </summary>
    private string doneWhen = string.Empty;
    private RestorePreviewInfo? donePreview;

    // ── History clean-up tab.
    private readonly PreviewHistoryPurgeOperation? previewPurge;
    private readonly PurgeHistoryOperation? purgeHistory;
    /// <summary>
    /// The clock for the clean-up; it sets the latest pickable day and the day a count must be
    /// before.
    /// </summary>
    private readonly Func<DateOnly>? today;
    private readonly Action? afterPurge;
    /// <summary>
    /// Called after a restore is staged.
    /// </summary>
    private readonly Action? restart;
    private readonly INotifier? notifier;
    private readonly bool offersPurge;
    private DateOnly? keepFrom;
    /// <summary>
    /// The day the stored count was taken for; the count only counts while this equals keepFrom.
    /// </summary>
    private DateOnly? countedFor;
    private HistoryPurgePreview? counted;
    /// <summary>
    /// The sum of the selected counts; zero means nothing to delete.
    /// </summary>
    private long selectedTotal;
    private IReadOnlyList<PurgeCountRow> countRows = [];
    private bool counting;
    private bool purging;
    private string confirmPassword = string.Empty;
    /// <summary>
    /// Advanced by each count and by EndPurgeStep; see CountAsync.
    /// </summary>
    private int countTicket;
    /// <summary>
    /// The page-level clean-up notice and the message inside the clean-up dialog, kept as keys so
    /// they reword in the current language.
    /// </summary>
    private ResourceKey? purgeNoticeKey;
    private ResourceKey? dialogMessageKey;
    /// <summary>
    /// True while the open dialog is the clean-up one.
    /// </summary>
    private bool confirmIsPurge;
    private PurgeDone? purgeDone;

    // ── Start over tab.
    private readonly bool offersStartOver;
    /// <summary>
    /// Null unless Start over is offered, so every use of it goes through a null check.
    /// </summary>
    private readonly StartOverPanelViewModel? startOver;

    /// <summary>Backup &amp; restore. <paramref name="probe"/> reads the backup folder's drive;
    /// <paramref name="liveSales"/> counts the sales recorded here, or null when unknown.</summary>
    public BackupSettingsViewModel(
        ILocaliser localiser, SetupNavigator navigator, IValueFormatter formatter,
        IBackupHistoryStore history, TakeBackupOperation take, RestoreFromBackupOperation restore,
        Func<string, RestorePreviewInfo> preview, Func<UserActor?> actor, Func<string> folder,
        Func<BackupTargetProbe> probe, Func<long?> liveSales,
        ChangeBackupFolderOperation? changeFolder = null,
        PreviewHistoryPurgeOperation? previewPurge = null, PurgeHistoryOperation? purgeHistory = null,
        Func<DateOnly>? today = null, Func<PermissionKey, bool>? holds = null, Action? afterPurge = null,
        INotifier? notifier = null, StartOverPanelViewModel? startOver = null, Action? restart = null)
        : base(localiser, NavigationDestination.SetupBackup, SetupStringKeys.MenuBackup, navigator)
    {
        // The backup and restore dependencies are required; the clean-up, start-over,
        // folder-change, restart and notifier ones are optional.
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(take);
        ArgumentNullException.ThrowIfNull(restore);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(liveSales);
        this.formatter = formatter;
        this.history = history;
        this.take = take;
        this.restore = restore;
        this.preview = preview;
        this.actor = actor;
        this.folder = folder;
        this.probe = probe;
        this.liveSales = liveSales;
        this.changeFolder = changeFolder;
        this.previewPurge = previewPurge;
        this.purgeHistory = purgeHistory;
        this.today = today;
        this.afterPurge = afterPurge;
        this.restart = restart;
        this.notifier = notifier;
        // The clean-up tab needs both operations, a clock and the data-purge permission.
        this.offersPurge = previewPurge is not null && purgeHistory is not null && today is not null
            && holds is not null && holds(Permissions.DataPurge);
        // Start over is offered only with its panel and the factory-reset permission.
        this.offersStartOver = startOver is not null && holds is not null && holds(Permissions.DataFactoryReset);
        // A panel given without the factory-reset permission is dropped, so StartOver stays null.
        this.startOver = this.offersStartOver ? startOver : null;
        // Subscribes after startOver is set, so the watcher sees the kept panel or none.
        this.WatchStartOver();
        // Tabs the actor cannot use are dropped.
        this.DeclareTabs([.. TabSpecs.Where(tab =>
            (this.offersPurge || !string.Equals(tab.Key, HistoryTab, StringComparison.Ordinal))
            && (this.offersStartOver || !string.Equals(tab.Key, StartOverTab, StringComparison.Ordinal)))]);
        // Rows are registered by position in Specs, so reordering Specs changes which row each
        // property holds.
        this.TakeRow = this.RegisterSetting(Specs[0]);
        this.FolderRow = this.RegisterSetting(Specs[1]);
        this.ScheduleRow = this.RegisterSetting(Specs[2]);
        this.HistoryRow = this.RegisterSetting(Specs[3]);
        this.RestoreRow = this.RegisterSetting(Specs[4]);
        // The clean-up row is only registered when its tab is offered.
        this.PurgeRow = this.offersPurge ? this.RegisterSetting(Specs[5]) : null;
        this.Progress = new DeterminateProgressViewModel(localiser, formatter);
        // The choose step can go on only while CanRestore holds.
        this.Wizard = new WizardHostViewModel(localiser,
        [
            new WizardStep(ChooseStep, SetupBackupStringKeys.StepChoose, () => this.CanRestore,
                SetupBackupStringKeys.StartLabel),
            new WizardStep(RestoreStep, SetupBackupStringKeys.StepRestore, () => true, null),
            new WizardStep(DoneStep, SetupBackupStringKeys.StepDone, null, null),
        ]);
        // Each step change re-raises the step flags and CanRestore.
        this.Wizard.StepChanged += (_, _) => this.NotifyWizard();
        // The callback loads the start-over panel when its tab is the selected one, then returns
        // the history load.
        this.RefreshWhenShown(() =>
        {
            if (this.startOver is not null && string.Equals(this.SelectedTabKey, StartOverTab, StringComparison.Ordinal))
            {
                this.startOver.LoadAsync();
            }

            return this.LoadAsync();
        });

        // The first resolve reads nothing from the store; the page reads it when shown.
        this.skipFirstRead = true;
        // Initialise runs between the two writes, so its history reload uses an empty reading.
        this.Initialise();
        this.skipFirstRead = false;
    }

    public string WhereTitle { get; private set; } = string.Empty;

    public string WhenTitle { get; private set; } = string.Empty;

    public string FolderPath { get; private set; } = string.Empty;

    public string ChangeFolderLabel { get; private set; } = string.Empty;

    public string ChangeFolderTitle { get; private set; } = string.Empty;

    public string FolderWarnLead { get; private set; } = string.Empty;

    public string FolderWarnText { get; private set; } = string.Empty;

    public string ScheduleValue { get; private set; } = string.Empty;

    public string HistoryHeading { get; private set; } = string.Empty;

    /// <summary>
    /// The caption follows the list's order.
    /// </summary>
    public string HistoryCaption => this.Localiser.Text(this.historyNewestFirst ? SetupBackupStringKeys.HistoryHint : SetupBackupStringKeys.HistoryHintOldest);

    public string ColumnWhen { get; private set; } = string.Empty;

    public string ColumnSize { get; private set; } = string.Empty;

    public string HistoryEmpty { get; private set; } = string.Empty;

    public string NotEncryptedNote { get; private set; } = string.Empty;

    public string PicturesNote { get; private set; } = string.Empty;

    public string ChooseCaption { get; private set; } = string.Empty;

    public string ChooseTitle { get; private set; } = string.Empty;

    public string ChooseFileLabel { get; private set; } = string.Empty;

    public string FileDialogTitle { get; private set; } = string.Empty;

    public string FileFilterName { get; private set; } = string.Empty;

    public string ListEmpty { get; private set; } = string.Empty;

    public string StepsName { get; private set; } = string.Empty;

    public string InsideTitle { get; private set; } = string.Empty;

    public string InsideNote { get; private set; } = string.Empty;

    public string InsideTakenLabel { get; private set; } = string.Empty;

    public string InsideTakenValue { get; private set; } = string.Empty;

    public string InsideSizeLabel { get; private set; } = string.Empty;

    public string InsideSizeValue { get; private set; } = string.Empty;

    public string InsideSalesLabel { get; private set; } = string.Empty;

    public string InsideSalesValue { get; private set; } = string.Empty;

    public string InsideProductsLabel { get; private set; } = string.Empty;

    public string InsideProductsValue { get; private set; } = string.Empty;

    public string LostLead { get; private set; } = string.Empty;

    public string LostText { get; private set; } = string.Empty;

    public string LostNone { get; private set; } = string.Empty;

    public string RefusalLead { get; private set; } = string.Empty;

    public string RefusalText { get; private set; } = string.Empty;

    public string UseNewestLabel { get; private set; } = string.Empty;

    public string UseNewestHint { get; private set; } = string.Empty;

    public string OtherComputerLead { get; private set; } = string.Empty;

    public string OtherComputerText { get; private set; } = string.Empty;

    public string StartHint { get; private set; } = string.Empty;

    public string StartDisabledReason { get; private set; } = string.Empty;

    public IReadOnlyList<DoDontItem> ConfirmItems { get; private set; } = [];

    public string ConfirmListHeading { get; private set; } = string.Empty;

    public string ProgressLabel { get; private set; } = string.Empty;

    public string ProgressDetail { get; private set; } = string.Empty;

    public string DoneHeadline { get; private set; } = string.Empty;

    public string DoneMessage { get; private set; } = string.Empty;

    public IReadOnlyList<ResultTile> DoneTiles { get; private set; } = [];

    public string DoneLicence { get; private set; } = string.Empty;

    public string DoneBackLabel { get; private set; } = string.Empty;

    /// <summary>Reads the saved-backup history (and the last verified attempt) off the UI thread, then
    /// refreshes the page with it.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
        => this.LoadPageAsync(
            this.ReadHistory,
            read => { this.prefetched = read; this.Refresh(); },
            cancellationToken);

    /// <summary>Off-thread half: the recent attempts, the last verified one and the drive check.</summary>
    private BackupHistoryReading ReadHistory()
        => new([.. this.history.Recent(HistoryDepth)], this.history.LastVerified(), this.probe().OnSystemDrive);

    /// <summary>A history reading: the saved attempts and the last verified one; <paramref name="OnSystemDrive"/>
    /// is read off the UI thread with the rest.</summary>
    private sealed record BackupHistoryReading(
        IReadOnlyList<BackupRecord> Recent, BackupRecord? LastVerified, bool OnSystemDrive = false);

    /// <summary>The page's searchable setting rows.</summary>
    public SettingRowViewModel TakeRow { get; }

    public SettingRowViewModel FolderRow { get; }

    public SettingRowViewModel ScheduleRow { get; }

    public SettingRowViewModel HistoryRow { get; }

    public SettingRowViewModel RestoreRow { get; }

    /// <summary>The clean-up surface's own row; null when the page is built without it.</summary>
    public SettingRowViewModel? PurgeRow { get; }

    /// <summary>True when the clean-up tab was declared.</summary>
    public bool OffersPurge => this.offersPurge;

    /// <summary>The restore wizard: choose, restore, done.</summary>
    public WizardHostViewModel Wizard { get; }

    /// <summary>The progress bar this page fills while restoring or cleaning up history.</summary>
    public DeterminateProgressViewModel Progress { get; }

    /// <summary>
    /// The page saves nothing; each change goes through its own operation.
    /// </summary>
    public override bool HasSave => false;

    protected override string DisplayOnlySubtitle => this.Localiser.Text(SetupBackupStringKeys.PageSubtitle);

    /// <summary>
    /// A confirmation dialog or the start-over dialog both count as open.
    /// </summary>
    protected override bool IsDialogOpen => this.confirm is not null || this.StartOverDialogOpen;

    /// <summary>
    /// A backup, a restore, a clean-up or a busy start-over panel each count as running.
    /// </summary>
    protected override bool IsOperationRunning => this.running || this.restoring || this.purging || this.StartOverBusy;

    /// <summary>
    /// Leaving the page's step closes the dialog, drops any preview in flight and the picked file,
    /// clears the restore and action texts, restarts the wizard, then ends the clean-up and
    /// start-over steps.
    /// </summary>
    protected override void EndInPageStep()
    {
        this.CancelRestoreConfirm();
        // Advancing the ticket makes a pending preview read drop its result; reading is cleared
        // here because that read will no longer do it.
        this.previewTicket++;
        this.reading = false;

        if (this.fileChoice is not null)
        {
            // The file is removed with reloading set, so the selection setter ignores what the
            // bound list pushes.
            this.reloading = true;
            try
            {
                this.choices.Remove(this.fileChoice);
            }
            finally
            {
                this.reloading = false;
            }

            this.fileChoice = null;
        }

        this.selected = null;
        this.previewInfo = null;
        this.restoreStatus = string.Empty;
        this.actionNotice = string.Empty;
        this.doneWhen = string.Empty;
        this.donePreview = null;
        // The wizard goes back to its choose step.
        this.Wizard.Restart();
        this.NotifyAction();
        this.NotifyRestoreFacts();
        this.Notify(nameof(this.SelectedChoice));
        this.Notify(nameof(this.IsListEmpty));
        // The clean-up step ends last; it does nothing while a delete runs.
        this.EndPurgeStep();
        this.startOver?.EndStep();
    }

    /// <summary>The saved backups shown in the history list.</summary>
    public ObservableCollection<BackupRowViewModel> History => this.rows;

    /// <summary>True while the list is ordered newest-first.</summary>
    public bool HistoryNewestFirst => this.historyNewestFirst;

    /// <summary>True while the list is ordered oldest-first.</summary>
    public bool HistoryOldestFirst => !this.historyNewestFirst;

    /// <summary>
    /// The history list's order; the restore list is always newest first.
    /// </summary>
    private bool historyNewestFirst = true;

    /// <summary>
    /// The attempts last shown, newest first, so the order can flip without a store read.
    /// </summary>
    private IReadOnlyList<BackupRecord> shownAttempts = [];

    /// <summary>Flips the list's order over the attempts already shown — no store read.</summary>
    public void ToggleHistoryOrder()
    {
        // Only the order flips; the rows are rebuilt from shownAttempts.
        this.historyNewestFirst = !this.historyNewestFirst;
        this.ShowHistoryRows(this.shownAttempts);
        this.Notify(nameof(this.IsHistoryEmpty));
        this.Notify(nameof(this.HistoryNewestFirst));
        this.Notify(nameof(this.HistoryOldestFirst));
        this.Notify(nameof(this.HistoryCaption));
    }

    /// <summary>True when the page was given the operation that changes the backup folder.</summary>
    public bool CanChangeFolder => this.changeFolder != null;

    /// <summary>Whether the backup folder is on the system drive, as read with the history.</summary>
    public bool IsFolderOnSystemDrive => this.folderOnSystemDrive;

    /// <summary>The small notice under the folder controls; empty while there is nothing to say.</summary>
    public string FolderNotice => this.folderNotice;

    public bool HasFolderNotice => this.folderNotice.Length > 0;

    /// <summary>The tone of the folder notice.</summary>
    public InlineNoticeTone FolderNoticeTone => this.folderNoticeTone;

    /// <summary>True when no backup is listed.</summary>
    public bool IsHistoryEmpty => this.rows.Count == 0;

    /// <summary>The one outcome the headline names; <see cref="HeadlineLead"/>, <see cref="HeadlineText"/> and
    /// <see cref="HeadlineTone"/> say it in words.</summary>
    public BackupHeadline Headline => this.headline;

    public string HeadlineLead => this.headlineLead;

    public string HeadlineText => this.headlineText;

    /// <summary>Danger for a failure or no backup, warning for an unchecked backup or missing folder,
    /// positive when safe, info while running.</summary>
    public InlineNoticeTone HeadlineTone => this.headlineTone;

    /// <summary>The take-a-backup button's wording: "Try again" after a failure, otherwise the plain label.</summary>
    public string TakeLabel { get; private set; } = string.Empty;

    public string ActionNotice => this.actionNotice;

    public bool HasActionNotice => this.actionNotice.Length > 0;

    /// <summary>True while a take-a-backup operation is running.</summary>
    public bool IsRunning => this.running;

    /// <summary>
    /// Only a backup in flight blocks a new one.
    /// </summary>
    public bool CanTake => !this.running;

    // ── The restore wizard.
    public ObservableCollection<RestoreChoiceViewModel> Choices => this.choices;

    public bool IsListEmpty => this.choices.Count == 0;

    /// <summary>The backup folder — the open-a-file dialog starts here.</summary>
    public string DialogFolder => this.FolderPath;

    /// <summary>
    /// Ignored during a reload or for the same instance; otherwise the old preview and status are
    /// dropped and a new preview read starts. Setting null clears the preview and starts no read.
    /// </summary>
    public RestoreChoiceViewModel? SelectedChoice
    {
        get => this.selected;
        set
        {
            if (this.reloading || ReferenceEquals(this.selected, value))
            {
                return;
            }

            this.selected = value;
            this.restoreStatus = string.Empty;
            this.previewInfo = null;
            this.Notify(nameof(this.SelectedChoice));
            this.NotifyRestoreFacts();
            if (value is not null)
            {
                // The read is not awaited; LoadPreviewAsync turns its own read failure into an
                // unreadable-file preview.
                this.LoadPreviewAsync(value);
            }
        }
    }

    /// <summary>True when the note shows in place of the facts.</summary>
    public bool HasInsideNote => this.InsideNote.Length > 0;

    /// <summary>True when the facts show, the note no longer standing in for them.</summary>
    public bool HasInside => !this.HasInsideNote;

    /// <summary>True when the preview carries counts.</summary>
    public bool HasInsideCounts
        => this.previewInfo is { HasCounts: true };

    /// <summary>True when restoring would lose sales recorded since the backup.</summary>
    public bool HasLost
        => this.previewInfo is { IsUsable: true, SalesLost: > 0 };

    /// <summary>True when restoring would lose no sales.</summary>
    public bool HasLostNone
        => this.previewInfo is { IsUsable: true, SalesLost: 0 };

    /// <summary>True when the selected file cannot be restored.</summary>
    public bool HasRefusal
        => this.previewInfo is { IsUsable: false };

    /// <summary>True when the offer to use the newest checked backup instead shows.</summary>
    public bool CanUseNewest
        => this.HasRefusal && this.NewestChecked() is { } newest && !ReferenceEquals(newest, this.selected);

    /// <summary>True once the choose step may start the restore: a selected file, no operation in flight,
    /// and a usable preview.</summary>
    public bool CanRestore
        => this.CurrentStepIs(ChooseStep) && !this.restoring && !this.reading && this.selected is not null
           && this.previewInfo is { IsUsable: true };

    /// <summary>The words of the restore's refusal or failure; empty otherwise.</summary>
    public string RestoreStatus => this.restoreStatus;

    /// <inheritdoc cref="RestoreStatus"/>
    public bool HasRestoreStatus => this.restoreStatus.Length > 0;

    /// <summary>True when the wizard is on its first step.</summary>
    public bool IsChoosing => this.CurrentStepIs(ChooseStep);

    /// <summary>True when the wizard is on its restore progress step.</summary>
    public bool IsRestoring => this.CurrentStepIs(RestoreStep);

    /// <summary>True when the wizard is on its done step.</summary>
    public bool IsDone => this.CurrentStepIs(DoneStep);

    /// <summary>True when the wizard's action row shows.</summary>
    public bool ShowWizardActions => this.IsChoosing;

    /// <summary>True while a confirmation dialog is open.</summary>
    public bool IsRestoreOpen => this.confirm is not null;

    /// <summary>The open confirmation dialog; null while none is open.</summary>
    public ConsequenceDialogViewModel? Confirm => this.confirm;

    /// <summary>Takes one backup now through the operation; a refusal keeps its own words. Returns the
    /// backup's outcome, or null when refused.</summary>
    public async Task<BackupOutcome?> TakeAsync(CancellationToken cancellationToken = default)
    {
        // With no actor the refusal shows under the action and no backup is taken.
        UserActor? by = this.actor();
        if (by is null)
        {
            this.actionNotice = this.Localiser.Text(SettingsStringKeys.BackupNotPermitted);
            this.NotifyAction();
            return null;
        }

        // NotifyAction switches the headline to its running words while running is true.
        this.running = true;
        this.actionNotice = string.Empty;
        this.NotifyAction();
        try
        {
            // The backup operation is awaited on the calling context rather than through Task.Run.
            GuardedOutcome<BackupRecord> result = await this.take.InvokeAsync(
                by, new BackupRequest(BackupTrigger.Manual), cancellationToken).ConfigureAwait(true);
            // A licence lock and other guard refusals get different words, and both return null.
            if (result.Verdict == GuardVerdict.LicenceLocked)
            {
                this.actionNotice = this.Localiser.Text(AccessStringKeys.LockedBackOffice);
                return null;
            }

            if (result.Verdict != GuardVerdict.Executed)
            {
                this.actionNotice = this.Localiser.Text(SettingsStringKeys.BackupNotPermitted);
                return null;
            }

            // The caller gets the outcome of the saved record, or null when the result has none.
            return result.Result?.Outcome;
        }
        finally
        {
            // Running is cleared on every path, including refusals and exceptions, before the page
            // refreshes.
            this.running = false;
            this.Refresh();
        }
    }

    /// <summary>
    /// Moves the backups to the folder the operator picked, through the change-folder operation, and says what
    /// came of it under the folder controls; the folder shown is the one in force afterwards.
    /// </summary>
    public async Task ChangeFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        // With no change-folder operation or no actor, nothing is said.
        if (this.changeFolder is not { } change || this.actor() is not { } by)
        {
            return;
        }
        GuardedOutcome<ChangeBackupFolderOutcome> result;
        try
        {
            // A null path is sent as empty; the operation decides what a usable folder is.
            result = await Task.Run(() => change.InvokeAsync(by, new ChangeBackupFolderRequest(path ?? string.Empty), cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Failures other than out-of-memory and cancellation show as an unusable folder;
            // cancellation reaches the caller.
            this.SayAboutFolder(this.Localiser.Text(SetupBackupStringKeys.FolderNotUsable), InlineNoticeTone.Danger);
            return;
        }
        // Any guard refusal shows as not permitted.
        if (result.Verdict != GuardVerdict.Executed)
        {
            this.SayAboutFolder(this.Localiser.Text(SettingsStringKeys.BackupNotPermitted), InlineNoticeTone.Danger);
            return;
        }
        var outcome = result.Result;
        // An empty folder in the outcome falls back to the folder in force.
        this.FolderPath = outcome.Folder.Length > 0 ? outcome.Folder : this.folder();
        this.Notify(nameof(this.FolderPath));
        this.Notify(nameof(this.DialogFolder));
        (ResourceKey said, InlineNoticeTone tone) = outcome.Verdict switch
        {
            ChangeBackupFolderVerdict.Changed => (SetupBackupStringKeys.FolderChanged, InlineNoticeTone.Positive),
            ChangeBackupFolderVerdict.Same => (SetupBackupStringKeys.FolderSame, InlineNoticeTone.Info),
            ChangeBackupFolderVerdict.InsideData => (SetupBackupStringKeys.FolderInsideData, InlineNoticeTone.Warning),
            ChangeBackupFolderVerdict.NotWritable => (SetupBackupStringKeys.FolderNotWritable, InlineNoticeTone.Danger),
            ChangeBackupFolderVerdict.NotSaved => (SetupBackupStringKeys.FolderNotSaved, InlineNoticeTone.Danger),
            _ => (SetupBackupStringKeys.FolderNotUsable, InlineNoticeTone.Danger),
        };
        // Changed is positive, Same is info, InsideData is a warning, and the rest are danger.
        this.SayAboutFolder(this.Localiser.Text(said), tone);
    }

    /// <summary>Shows a notice under the folder controls in the given tone.</summary>
    private void SayAboutFolder(string text, InlineNoticeTone tone)
    {
        // The text, the tone and the has-notice flag change together.
        this.folderNotice = text;
        this.folderNoticeTone = tone;
        this.Notify(nameof(this.FolderNotice));
        this.Notify(nameof(this.HasFolderNotice));
        this.Notify(nameof(this.FolderNoticeTone));
    }

    /// <summary>Adds a backup file the operator chose to the list and selects it.</summary>
    public void ChooseFile(string path)
    {
        // A null, empty or blank path throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string name = Path.GetFileName(path);
        // A size that cannot be read stays 0, and a zero size shows as no size.
        long bytes = 0;
        try { bytes = new FileInfo(path).Length; }
        catch (IOException) { /* size unknown is shown as no size */ }
        catch (UnauthorizedAccessException) { }

        // The picked file carries no backup record, unlike the saved-backup rows.
        this.fileChoice = new RestoreChoiceViewModel(
            path, name, this.Localiser.Text(SetupBackupStringKeys.FileRowDetail), bytes > 0 ? Size(bytes) : string.Empty,
            string.Empty, Views.StatusTone.Neutral, null);
        // The reload puts the new file first; a file picked earlier is no longer in the list
        // because the reload clears the list and adds only the current one.
        this.ReloadHistory();
        // Selecting through the property starts the preview read for the file.
        this.SelectedChoice = this.fileChoice;
    }

    /// <summary>Selects the newest checked saved backup.</summary>
    public void UseNewest()
    {
        // Choices are built newest first, so the first checked saved backup is the newest one;
        // picked files are skipped.
        if (this.NewestChecked() is { } newest)
        {
            this.SelectedChoice = newest;
        }
    }

    /// <summary>Opens the restore confirmation dialog: what is lost, what is kept, the restart, and the
    /// typed word "RESTORE".</summary>
    public void BeginRestoreConfirm()
    {
        // The restore needs CanRestore, a selected choice and a preview; otherwise no dialog
        // opens.
        if (!this.CanRestore || this.selected is not { } chosen || this.previewInfo is not { } info)
        {
            return;
        }

        // The choice's time and the preview are taken now, so the dialog and the staged restore
        // use the same ones.
        string when = chosen.When;
        // Declared first so the confirm callback can read this dialog's typed word.
        ConsequenceDialogViewModel? dialog = null;
        dialog = new ConsequenceDialogViewModel(
            this.Localiser,
            new ConsequenceDialogContent(
                this.Localiser.Text(SetupBackupStringKeys.ConfirmTitle),
                this.Localiser.Text(
                    SetupBackupStringKeys.ConfirmNote,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["when"] = when,
                    ["sales"] = this.Counted(SetupStartOverStringKeys.CountSales, info.ArtifactSales),
                    ["products"] = this.Counted(SetupStartOverStringKeys.CountProducts, info.ArtifactProducts),
                }),
                this.Localiser.Text(SetupBackupStringKeys.ConfirmButton),
                // The typed word is matched ignoring case.
                ConfirmationWord: "RESTORE"),
            () => this.RunRestoreAsync(chosen, info, dialog!.TypedWord),
            this.CancelRestoreConfirm);
        this.confirm = dialog;
        this.ConfirmListHeading = this.Localiser.Text(SetupBackupStringKeys.ConfirmListHeading);
        this.ConfirmItems = this.ConfirmLines(info);
        // Marks the shared dialog as the restore one, so the password field and clean-up messages
        // stay hidden.
        this.confirmIsPurge = false;
        this.NotifyPurgeDialog();
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
        this.Notify(nameof(this.ConfirmItems));
        this.Notify(nameof(this.ConfirmListHeading));
    }

    /// <summary>Closes the open dialog without changing anything; ignored while a clean-up runs.</summary>
    public void CancelRestoreConfirm()
    {
        // While a delete runs, Cancel is ignored for either dialog.
        if (this.confirm is null || this.purging)
        {
            return;
        }

        this.confirm = null;
        // Closing also clears the clean-up flag and the password field.
        this.ClearPurgeDialogState();
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
    }

    /// <summary>Returns the wizard to its first step with a fresh list.</summary>
    public void BackToList()
    {
        // The list is read again after the wizard restarts.
        this.restoreStatus = string.Empty;
        this.Wizard.Restart();
        this.ReloadHistory();
        this.NotifyRestoreFacts();
    }

    /// <summary>Stages the restore of the chosen backup; a staged restore moves the wizard to its done
    /// step, anything else back to the choose step.</summary>
    private async Task RunRestoreAsync(RestoreChoiceViewModel choice, RestorePreviewInfo info, string typedWord)
    {
        // The dialog closes before the restore starts.
        this.confirm = null;
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
        this.restoreStatus = string.Empty;
        // The progress bar is reset to zero before the restore starts.
        this.Progress.Report(0, 0);
        // From the choose step this moves to the restore progress step.
        this.Wizard.Next();
        this.restoring = true;
        this.NotifyRestoreFacts();
        RestoreStagingVerdict verdict;
        try
        {
            // RestoreAsync sets restoreStatus for every refusal.
            verdict = await this.RestoreAsync(choice.Path, typedWord).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faults.Report(ex, "BackupSettingsViewModel.RunRestoreAsync");
            this.restoreStatus = this.Localiser.Text(SettingsStringKeys.RestoreFailed);
            verdict = RestoreStagingVerdict.Failed;
        }
        finally
        {
            // restoring is cleared before any branch below.
            this.restoring = false;
        }

        if (verdict == RestoreStagingVerdict.Staged)
        {
            // The done step's texts are worded from the chosen time and preview.
            this.doneWhen = choice.When;
            this.donePreview = info;
            this.ResolveDone();
            this.Wizard.Next();
            // The list is read again so it includes the new records.
            this.ReloadHistory();
            // The staged restore is applied as the program starts again, as the confirmation says.
            this.restart?.Invoke();
        }
        else
        {
            // Any verdict other than Staged goes back to the choose step with the status words.
            this.Wizard.GoTo(ChooseStep);
        }

        this.NotifyRestoreFacts();
    }

    /// <summary>Stages the restore of the backup at <paramref name="artifactPath"/> through the
    /// operation, with the typed confirmation word, which the operation checks again.</summary>
    public async Task<RestoreStagingVerdict> RestoreAsync(string artifactPath, string typedConfirmation,
                                                           CancellationToken cancellationToken = default)
    {
        // Also callable on its own; it sets restoreStatus itself. With no actor it returns
        // NotConfirmed with the not-permitted words.
        UserActor? by = this.actor();
        if (by is null)
        {
            this.restoreStatus = this.Localiser.Text(SettingsStringKeys.BackupNotPermitted);
            return RestoreStagingVerdict.NotConfirmed;
        }

        GuardedOutcome<RestoreOutcome> result = await this.restore.InvokeAsync(
            by, new RestoreRequest(artifactPath, typedConfirmation), cancellationToken).ConfigureAwait(true);
        // A guard refusal is returned as NotConfirmed, with the licence-lock or permission words.
        if (result.Verdict != GuardVerdict.Executed)
        {
            this.restoreStatus = this.Localiser.Text(result.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice : SettingsStringKeys.BackupNotPermitted);
            return RestoreStagingVerdict.NotConfirmed;
        }

        RestoreOutcome outcome = result.Result!;
        RestoreStagingVerdict verdict = outcome.Verdict;
        // Staged clears the status; each refusal has its own words, and any verdict not listed
        // shows as not verified.
        this.restoreStatus = verdict switch
        {
            RestoreStagingVerdict.Staged => string.Empty,
            RestoreStagingVerdict.NotConfirmed => this.Localiser.Text(SettingsStringKeys.RestoreNotConfirmed),
            RestoreStagingVerdict.NotRestorable => this.Localiser.Text(SettingsStringKeys.RestoreNewerVersion),
            RestoreStagingVerdict.NoSafetyBackup => this.Localiser.Text(SettingsStringKeys.RestoreNoPreBackup),
            RestoreStagingVerdict.TrainingArtifact => this.Localiser.Text(SettingsStringKeys.RestoreTrainingArtifact),
            _ => this.Localiser.Text(SettingsStringKeys.RestoreNotVerified),
        };
        return verdict;
    }

    /// <summary>
    /// Selecting A takes ticket 1 and selecting B takes ticket 2; if A's read ends last, 1 ≠ 2 and
    /// A's preview is dropped, so the page shows B.
    /// </summary>
    private async Task LoadPreviewAsync(RestoreChoiceViewModel choice)
    {
        int ticket = ++this.previewTicket;
        this.reading = true;
        this.NotifyRestoreFacts();
        RestorePreviewInfo read;
        try
        {
            // The file is read on a thread-pool thread, and the result comes back on the captured
            // context.
            read = await Task.Run(() => this.preview(choice.Path)).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A read that itself fails is shown as an unreadable file.
            read = RestorePreviewInfo.Refused(RestoreRefusal.Unreadable);
        }

        // A stale read leaves the reading flag to the newer read.
        if (ticket != this.previewTicket)
        {
            return;
        }

        this.reading = false;
        this.previewInfo = read;
        this.NotifyRestoreFacts();
    }

    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
        // The page has nothing to save.
        => Task.FromResult(SettingsSaveResult.AllApplied(0));

    protected override void DiscardCore()
    {
    }

    /// <summary>
    /// Rewords every text for the current language and rebuilds the lists; the done texts are only
    /// rebuilt on the done step.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        this.WhereTitle = this.Localiser.Text(SetupBackupStringKeys.CardWhere);
        this.WhenTitle = this.Localiser.Text(SetupBackupStringKeys.CardWhen);
        this.ScheduleValue = this.Localiser.Text(SetupBackupStringKeys.ScheduleValue);
        this.HistoryHeading = this.Localiser.Text(SetupBackupStringKeys.HistoryLabel);
        this.ColumnWhen = this.Localiser.Text(SetupBackupStringKeys.ColWhen);
        this.ColumnSize = this.Localiser.Text(SetupBackupStringKeys.ColSize);
        this.HistoryEmpty = this.Localiser.Text(SettingsStringKeys.BackupHistoryEmpty);
        this.NotEncryptedNote = this.Localiser.Text(SettingsStringKeys.BackupNotEncrypted);
        this.PicturesNote = this.Localiser.Text(SetupBackupStringKeys.PicturesNote);
        this.ChooseTitle = this.Localiser.Text(SetupBackupStringKeys.StepChoose);
        this.ChooseCaption = this.Localiser.Text(SetupBackupStringKeys.ChooseCaption);
        this.ChooseFileLabel = this.Localiser.Text(SetupBackupStringKeys.ChooseFile);
        this.FileDialogTitle = this.Localiser.Text(SetupBackupStringKeys.FileDialogTitle);
        this.FileFilterName = this.Localiser.Text(SetupBackupStringKeys.FileFilter);
        this.ListEmpty = this.Localiser.Text(SetupBackupStringKeys.ListEmpty);
        this.StepsName = this.Localiser.Text(SetupBackupStringKeys.StepsName);
        this.InsideTitle = this.Localiser.Text(SetupBackupStringKeys.InsideTitle);
        this.OtherComputerLead = this.Localiser.Text(SetupBackupStringKeys.OtherComputerLead);
        this.OtherComputerText = this.Localiser.Text(SetupBackupStringKeys.OtherComputerText);
        this.StartHint = this.Localiser.Text(SetupBackupStringKeys.StartHint);
        this.UseNewestLabel = this.Localiser.Text(SetupBackupStringKeys.UseNewest);
        this.ProgressLabel = this.Localiser.Text(SetupBackupStringKeys.ProgressLabel);
        this.ProgressDetail = this.Localiser.Text(SetupBackupStringKeys.ProgressDetail);
        this.DoneLicence = this.Localiser.Text(SetupBackupStringKeys.DoneLicence);
        this.DoneBackLabel = this.Localiser.Text(SetupBackupStringKeys.DoneBack);
        this.ChangeFolderLabel = this.Localiser.Text(SetupBackupStringKeys.ChangeFolder);
        this.ChangeFolderTitle = this.Localiser.Text(SetupBackupStringKeys.ChangeFolderTitle);
        this.FolderWarnLead = this.Localiser.Text(SetupBackupStringKeys.FolderSystemLead);
        this.FolderWarnText = this.Localiser.Text(SetupBackupStringKeys.FolderSystemText);
        // The folder is read before ReloadHistory, which uses FolderPath in its failure words.
        this.FolderPath = this.folder();
        this.ReloadHistory();
        this.ResolveRestoreFacts();
        if (this.IsDone)
        {
            this.ResolveDone();
        }

        this.ResolvePurge();
        this.startOver?.Refresh();
    }

    /// <summary>Rebuilds the headline, the history list and the restore list from the latest reading,
    /// leaving out practice backups.</summary>
    private void ReloadHistory()
    {
        string backupFolder = this.folder();
        // The order is the prefetched reading, then an empty reading while the constructor runs,
        // then a direct read of the store on this thread.
        BackupHistoryReading reading = this.prefetched ?? (this.skipFirstRead
            ? new BackupHistoryReading([], null)
            : this.ReadHistory());
        // The prefetched reading is used once.
        this.prefetched = null;
        // Practice backups are left out and the rest sorted newest first; both lists and the
        // headline use this order.
        List<BackupRecord> recent = [.. reading.Recent
            .Where(record => !TrainingBackupLocation.IsPracticeArtifact(record.ArtifactPath, backupFolder))
            .OrderByDescending(record => record.StartedAtUtc)];
        BackupRecord? lastVerified = reading.LastVerified;
        this.folderOnSystemDrive = reading.OnSystemDrive;
        // A practice backup cannot be the last safe one, so the newest usable non-practice attempt
        // stands in for it, or none.
        if (lastVerified is not null && TrainingBackupLocation.IsPracticeArtifact(lastVerified.ArtifactPath, backupFolder))
        {
            lastVerified = recent.FirstOrDefault(record => record.IsUsable);
        }

        this.ShowHistoryRows(recent);

        // The restore list: a chosen file first, then the saved backups; the selection is kept by path.
        string? chosenPath = this.selected?.Path;
        // The selection setter ignores the clear and adds below.
        this.reloading = true;
        try
        {
            this.choices.Clear();

            if (this.fileChoice is not null)
            {
                this.choices.Add(this.fileChoice);
            }

            // Only verified or unchecked attempts with a file can be restored; the outcome test
            // and the path test both have to hold.
            foreach (BackupRecord record in recent.Where(record => record.Outcome is BackupOutcome.Verified
                         or BackupOutcome.Unchecked && record.ArtifactPath.Length > 0))
            {
                (string stateText, Views.StatusTone stateTone) = this.Pill(record.Outcome);
                this.choices.Add(new RestoreChoiceViewModel(
                    record.ArtifactPath, this.When(record.StartedAtUtc),
                    this.Localiser.Text(TriggerKey(record.Trigger)), record.ArtifactBytes > 0 ? Size(record.ArtifactBytes) : string.Empty,
                    stateText, stateTone, record));
            }
        }
        finally
        {
            this.reloading = false;
        }

        // The selection is found again by path, ignoring case, and written directly so no new
        // preview read starts. Example: a kept "D:\Backups\a.zip" matches "d:\backups\A.zip"; if
        // nothing matches, the selection and its preview are cleared.
        this.selected = chosenPath is null
            ? null
            : this.choices.FirstOrDefault(choice => string.Equals(choice.Path, chosenPath, StringComparison.OrdinalIgnoreCase));
        if (this.selected is null)
        {
            this.previewInfo = null;
        }

        // The headline is decided from the same filtered list.
        this.ResolveHeadline(recent, lastVerified);
        this.Notify(nameof(this.IsHistoryEmpty));
        this.Notify(nameof(this.IsListEmpty));
        this.Notify(nameof(this.SelectedChoice));
    }

    private void ShowHistoryRows(IReadOnlyList<BackupRecord> recent)
    {
        // The list is kept as given, newest first; the oldest-first order is a reversed view of
        // it.
        this.shownAttempts = recent;
        this.rows.Clear();
        IEnumerable<BackupRecord> ordered = this.historyNewestFirst
            ? recent
            : recent.Reverse();

        foreach (BackupRecord record in ordered)
        {
            (string stateText, Views.StatusTone stateTone) = this.Pill(record.Outcome);
            this.rows.Add(new BackupRowViewModel(
                this.When(record.StartedAtUtc),
                this.Localiser.Text(TriggerKey(record.Trigger)),
                stateText,
                stateTone,
                record.ArtifactBytes > 0 ? Size(record.ArtifactBytes) : string.Empty,
                record.Outcome is BackupOutcome.Unchecked or BackupOutcome.Failed ? record.Detail : string.Empty,
                record.IsUsable));
        }
    }

    /// <summary>The one outcome the headline says: running, a failure, an unchecked backup, the last
    /// safe one, or none — and the button's wording.</summary>
    private void ResolveHeadline(IReadOnlyList<BackupRecord> recent, BackupRecord? lastVerified)
    {
        // The newest attempt that is not running decides between the failure, unchecked and safe
        // headlines. Example: Running, Failed, Verified gives the failure headline; Running,
        // Verified, Failed gives the safe one when a verified backup is known.
        BackupRecord? failed = recent.FirstOrDefault(record => record.Outcome != BackupOutcome.Running);
        string lastGood = lastVerified is not null
            ? this.Localiser.Text(SetupBackupStringKeys.LastGood, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["when"] = this.When(lastVerified.StartedAtUtc),
            })
            : this.Localiser.Text(SetupBackupStringKeys.LastGoodNone);
        // A take in flight outranks every recorded outcome.
        if (this.running)
        {
            this.headline = BackupHeadline.Running;
            this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadRunningLead);
            this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadRunningText);
            this.headlineTone = InlineNoticeTone.Info;
        }
        else if (failed is not null && failed.Outcome == BackupOutcome.Failed)
        {
            this.ResolveFailure(failed, lastVerified, lastGood);
        }
        else if (failed is not null && failed.Outcome == BackupOutcome.Unchecked)
        {
            this.headline = BackupHeadline.Unchecked;
            this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadUncheckedLead, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["when"] = this.When(failed.StartedAtUtc),
            });
            this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadUncheckedText, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["detail"] = failed.Detail,
            }).Trim();
            this.headlineTone = InlineNoticeTone.Warning;
        }
        else if (lastVerified is not null)
        {
            this.headline = BackupHeadline.Safe;
            this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadSafeLead, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["when"] = this.When(lastVerified.StartedAtUtc),
            });
            this.headlineText = this.ExposureText(lastVerified);
            this.headlineTone = InlineNoticeTone.Positive;
        }
        else
        {
            this.headline = BackupHeadline.None;
            this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadNoneLead);
            this.headlineText = this.Localiser.Text(SettingsStringKeys.BackupExposureNone);
            this.headlineTone = InlineNoticeTone.Danger;
        }

        // Only the failure headlines change the button to its try-again words.
        bool actable = this.headline is BackupHeadline.Failed or BackupHeadline.DiskFull or BackupHeadline.TargetMissing;
        this.TakeLabel = this.Localiser.Text(actable ? SetupBackupStringKeys.TryAgain : SetupBackupStringKeys.TakeLabel);
        this.Notify(nameof(this.Headline));
        this.Notify(nameof(this.HeadlineLead));
        this.Notify(nameof(this.HeadlineText));
        this.Notify(nameof(this.HeadlineTone));
        this.Notify(nameof(this.TakeLabel));
    }

    /// <summary>The headline when the newest attempt failed: a missing folder, too little free space, or
    /// the attempt's own reason.</summary>
    private void ResolveFailure(BackupRecord failed, BackupRecord? lastVerified, string lastGood)
    {
        // The space needed is the last verified backup's size, or 50 MiB without one. Example: a
        // 120 MB last backup and 80 MB free give the disk-full words with 80.0 MB free and 120.0
        // MB needed.
        BackupTargetProbe probe = this.probe();
        long needed = lastVerified is { ArtifactBytes: > 0 } verified ? verified.ArtifactBytes : MinimumFreeBytes;
        string when = this.When(failed.StartedAtUtc);
        this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadFailedLead, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["when"] = when,
        });
        // A missing folder is checked before free space.
        if (!probe.FolderExists)
        {
            this.headline = BackupHeadline.TargetMissing;
            this.headlineTone = InlineNoticeTone.Warning;
            this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadMissingText, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["folder"] = this.FolderPath,
                ["lastgood"] = lastGood,
            }).Trim();

            return;
        }

        // An unknown free space skips the space check.
        if (probe.FreeBytes is { } free && free < needed)
        {
            this.headline = BackupHeadline.DiskFull;
            this.headlineTone = InlineNoticeTone.Danger;
            this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadFullText, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["free"] = Size(free),
                ["needed"] = Size(needed),
                ["lastgood"] = lastGood,
            }).Trim();

            return;
        }

        // Otherwise the attempt's own detail is shown.
        this.headline = BackupHeadline.Failed;
        this.headlineTone = InlineNoticeTone.Danger;
        this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadFailedText, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["detail"] = failed.Detail,
            ["lastgood"] = lastGood,
        }).Trim();
    }

    /// <summary>The "sales recorded since then" line: sales recorded since the backup was taken; without a
    /// live count or a sale total in the backup, the plain sentence stands.</summary>
    private string ExposureText(BackupRecord verified)
    {
        // The lost count is the live count minus the backup's sale total, at least 0 and at most
        // int.MaxValue. Example: sale=1200 in the backup and 1215 live give 15; 1190 live gives 0
        // and the no-sales words.
        long? total = TotalOf(verified.ControlTotals, "sale");
        if (total is long recorded && this.liveSales() is { } live)
        {
            int lost = (int)Math.Min(int.MaxValue, Math.Max(0L, live - recorded));
            return lost == 0
                ? this.Localiser.Text(SetupBackupStringKeys.SinceNone)
                : this.Localiser.Plural(SetupBackupStringKeys.SinceSales, lost);
        }

        // Without a sale total or a live count, the plain sentence with the backup's time is used.
        return this.Localiser.Text(SettingsStringKeys.BackupExposure,
                                   new Dictionary<string, string>(StringComparer.Ordinal) { ["when"] = this.When(verified.StartedAtUtc) });
    }

    /// <summary>A record's control total for a table, read out of its "table=count" words.</summary>
    private static long? TotalOf(string totals, string table)
    {
        // "sale=1200 product=340" gives 1200 for "sale". The key must match exactly, so "sales=3"
        // is skipped; NumberStyles.None rejects signs and spaces, so such a word is skipped too;
        // the first match wins, and null means none.
        foreach (string word in totals.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = word.IndexOf('=', StringComparison.Ordinal);
            if (equals > 0
                && string.Equals(word[..equals], table, StringComparison.Ordinal)
                && long.TryParse(word[(equals + 1)..], System.Globalization.NumberStyles.None,
                                 System.Globalization.CultureInfo.InvariantCulture, out long total))
            {
                return total;
            }
        }

        return null;
    }

    // ── Restore wizard logic.

    /// <summary>Refreshes the wizard's preview-driven facts and texts from <see cref="previewInfo"/>.</summary>
    private void ResolveRestoreFacts()
    {
        // Every fact is reset first, so nothing from the last selection remains.
        this.InsideTakenLabel = string.Empty;
        this.InsideTakenValue = string.Empty;
        this.InsideSizeLabel = this.Localiser.Text(SetupBackupStringKeys.InsideSize);
        this.InsideSizeValue = this.selected?.Size ?? string.Empty;
        this.InsideSalesLabel = this.Localiser.Text(SetupBackupStringKeys.InsideSales);
        this.InsideProductsLabel = this.Localiser.Text(SetupBackupStringKeys.InsideProducts);
        this.InsideSalesValue = string.Empty;
        this.InsideProductsValue = string.Empty;
        this.LostLead = string.Empty;
        this.LostText = string.Empty;
        this.LostNone = this.Localiser.Text(SetupBackupStringKeys.LostNone);
        this.RefusalLead = string.Empty;
        this.RefusalText = string.Empty;
        this.UseNewestHint = string.Empty;

        // The note stands in for the facts: nothing chosen, or a preview not yet read; empty means
        // the facts show.
        this.InsideNote = this.selected is null ? this.Localiser.Text(SetupBackupStringKeys.InsideNone)
            : this.reading || this.previewInfo is null ? this.Localiser.Text(SetupBackupStringKeys.InsideReading)
            : string.Empty;

        if (this.selected is { } choice)
        {
            // A chosen file has no save time — the file's own newest-sale day is shown instead.
            bool fromFile = choice.IsFile;
            // A picked file shows its newest-sale day from the preview; a saved backup shows when
            // it was taken.
            this.InsideTakenLabel = this.Localiser.Text(
                fromFile ? SetupBackupStringKeys.InsideNewestSale : SetupBackupStringKeys.InsideTaken);
            this.InsideTakenValue = fromFile
                ? this.previewInfo?.ArtifactTakenOn is { } day ? this.formatter.BusinessDate(day) : string.Empty
                : choice.When;
        }

        if (this.previewInfo is { } info)
        {
            this.InsideSalesValue = this.formatter.Count(info.ArtifactSales);
            this.InsideProductsValue = this.formatter.Count(info.ArtifactProducts);
            if (info.SalesLost > 0)
            {
                // Plural needs an int, so the lost count is clamped for choosing the form.
                int lost = (int)Math.Min(int.MaxValue, info.SalesLost);
                this.LostLead = this.Localiser.Plural(SetupBackupStringKeys.LostLead, lost);
                this.LostText = info.ArtifactTakenOn is { } day
                    ? this.Localiser.Text(SetupBackupStringKeys.LostText, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["day"] = this.formatter.BusinessDate(day),
                    })
                    : this.Localiser.Text(SetupBackupStringKeys.LostTextPlain);
            }

            if (!info.IsUsable)
            {
                this.RefusalLead = this.Localiser.Text(SetupBackupStringKeys.RefuseLead);
                this.RefusalText = this.Localiser.Text(info.Refusal switch
                {
                    RestoreRefusal.NewerVersion => SetupBackupStringKeys.RefuseNewer,
                    RestoreRefusal.PracticeData => SetupBackupStringKeys.RefusePractice,
                    RestoreRefusal.NotVerified => SetupBackupStringKeys.RefuseNotVerified,
                    _ => SetupBackupStringKeys.RefuseUnreadable,
                });
                // The use-newest offer only shows when another checked backup exists.
                if (this.NewestChecked() is { } newest && !ReferenceEquals(newest, this.selected))
                {
                    this.UseNewestHint = this.Localiser.Text(SetupBackupStringKeys.UseNewestHint,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["when"] = newest.When });
                }
            }
        }

        // Why the restore cannot start: no choice, a preview still reading, or a refused file.
        // Empty while it can start.
        this.StartDisabledReason = this.selected is null
            ? this.Localiser.Text(SetupBackupStringKeys.StartNeedsChoice)
            : this.reading || this.previewInfo is null
                ? this.Localiser.Text(SetupBackupStringKeys.InsideReading)
                : this.previewInfo is { IsUsable: true } ? string.Empty
                : this.Localiser.Text(SetupBackupStringKeys.RefuseLead);
    }

    /// <summary>Refreshes the done step's texts and tiles from the staged preview.</summary>
    private void ResolveDone()
    {
        // The tiles are only replaced when a preview was saved; otherwise the earlier tiles stay.
        this.DoneHeadline = this.Localiser.Text(SetupBackupStringKeys.DoneHeadline);
        this.DoneMessage = this.Localiser.Text(SetupBackupStringKeys.DoneMessage,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["when"] = this.doneWhen });

        if (this.donePreview is { } info)
        {
            this.DoneTiles =
            [
                new ResultTile(this.Localiser.Text(SetupBackupStringKeys.TileSafety),
                               this.Localiser.Text(SetupBackupStringKeys.TileSafetyText),
                               this.Localiser.Text(SetupBackupStringKeys.TileSafetyDetail),
                               StatTone.Neutral),
                new ResultTile(this.Localiser.Text(SetupBackupStringKeys.TileSales),
                               this.formatter.Count(info.ArtifactSales), Tone: StatTone.Neutral),
                new ResultTile(this.Localiser.Text(SetupBackupStringKeys.TileLost),
                               this.formatter.Count(info.SalesLost),
                               Tone: info.SalesLost > 0 ? StatTone.Warning : StatTone.Neutral),
            ];
        }
    }

    /// <summary>The restore confirmation lines: what is lost, what stays safe, and the restart.</summary>
    private IReadOnlyList<Views.DoDontItem> ConfirmLines(RestorePreviewInfo info)
        => 
        [
            new Views.DoDontItem(
                info.SalesLost > 0
                    ? this.Localiser.Plural(SetupBackupStringKeys.ConfirmGoneText, (int)Math.Min(int.MaxValue, info.SalesLost))
                    : this.Localiser.Text(SetupBackupStringKeys.ConfirmGoneChanges),
                this.Localiser.Text(SetupBackupStringKeys.ConfirmGoneLead)),
            new Views.DoDontItem(this.Localiser.Text(SetupBackupStringKeys.ConfirmSafeText),
                                 this.Localiser.Text(SetupBackupStringKeys.ConfirmSafeLead)),
            new Views.DoDontItem(this.Localiser.Text(SetupBackupStringKeys.ConfirmRestartText),
                                 this.Localiser.Text(SetupBackupStringKeys.ConfirmRestartLead)),
        ];

    /// <summary>
    /// The first checked saved backup in list order, which is the newest.
    /// </summary>
    private RestoreChoiceViewModel? NewestChecked()
        => this.choices.FirstOrDefault(choice => choice is { IsFile: false, IsChecked: true });

    private bool CurrentStepIs(string key)
        => string.Equals(this.Wizard.CurrentKey, key, StringComparison.Ordinal);

    private void NotifyAction()
    {
        // Outside a take, this leaves the headline as it was until the next history reload.
        this.ReloadHeadlineOnly();
        this.Notify(nameof(this.IsRunning));
        this.Notify(nameof(this.CanTake));
        this.Notify(nameof(this.ActionNotice));
        this.Notify(nameof(this.HasActionNotice));
    }

    /// <summary>Switches the headline to its running words while a take is running.</summary>
    private void ReloadHeadlineOnly()
    {
        if (this.running)
        {
            this.headline = BackupHeadline.Running;
            this.headlineLead = this.Localiser.Text(SetupBackupStringKeys.HeadRunningLead);
            this.headlineText = this.Localiser.Text(SetupBackupStringKeys.HeadRunningText);
            this.headlineTone = InlineNoticeTone.Info;
            this.Notify(nameof(this.Headline));
            this.Notify(nameof(this.HeadlineLead));
            this.Notify(nameof(this.HeadlineText));
            this.Notify(nameof(this.HeadlineTone));
        }
    }

    /// <summary>
    /// The step flags are computed from the wizard, so they are raised on each step change.
    /// </summary>
    private void NotifyWizard()
    {
        this.Notify(nameof(this.IsChoosing));
        this.Notify(nameof(this.IsRestoring));
        this.Notify(nameof(this.IsDone));
        this.Notify(nameof(this.ShowWizardActions));
        this.Notify(nameof(this.CanRestore));
    }

    private void NotifyRestoreFacts()
    {
        // The facts are recomputed before being raised, and Invalidate comes last so the wizard
        // rechecks CanRestore.
        this.ResolveRestoreFacts();
        this.Notify(nameof(this.InsideNote));
        this.Notify(nameof(this.HasInsideNote));
        this.Notify("HasInside");
        this.Notify(nameof(this.HasInsideCounts));
        this.Notify(nameof(this.InsideTakenLabel));
        this.Notify(nameof(this.InsideTakenValue));
        this.Notify(nameof(this.InsideSizeValue));
        this.Notify(nameof(this.InsideSalesValue));
        this.Notify(nameof(this.InsideProductsValue));
        this.Notify(nameof(this.LostLead));
        this.Notify(nameof(this.LostText));
        this.Notify(nameof(this.HasLost));
        this.Notify(nameof(this.HasLostNone));
        this.Notify(nameof(this.RefusalLead));
        this.Notify(nameof(this.RefusalText));
        this.Notify(nameof(this.HasRefusal));
        this.Notify(nameof(this.UseNewestHint));
        this.Notify(nameof(this.CanUseNewest));
        this.Notify(nameof(this.StartDisabledReason));
        this.Notify(nameof(this.CanRestore));
        this.Notify(nameof(this.RestoreStatus));
        this.Notify(nameof(this.HasRestoreStatus));
        this.Notify(nameof(this.DoneHeadline));
        this.Notify(nameof(this.DoneMessage));
        this.Notify(nameof(this.DoneTiles));
        this.Notify(nameof(this.IsDone));
        this.Wizard.Invalidate();
    }

    /// <summary>
    /// Record times are Unix seconds in UTC; the formatter writes them as a date and time.
    /// </summary>
    private string When(long unixSeconds)
        => this.formatter.DateAndTime(DateTimeOffset.FromUnixTimeSeconds(unixSeconds));

    /// <summary>A counted word, "1 sale" or "3 sales", its number written by the formatter.</summary>
    private string Counted(ResourceKey key, long count) => this.Localiser.Plural(key, (int)Math.Min(int.MaxValue, count),
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(count) });

    /// <summary>The badge word and tone for one backup-run outcome.</summary>
    private (string Text, Views.StatusTone Tone) Pill(BackupOutcome outcome) => outcome switch
    {
        BackupOutcome.Verified => (this.Localiser.Text(SetupBackupStringKeys.PillChecked), Views.StatusTone.Positive),
        BackupOutcome.Unchecked => (this.Localiser.Text(SetupBackupStringKeys.PillUnchecked), Views.StatusTone.Warn),
        BackupOutcome.Running => (this.Localiser.Text(SetupBackupStringKeys.PillRunning), Views.StatusTone.Neutral),
        _ => (this.Localiser.Text(SetupBackupStringKeys.PillFailed), Views.StatusTone.Danger),
    };

    /// <summary>
    /// Any trigger other than Scheduled and BeforeRestore is worded as manual.
    /// </summary>
    private static ResourceKey TriggerKey(BackupTrigger trigger) => trigger switch
    {
        BackupTrigger.Scheduled => SetupBackupStringKeys.TriggerScheduled,

        // Safety copy taken before a restore.
        BackupTrigger.BeforeRestore => SetupBackupStringKeys.TriggerBeforeRestore,
        _ => SetupBackupStringKeys.TriggerManual,
    };

    /// <summary>A byte count in GB, MB or KB with the current culture's decimal mark.</summary>
    private static string Size(long bytes)
        => bytes switch
        {
            >= 1073741824L => (bytes / 1073741824d).ToString("0.0", CultureInfo.CurrentCulture) + " GB",
            >= 1048576L => (bytes / 1048576d).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
            _ => Math.Max(1L, bytes / 1024L).ToString(CultureInfo.CurrentCulture) + " KB",
        };
}
