using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The Setup page for staff alerts: which alerts are on, how long those with a waiting time wait
/// before they are raised, how long a seen alert is remembered, and who each card's alerts reach.
/// </summary>
[EditionFeature(Feature.StaffAlert)]
public sealed partial class AlertsPageViewModel : SettingsPageViewModel
{
    /// <summary>The largest day or hour the field accepts — wider than any threshold anyone would have a reason to set.</summary>
    private const int MostDaysOrHours = 999;

    /// <summary>The definitions the page shows, in their own order.</summary>
    public static IReadOnlyList<AlertKind> Kinds { get; } =
    [
        new AlertKind(AlertCatalog.LowStock,
            SettingsCatalog.AlertLowStockEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.LowStockLabel, SetupAlertsStringKeys.LowStockHint,
            CountKey: SetupAlertsStringKeys.CountProducts,
            OpenText: SetupAlertsStringKeys.OpenStock, Feature: Feature.StockManagement),
        new AlertKind(AlertCatalog.OutOfStock,
            SettingsCatalog.AlertOutOfStockEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.OutOfStockLabel, SetupAlertsStringKeys.OutOfStockHint,
            CountKey: SetupAlertsStringKeys.CountProducts,
            OpenText: SetupAlertsStringKeys.OpenStock, Feature: Feature.StockManagement),
        new AlertKind(AlertCatalog.NegativeStock,
            SettingsCatalog.AlertNegativeStockEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.NegativeStockLabel, SetupAlertsStringKeys.NegativeStockHint,
            CountKey: SetupAlertsStringKeys.CountProducts,
            OpenText: SetupAlertsStringKeys.OpenStock,
            ConfirmTitle: SetupAlertsStringKeys.ConfirmTitleNegativeStock,
            ConfirmStill: SetupAlertsStringKeys.ConfirmStillNegativeStock),
        new AlertKind(AlertCatalog.ExpiringProducts,
            SettingsCatalog.AlertExpiringProductsEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.ExpiringProductsLabel, SetupAlertsStringKeys.ExpiringProductsHint,
            CountKey: SetupAlertsStringKeys.CountConsignments,
            OpenText: SetupAlertsStringKeys.OpenBatches, Feature: Feature.BatchAndExpiry),
        new AlertKind(AlertCatalog.ExpiredProducts,
            SettingsCatalog.AlertExpiredProductsEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.ExpiredProductsLabel, SetupAlertsStringKeys.ExpiredProductsHint,
            CountKey: SetupAlertsStringKeys.CountConsignments,
            OpenText: SetupAlertsStringKeys.OpenBatches, Feature: Feature.BatchAndExpiry),
        new AlertKind(AlertCatalog.DevicesToComplete,
            SettingsCatalog.AlertDevicesToCompleteEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.DevicesToCompleteLabel, SetupAlertsStringKeys.DevicesToCompleteHint,
            CountKey: SetupAlertsStringKeys.CountToDo,
            OpenText: SetupAlertsStringKeys.OpenDevices, Feature: Feature.Devices),
        new AlertKind(AlertCatalog.ImportedProductsNeverStocked,
            SettingsCatalog.AlertImportedNeverStockedEnabled, null, AlertCardKind.Stock,
            SetupAlertsStringKeys.ImportedNeverStockedLabel, SetupAlertsStringKeys.ImportedNeverStockedHint,
            CountKey: SetupAlertsStringKeys.CountToDo,
            OpenText: SetupAlertsStringKeys.OpenStock, Feature: Feature.ProductImport),

        new AlertKind(AlertCatalog.SupplierPaymentsDue,
            SettingsCatalog.AlertSupplierPaymentsDueEnabled, SettingsCatalog.AlertSupplierPaymentsDueThreshold, AlertCardKind.Money,
            SetupAlertsStringKeys.SupplierPaymentsLabel, SetupAlertsStringKeys.SupplierPaymentsHint,
            Prefix: SetupAlertsStringKeys.ThresholdAhead, Unit: SetupAlertsStringKeys.UnitDays,
            CountKey: SetupAlertsStringKeys.CountBills,
            OpenText: SetupAlertsStringKeys.OpenBills, Feature: Feature.Payment),
        new AlertKind(AlertCatalog.CustomersOverdue,
            SettingsCatalog.AlertCustomersOverdueEnabled, null, AlertCardKind.Money,
            SetupAlertsStringKeys.CustomersOverdueLabel, SetupAlertsStringKeys.CustomersOverdueHint,
            CountKey: SetupAlertsStringKeys.CountCustomers,
            OpenText: SetupAlertsStringKeys.OpenCredit, Feature: Feature.CustomerCredit),
        new AlertKind(AlertCatalog.AccountBelowZero,
            SettingsCatalog.AlertAccountBelowZeroEnabled, null, AlertCardKind.Counter,
            SetupAlertsStringKeys.AccountBelowZeroLabel, SetupAlertsStringKeys.AccountBelowZeroHint,
            CountKey: SetupAlertsStringKeys.CountAccounts,
            OpenText: SetupAlertsStringKeys.OpenAccounts),
        new AlertKind(AlertCatalog.ReturnsWithoutReceipt,
            SettingsCatalog.AlertReturnsWithoutReceiptEnabled, null, AlertCardKind.Money,
            SetupAlertsStringKeys.ReturnsWithoutReceiptLabel, SetupAlertsStringKeys.ReturnsWithoutReceiptHint,
            CountKey: SetupAlertsStringKeys.CountReturns,
            OpenText: SetupAlertsStringKeys.OpenReturns),

        new AlertKind(AlertCatalog.StaleBackup,
            SettingsCatalog.AlertStaleBackupEnabled, SettingsCatalog.AlertStaleBackupThreshold, AlertCardKind.Backup,
            SetupAlertsStringKeys.StaleBackupLabel, SetupAlertsStringKeys.StaleBackupHint,
            Prefix: SetupAlertsStringKeys.ThresholdAfter, Unit: SetupAlertsStringKeys.UnitDays,
            OpenText: SetupAlertsStringKeys.OpenBackup, Feature: Feature.LocalBackup,
            ConfirmTitle: SetupAlertsStringKeys.ConfirmTitleStaleBackup,
            ConfirmStill: SetupAlertsStringKeys.ConfirmStillBackup,
            SiblingId: AlertCatalog.FailedBackup.Id),
        new AlertKind(AlertCatalog.BackupNotSetUp,
            SettingsCatalog.AlertBackupNotSetUpEnabled, null, AlertCardKind.Backup,
            SetupAlertsStringKeys.BackupNotSetUpLabel, SetupAlertsStringKeys.BackupNotSetUpHint,
            OpenText: SetupAlertsStringKeys.OpenBackup, Feature: Feature.LocalBackup,
            ConfirmTitle: SetupAlertsStringKeys.ConfirmTitleBackupNotSetUp,
            ConfirmStill: SetupAlertsStringKeys.ConfirmStillBackup,
            SiblingId: AlertCatalog.StaleBackup.Id),
        new AlertKind(AlertCatalog.FailedBackup,
            SettingsCatalog.AlertFailedBackupEnabled, null, AlertCardKind.Backup,
            SetupAlertsStringKeys.FailedBackupLabel, SetupAlertsStringKeys.FailedBackupHint,
            OpenText: SetupAlertsStringKeys.OpenBackup, Feature: Feature.LocalBackup,
            ConfirmTitle: SetupAlertsStringKeys.ConfirmTitleFailedBackup,
            ConfirmStill: SetupAlertsStringKeys.ConfirmStillBackup,
            SiblingId: AlertCatalog.StaleBackup.Id),
        new AlertKind(AlertCatalog.StalledPendingWork,
            SettingsCatalog.AlertStalledPendingWorkEnabled, SettingsCatalog.AlertStalledPendingWorkThreshold, AlertCardKind.Backup,
            SetupAlertsStringKeys.StalledWorkLabel, SetupAlertsStringKeys.StalledWorkHint,
            Prefix: SetupAlertsStringKeys.ThresholdAfter, Unit: SetupAlertsStringKeys.UnitHours,
            CountKey: SetupAlertsStringKeys.CountItems,
            OpenText: SetupAlertsStringKeys.OpenPending, OpenTab: "waiting", OpensSales: true,
            Feature: Feature.PendingWorkRetry,
            ConfirmTitle: SetupAlertsStringKeys.ConfirmTitleStalledWork,
            ConfirmStill: SetupAlertsStringKeys.ConfirmStillStalledWork),
        new AlertKind(AlertCatalog.HeldOrderStale,
            SettingsCatalog.AlertHeldOrderStaleEnabled, SettingsCatalog.AlertHeldOrderStaleThreshold, AlertCardKind.Money,
            SetupAlertsStringKeys.HeldOrdersLabel, SetupAlertsStringKeys.HeldOrdersHint,
            Prefix: SetupAlertsStringKeys.ThresholdAfter, Unit: SetupAlertsStringKeys.UnitHours,
            CountKey: SetupAlertsStringKeys.CountHeld,
            OpenText: SetupAlertsStringKeys.OpenSales, OpensSales: true),
    ];

    /// <summary>"Days to remember what someone has seen" — a catalogue setting with no alert of its own, shown once, under the alerts it applies to.</summary>
    private static readonly SettingSpec SeenDaysSpec = new(
        SettingsCatalog.AlertSeenDays.Id,
        SettingsStringKeys.Label(SettingsCatalog.AlertSeenDays),
        SettingsStringKeys.Explanation(SettingsCatalog.AlertSeenDays),
        Synonyms: SetupAlertsStringKeys.Synonyms,
        Feature: Feature.StaffAlert);

    /// <summary>Every setting this page shows: each alert's switch and waiting time, then the days to remember what has been seen.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } =
        [..Kinds.SelectMany(SpecsOf), SeenDaysSpec];

    /// <summary>The switch of every alert on the page, by the setting each writes.</summary>
    private static readonly Dictionary<string, SettingSpec> EnabledSpecs = Specs
        .Where(spec => spec.Id.EndsWith(".enabled", StringComparison.Ordinal))
        .ToDictionary(spec => spec.Id, spec => spec, StringComparer.Ordinal);

    /// <summary>The waiting time of every alert that has one, by the setting it writes.</summary>
    private static readonly Dictionary<string, SettingSpec> ThresholdSpecs = Specs
        .Where(spec => spec.Id.EndsWith(".threshold", StringComparison.Ordinal))
        .ToDictionary(spec => spec.Id, spec => spec, StringComparer.Ordinal);

    private readonly AlertsPageServices services;
    private readonly SetupNavigator? navigator;
    private readonly List<AlertRowViewModel> rows = [];
    private readonly List<AlertCardViewModel> cards = [];
    private readonly SetupPartCommand keepCommand;
    private readonly SetupPartCommand turnOffCommand;
    private readonly SetupPartCommand openRolesCommand;
    private readonly SeenDaysRowViewModel seenDays;

    private IReadOnlyDictionary<string, int>? counts;
    private IReadOnlyList<string> acknowledgeNames = [];
    private CancellationTokenSource? counting;
    private AlertRowViewModel? confirming;

    /// <summary>
    /// Builds the page: a row for each alert the edition contains, while the alert centre is in the
    /// build, then the cards that group those rows and the two columns the cards sit in.
    /// </summary>
    public AlertsPageViewModel(ILocaliser localiser, AlertsPageServices services, SetupNavigator? navigator = null)
        : base(localiser, NavigationDestination.SetupAlerts, SetupAlertsStringKeys.Menu, navigator)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.navigator = navigator;
        keepCommand = new SetupPartCommand(KeepItOn);
        turnOffCommand = new SetupPartCommand(TurnItOff);
        openRolesCommand = new SetupPartCommand(() => navigator?.NavigateTo(NavigationDestination.StaffRoles, null, null));

        bool hasAlertCentre = services.InBuild(Feature.StaffAlert);
        // Rows appear only while the alert centre is in the build, and then only those whose own
        // feature is in it; an alert with no feature of its own is kept whenever the alert centre
        // is.
        foreach (AlertKind kind in Kinds.Where(kind => hasAlertCentre && services.InBuild(kind.Feature)))
        {
            bool isOn = services.Settings.Effective(kind.Enabled, services.Scope).Value;
            // An alert with no waiting time keeps 0 here; its row then has no number setting
            // attached.
            long threshold = kind.Threshold is { } definition ? services.Settings.Effective(definition, services.Scope).Value : 0;
            AlertRowViewModel row = new(this, kind, isOn, threshold);
            // Each lambda passed to the setting below reads through this local, so every switch's
            // dirty, shipped and reset checks are tied to its own row rather than to one shared
            // loop variable.
            AlertRowViewModel captured = row;
            SettingRowViewModel onSwitch = RegisterSetting(
                EnabledSpecs[kind.Enabled.Id],
                () => !Equals(captured.IsOn, captured.SavedOn),
                () => !Equals(captured.IsOn, captured.ShippedOn),
                () => captured.PutOn(captured.ShippedOn));
            captured.Attach(
                onSwitch,
                kind.Threshold is { } number
                    ? RegisterSetting(
                        ThresholdSpecs[number.Id],
                        captured.IsNumberDirty,
                        captured.NumberDiffersFromShipped,
                        captured.ResetNumber)
                    : null);
            rows.Add(captured);
        }

        seenDays = new SeenDaysRowViewModel(this, services.Settings.Effective(SettingsCatalog.AlertSeenDays, services.Scope).Value);
        seenDays.Attach(RegisterSetting(
            SeenDaysSpec,
            seenDays.IsNumberDirty,
            seenDays.NumberDiffersFromShipped,
            seenDays.ResetNumber));

        // One card per kind that has rows; the counter card also stands for the alert centre, so it
        // is there whenever the alert centre is in the build.
        foreach (AlertCardKind card in Enum.GetValues<AlertCardKind>())
        {
            // Rows keep the order of Kinds, so each card lists its alerts in that order.
            AlertRowViewModel[] inCard = [.. rows.Where(row => row.Kind.Card == card)];
            // The counter card is kept even when it has no rows of its own, because it also stands
            // for the alert centre.
            bool centre = card == AlertCardKind.Counter && hasAlertCentre;

            if (inCard.Length != 0 || centre)
            {
                cards.Add(new AlertCardViewModel(localiser, card, inCard, centre, null));
            }
        }

        List<AlertCardViewModel> left = [];
        // Cards keep the order of the card kinds, so the order within each column follows that
        // enum rather than this filter.
        left.AddRange(cards.Where(card => card.Kind is AlertCardKind.Counter or AlertCardKind.Stock));
        LeftCards = new ReadOnlyCollection<AlertCardViewModel>(left);

        List<AlertCardViewModel> right = [];
        right.AddRange(cards.Where(card => card.Kind is AlertCardKind.Money or AlertCardKind.Backup));
        RightCards = new ReadOnlyCollection<AlertCardViewModel>(right);

        RefreshWhenShown(() =>
        {
            // Loading starts before counting, and only the load is handed back to be awaited; the
            // count runs on by itself and is read through Counting.
            Task load = LoadAsync();
            StartCounting();
            return load;
        });
        // Initialise runs last, after every row, card and column exists, since resolving text
        // walks all of them.
        Initialise();
    }

    /// <summary>Every alert row on the page, in the order of <see cref="Kinds"/>.</summary>
    public IReadOnlyList<AlertRowViewModel> AlertRows => rows;

    /// <summary>The left card column: the stock and counter cards.</summary>
    public IReadOnlyList<AlertCardViewModel> LeftCards { get; }

    /// <summary>The right card column: the backup and money cards.</summary>
    public IReadOnlyList<AlertCardViewModel> RightCards { get; }

    /// <summary>The row of the days to remember what has been seen.</summary>
    public SeenDaysRowViewModel SeenDays => seenDays;

    /// <summary>"Days to remember what you've seen" — above its setting, so the control and what it does read as one.</summary>
    public string SeenHeading { get; private set; } = string.Empty;

    /// <summary>The counting the page started last.</summary>
    public Task Counting { get; private set; } = Task.CompletedTask;

    /// <summary>Whether a count has come back yet.</summary>
    public bool HasCounts => counts is not null;

    /// <summary>The line under the cards: who sees the alerts and, where anyone may acknowledge them, who that is.</summary>
    public string FooterText { get; private set; } = string.Empty;

    /// <summary>The footer line followed by a space, for a line that goes on after it.</summary>
    public string FooterLead => FooterText + " ";

    /// <summary>Whether the page can read who is warned.</summary>
    public bool ShowsFooterRoles => services.Audience is not null;

    /// <summary>Whether the roles line carries a link to roles and permissions.</summary>
    public bool ShowsFooterRolesLink => ShowsFooterRoles && services.CanNavigate(NavigationDestination.StaffRoles);

    /// <summary>Whether the roles line is shown as plain text, with no link.</summary>
    public bool ShowsFooterRolesPlain => ShowsFooterRoles && !ShowsFooterRolesLink;

    /// <summary>The roles line up to its link.</summary>
    public string FooterRolesBefore { get; private set; } = string.Empty;

    /// <summary>The link text in that line.</summary>
    public string FooterRolesLink { get; private set; } = string.Empty;

    /// <summary>The line under the alerts, after the link.</summary>
    public string FooterRolesAfter { get; private set; } = string.Empty;

    /// <summary>The same line whole, with the link as plain text.</summary>
    public string FooterRolesPlain { get; private set; } = string.Empty;

    /// <summary>Opens roles and permissions (<see cref="NavigationDestination.StaffRoles"/>).</summary>
    public ICommand OpenRolesCommand => openRolesCommand;

    /// <summary>Whether the turn-off question is up — there is only ever one.</summary>
    public bool IsConfirmOpen => confirming is not null;

    /// <summary>The row the question is about.</summary>
    public AlertRowViewModel? Confirming => confirming;

    /// <summary>The question's accessible name.</summary>
    public string ConfirmName { get; private set; } = string.Empty;

    /// <summary>The question's title: the alert's own confirm title, or its label.</summary>
    public string ConfirmTitle { get; private set; } = string.Empty;

    /// <summary>The question's lead: the consequence of the alert's switch, or nothing where it has none.</summary>
    public string ConfirmLead { get; private set; } = string.Empty;

    /// <summary>What turning the alert off stops, with the alert's name.</summary>
    public string ConfirmStops { get; private set; } = string.Empty;

    /// <summary>What is still shown once the alert is off, for an alert that has such a line.</summary>
    public string ConfirmStill { get; private set; } = string.Empty;

    /// <summary>The last block of the question: the sibling alert that is still on, or how to turn this one back on.</summary>
    public string ConfirmBack { get; private set; } = string.Empty;

    /// <summary>The line the question shows about what is recorded (<see cref="SetupAlertsStringKeys.ConfirmRecorded"/>).</summary>
    public string ConfirmRecorded { get; private set; } = string.Empty;

    /// <summary>The primary action of the question — "Keep it on".</summary>
    public string KeepText { get; private set; } = string.Empty;

    /// <summary>The destructive action of the question — "Turn it off".</summary>
    public string TurnOffText { get; private set; } = string.Empty;

    /// <summary>Keeps the alert on and closes the question.</summary>
    public ICommand KeepCommand => keepCommand;

    /// <summary>Turns the alert off: the switch stays off, and saving writes it.</summary>
    public ICommand TurnOffCommand => turnOffCommand;

    /// <summary>While something needs confirming, Escape closes the question and nothing else.</summary>
    protected override bool IsDialogOpen => IsConfirmOpen;

    /// <summary>Closing the question keeps the alert on, as Escape does.</summary>
    public void DismissConfirm() => KeepItOn();

    /// <summary>The counts the last count found, by alert.</summary>
    internal IReadOnlyDictionary<string, int>? Counts => counts;

    internal AlertsPageServices Services => services;

    internal SetupNavigator? Navigator => navigator;

    /// <summary>Reads who each card's alerts reach and who may acknowledge them, then redraws the page.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
        => this.LoadPageAsync(
            () => (Audiences: cards.ToDictionary(card => card.Kind, card => AudienceOf(FamilyOf(card.Kind))),
                AcknowledgeNames: services.Audience?.Invoke(Permissions.AlertAcknowledge) ?? []),
            read =>
            {
                foreach (AlertCardViewModel card in cards)
                {
                    card.SetAudience(read.Audiences[card.Kind]);
                }

                acknowledgeNames = read.AcknowledgeNames;
                Refresh();
            },
            cancellationToken);

    /// <summary>Starts a fresh count of what each alert lists.</summary>
    public void StartCounting() => Counting = RefreshCountsAsync();

    /// <summary>
    /// Counts what each alert lists now, by the alert's id; without an evaluator there are no
    /// counts and the page shows none.
    /// </summary>
    private async Task RefreshCountsAsync()
    {
        if (services.Evaluate is not { } evaluate)
        {
            return;
        }

        AlertEvaluation? evaluation = await evaluate(CancellationToken.None);
        counts = evaluation is { } found
            ? found.Rows.GroupBy(alert => alert.Definition.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Sum(alert => alert.Count), StringComparer.Ordinal)
            : null;
        Refresh();
    }

    /// <summary>Writes every changed switch and number; a number that fails its check counts as refused.</summary>
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        UserActor? who = services.Actor();
        if (who is null)
        {
            // With nobody signed in nothing is written: every changed setting is counted as
            // refused, and the result is marked as a permission refusal.
            return new SettingsSaveResult(0, DirtyCount, true, false);
        }

        int applied = 0;
        int refused = 0;
        int permissionRefusals = 0;
        bool licenceLocked = false;

        async Task<bool> WriteAsync(SettingDefinition definition, SettingValue value)
        {
            GuardedOutcome<SettingChangeOutcome> outcome = await services.Administration.ChangeAsync(
                who,
                new SettingChange(definition.Id, SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true),
                cancellationToken);

            // An unchanged result counts as applied as well, so a value that already matched is
            // still taken as saved.
            if (outcome.Verdict is GuardVerdict.Executed
                && outcome.Result!.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
            {
                applied++;
                return true;
            }

            refused++;
            // Permission refusals are counted apart from the rest, so the result only calls the
            // save a permission refusal when every refusal was one.
            permissionRefusals += outcome.Verdict is GuardVerdict.PermissionDenied ? 1 : 0;
            licenceLocked |= outcome.Verdict is GuardVerdict.LicenceLocked;
            return false;
        }

        foreach (AlertRowViewModel row in rows)
        {
            if (!Equals(row.IsOn, row.SavedOn))
            {
                // The wanted value is taken before the await, so the saved value recorded is the
                // one actually written even if the switch moves meanwhile.
                bool wanted = row.IsOn;
                if (await WriteAsync(row.Kind.Enabled, SettingValue.FromFlag(wanted)))
                {
                    // SavedOn only moves on success; a refused switch stays dirty and is tried
                    // again on the next save.
                    row.SavedOn = wanted;
                }
            }

            if (row.Kind.Threshold is { } definition && row.IsNumberDirty())
            {
                // Check runs first, so a blocking error is shown on the field even when the save
                // goes no further.
                row.NumberField.Check();
                if (row.NumberField.TryGetNumber(out decimal days) && !row.NumberField.Blocks)
                {
                    // The field gives a decimal; the cast drops any fraction, so 2.7 days is saved
                    // as 2.
                    long number = (long)days;
                    if (await WriteAsync(definition, SettingValue.FromNumber(number)))
                    {
                        row.SavedNumber = number;
                    }
                }
                else
                {
                    // A number that fails its check is counted as refused without being written,
                    // and is left dirty.
                    refused++;
                }
            }
        }

        if (seenDays.IsNumberDirty())
        {
            seenDays.NumberField.Check();
            if (seenDays.NumberField.TryGetNumber(out decimal days) && !seenDays.NumberField.Blocks)
            {
                long number = (long)days;
                if (await WriteAsync(SettingsCatalog.AlertSeenDays, SettingValue.FromNumber(number)))
                {
                    seenDays.SavedNumber = number;
                }
            }
            else
            {
                refused++;
            }
        }

        // A changed setting can change a count — recount rather than leave the screen saying
        // yesterday's answer.
        if (applied > 0)
        {
            // Recounting happens only when something was applied, since refusals leave the counts
            // as they were.
            StartCounting();
        }

        // A save with no refusals is never reported as a permission refusal, even though 0 equals
        // 0.
        return new SettingsSaveResult(applied, refused, refused > 0 && permissionRefusals == refused, licenceLocked);
    }

    /// <summary>Puts every row back to what was saved.</summary>
    protected override void DiscardCore()
    {
        foreach (AlertRowViewModel row in rows)
        {
            row.Discard();
        }

        seenDays.Discard();
    }

    /// <summary>Every line the page says — the base pass, then each card and row by its own terms.</summary>
    protected override void Resolve()
    {
        // The base pass comes first, then the cards and rows, so the footer and question are built
        // on freshly resolved text.
        base.Resolve();
        foreach (AlertCardViewModel card in cards)
        {
            card.Refresh();
        }

        foreach (AlertRowViewModel row in rows)
        {
            row.Refresh();
        }

        seenDays.Refresh();

        SeenHeading = Localiser.Text(SetupAlertsStringKeys.SeenHeading);

        string covered = Localiser.Text(SetupAlertsStringKeys.FooterDashboard);
        FooterText = acknowledgeNames.Count == 0
            ? covered
            : covered + " " + Localiser.Text(SetupAlertsStringKeys.FooterAcknowledge, Arguments("roles", JoinNames(acknowledgeNames)));
        FooterRolesLink = Localiser.Text(SetupAlertsStringKeys.FooterRolesLink);

        FooterRolesPlain = Localiser.Text(SetupAlertsStringKeys.FooterRoles, Arguments("link", FooterRolesLink));
        // The null character marks where the link goes, since it is assumed not to appear in any
        // translated sentence; the text before and after it become the two halves around the link,
        // so a translation may put the link anywhere in the sentence.
        string marked = Localiser.Text(SetupAlertsStringKeys.FooterRoles, Arguments("link", "\0"));
        int link = marked.IndexOf('\0', StringComparison.Ordinal);
        // Where a translation drops the link placeholder, the whole sentence lands before the link
        // and nothing after it.
        FooterRolesBefore = link < 0 ? marked : marked[..link];
        FooterRolesAfter = link < 0 ? string.Empty : marked[(link + 1)..];

        ConfirmName = Localiser.Text(SetupAlertsStringKeys.ConfirmName);
        ConfirmRecorded = Localiser.Text(SetupAlertsStringKeys.ConfirmRecorded);
        KeepText = Localiser.Text(SetupAlertsStringKeys.ConfirmKeep);
        TurnOffText = Localiser.Text(SetupAlertsStringKeys.ConfirmTurnOff);
        // The question is rebuilt here so an open question follows a change of language; with none
        // open it does nothing.
        ComposeQuestion();
    }

    /// <summary>Two or more names joined with the separator and a final "and"; a single name, or none, as it is.</summary>
    internal string JoinNames(IReadOnlyList<string> names)
        => names.Count >= 2
            ? Localiser.Text(StaffRolesStringKeys.JoinAndTwo, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["first"] = string.Join(Localiser.Text(StaffRolesStringKeys.JoinSeparator), names.Take(names.Count - 1)),
                ["second"] = names[^1],
            })
            : string.Concat(names);

    /// <summary>One named argument for a sentence with a <c>{placeholder}</c>.</summary>
    internal static Dictionary<string, string> Arguments(string name, string value) => new(StringComparer.Ordinal) { [name] = value };

    /// <summary>Turning a notable alert off that was saved on asks first; any other switch just changes.</summary>
    internal void OnSwitched(AlertRowViewModel row, bool on)
    {
        // Setting a switch to the value it already has is ignored, so no question opens twice.
        if (Equals(row.IsOn, on))
        {
            return;
        }

        // The switch goes off at once; the question only decides whether it is turned back on.
        row.PutOn(on);
        // Only a notable alert that is saved on asks first; one that is on but not yet saved goes
        // off without a question.
        if (!on && row.Kind.IsNotable && row.SavedOn)
        {
            confirming = row;
            ComposeQuestion();
            NotifyQuestion();
        }

        Reevaluate();
    }

    /// <summary>Closes the question and turns its alert back on.</summary>
    private void KeepItOn()
    {
        // The row is taken and the question cleared before the switch is put back on, so the
        // change is not seen as a new switch with a question still open.
        AlertRowViewModel? turning = confirming;
        if (turning is null)
        {
            return;
        }

        // TurnItOff leaves the switch off and only clears the question; the write happens when the
        // page is saved.
        confirming = null;
        turning.PutOn(true);
        NotifyQuestion();
        Reevaluate();
    }

    /// <summary>The decision stands: the question's alert stays off and the question closes.</summary>
    private void TurnItOff()
    {
        if (confirming is null)
        {
            return;
        }

        confirming = null;
        NotifyQuestion();
        Reevaluate();
    }

    /// <summary>Builds the question from the row it is about.</summary>
    private void ComposeQuestion()
    {
        AlertRowViewModel? turning = confirming;
        if (turning is null)
        {
            return;
        }

        AlertKind kind = turning.Kind;
        // Without its own confirm title, the alert's label is used as the title.
        ConfirmTitle = kind.ConfirmTitle is { } title ? Localiser.Text(title) : turning.Label;
        ConfirmLead = SettingsStringKeys.Consequence(kind.Enabled) is { } consequence ? Localiser.Text(consequence) : string.Empty;
        ConfirmStops = Localiser.Text(SetupAlertsStringKeys.ConfirmStops, Arguments("name", turning.Label));
        ConfirmStill = kind.ConfirmStill is { } still ? Localiser.Text(still) : string.Empty;
        string? sibling = kind.SiblingId;
        // The sibling is found among the rows on the page, so a sibling not in this edition counts
        // as off, and the question then says how to turn this one back on.
        AlertRowViewModel? turningBack = sibling is null
            ? null
            : rows.FirstOrDefault(candidate => string.Equals(candidate.Kind.Definition.Id, sibling, StringComparison.Ordinal));
        // Only a sibling that is on at this moment, saved or not, is named as still watching.
        ConfirmBack = turningBack is { IsOn: true }
            ? Localiser.Text(SetupAlertsStringKeys.ConfirmSiblingOn, Arguments("name", turningBack.Label))
            : Localiser.Text(SetupAlertsStringKeys.ConfirmBackOn);
    }

    /// <summary>Tells the view the question has changed.</summary>
    private void NotifyQuestion()
    {
        Notify(nameof(IsConfirmOpen));
        Notify(nameof(Confirming));
        Notify(nameof(ConfirmTitle));
        Notify(nameof(ConfirmLead));
        Notify(nameof(ConfirmStops));
        Notify(nameof(ConfirmStill));
        Notify(nameof(ConfirmBack));
    }

    /// <summary>The recount arrived — each row redraws its figure (<see cref="AlertRowViewModel.NotifyCount"/>).</summary>
    private void NotifyCounts()
    {
        // HasCounts is notified first, so the view knows counts exist before each row redraws its
        // figure.
        Notify(nameof(HasCounts));
        foreach (AlertRowViewModel row in rows)
        {
            row.NotifyCount();
        }
    }

    /// <summary>Who a card's alerts reach, or null where the page cannot read audiences.</summary>
    private IReadOnlyList<string>? AudienceOf(PermissionKey family) => services.Audience?.Invoke(family);

    /// <summary>The permission that lets someone see a card's alerts.</summary>
    private static PermissionKey FamilyOf(AlertCardKind card) => card switch
    {
        AlertCardKind.Stock => Permissions.AlertViewStock,
        AlertCardKind.Money => Permissions.AlertViewCredit,
        _ => Permissions.AlertViewOperations,
    };

    /// <summary>The settings an alert writes: its switch, then its waiting time where it has one.</summary>
    private static IEnumerable<SettingSpec> SpecsOf(AlertKind kind)
    {
        // An alert with no feature of its own is filed under the alert centre's feature, as the
        // constructor does when deciding its row.
        Feature feature = kind.Feature ?? Feature.StaffAlert;
        yield return new SettingSpec(
            kind.Enabled.Id,
            kind.Label,
            kind.Hint,
            Synonyms: SetupAlertsStringKeys.Synonyms,
            Feature: feature);

        if (kind.Threshold is { } threshold)
        {
            yield return new SettingSpec(
                threshold.Id,
                SettingsStringKeys.Label(threshold),
                SettingsStringKeys.Explanation(threshold),
                Synonyms: SetupAlertsStringKeys.Synonyms,
                Feature: feature);
        }
    }

    /// <summary>A number formatted the way the settings file stores numbers, whatever the machine's culture.</summary>
    internal static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The top of both number fields, in sync with their rules.</summary>
    internal static int MaximumNumber => MostDaysOrHours;
}
