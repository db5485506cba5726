using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// Network and Sync, one item in the Settings shelf.
///
/// It keeps the one point of entry for the register's name, the switch that lets it work with the
/// other computers of the branch, and the tabs for the computers, the sync, the checks and what is
/// still waiting.
/// </summary>
[EditionFeature(Feature.Sync)]
public sealed partial class NetworkSetupPageViewModel : SettingsPageViewModel
{
    public new static IReadOnlyList<SettingSpec> Specs { get; } = BuildSpecs();

    /// <summary>The tabs, in the order the workspace reads: who is here first, then the sync, then the checks, then what is still waiting.</summary>
    public static IReadOnlyList<SettingsTabSpec> TabSpecs { get; } = new SettingsTabSpec[]
    {
        new(ComputersTab, SetupNetworkStringKeys.TabComputers),
        new(SyncTab, SetupNetworkStringKeys.TabSync),
        new(TestTab, SetupNetworkStringKeys.TabTest),
        new(WaitingTab, SettingsStringKeys.PendingTitle),
    };

    public static readonly TimeSpan PicturesRefreshInterval = TimeSpan.FromSeconds(5);

    public const string ComputersTab = "computers";
    public const string TestTab = "test";

    public const string SyncTab = "sync";

    public const string WaitingTab = "waiting";

    /// <summary>
    /// How many rows the attention list draws before it says that there are more.
    /// </summary>
    public const int AttentionShown = 50;

    private const string ForceWord = "REMOVE";

    private readonly IBranchPresenceQuery presence;
    private readonly IWriteOwnershipQuery ownership;
    private readonly Func<Guid?> provenMaster;
    private readonly IThisTill thisTill;
    private readonly IPairingOffers offers;
    private readonly ITillRemoval removal;
    private readonly IBranchStreamQuery streams;
    private readonly IPendingWorkQuery pending;
    private readonly IFirewallReachabilityQuery firewall;
    private readonly IFirewallRepair repair;
    private readonly IBranchSyncing syncing;
    private readonly ISyncLogExport syncLog;
    private readonly IConflictReview conflicts;
    private readonly ISharedDatasetConflicts sharedConflicts;
    private readonly ISyncIncidentReview incidents;
    private readonly Func<string> networkName;
    private readonly Func<IReadOnlyDictionary<Guid, string>> registerNames;
    private readonly SettingsAdministration administration;
    private readonly SettingScopeContext context;
    private readonly Func<UserActor> actor;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string>? runningVersion;
    private readonly IProductPictureProgress? pictures;
    private readonly IManualAddressProbe? addressProbe;
    private readonly ISplitBrainReport? splitBrain;
    private readonly Func<SettlementSubject, SettleConflictOperation>? settlers;
    private readonly Func<Task<bool>>? sharingRefused;

    private PendingWorkViewModel? waiting;
    private bool ready;
    private NetworkComputerRow? master;
    private NetworkComputerRow? self;
    private NetworkComputerRow? opened;
    private bool workWithOthers;
    private bool addOpen;
    private bool making;
    private DateTimeOffset? addExpiresAt;
    private ConsequenceDialogViewModel? removeDialog;
    private ConsequenceDialogViewModel? switchDialog;
    private bool firewallBlocked;
    private bool testing;
    private int attentionOverflow;
    private bool syncRunning;
    private NetworkFacts? facts;
    private InlineNoticeTone addressTone;
    private bool addressBusy;
    private NetworkAttentionRow? settling;
    private bool settleBusy;
    private readonly List<NetworkComputerRow> others = new();
    private IReadOnlyList<NetworkVersionNoticeRow> versionNotices = Array.Empty<NetworkVersionNoticeRow>();
    private Dictionary<string, string> words = new();
    private bool masterHere = true;
    private bool masterKnown = true;
    private string masterLastText = string.Empty;
    private string thisName = string.Empty;
    private string savedName = string.Empty;
    private string nameAsk = string.Empty;
    private string notice = string.Empty;
    private InlineNoticeTone noticeTone = InlineNoticeTone.Positive;
    private string addCode = string.Empty;
    private string addExpires = string.Empty;
    private string addProblem = string.Empty;
    private string removeReason = string.Empty;
    private string removeReasonProblem = string.Empty;
    private IReadOnlyList<NetworkCheckRow> checks = Array.Empty<NetworkCheckRow>();
    private string testRun = string.Empty;
    private string firewallNotice = string.Empty;
    private readonly ObservableCollection<NetworkAttentionRow> attention = new();
    private readonly ObservableCollection<NetworkHistoryRow> histories = new();
    private string syncNowStatus = string.Empty;
    private InlineNoticeTone syncNowTone = InlineNoticeTone.Positive;
    private string exportLogStatus = string.Empty;
    private InlineNoticeTone exportLogTone = InlineNoticeTone.Positive;
    private string typedAddress = string.Empty;
    private string savedAddress = string.Empty;
    private string addressStatus = string.Empty;
    private readonly ObservableCollection<NetworkSplitBrainRow> splitRows = new();
    private string settleNote = string.Empty;
    private string settleName = string.Empty;
    private string settleProblem = string.Empty;

    public NetworkSetupPageViewModel(
        ILocaliser localiser,
        SetupNavigator navigator,
        IBranchPresenceQuery presence,
        IWriteOwnershipQuery ownership,
        Func<Guid?> provenMaster,
        IThisTill thisTill,
        IPairingOffers offers,
        ITillRemoval removal,
        IBranchStreamQuery streams,
        IPendingWorkQuery pending,
        IFirewallReachabilityQuery firewall,
        IFirewallRepair repair,
        Func<IReadOnlyDictionary<Guid, string>> registerNames,
        SettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        Func<UserActor> actor,
        Func<DateTimeOffset> now,
        IBranchSyncing syncing,
        ISyncLogExport syncLog,
        IConflictReview conflicts,
        ISharedDatasetConflicts sharedConflicts,
        ISyncIncidentReview incidents,
        Func<string> networkName,
        IManualAddressProbe? addressProbe = null,
        ISplitBrainReport? splitBrain = null,
        Func<SettlementSubject, SettleConflictOperation>? settlers = null,
        Func<string>? runningVersion = null,
        IProductPictureProgress? pictures = null,
        Func<Task<bool>>? sharingRefused = null)
        : base(localiser, NavigationDestination.SetupNetwork, SetupNavStringKeys.MenuNetwork, navigator)
    {
        ArgumentNullException.ThrowIfNull(presence);
        ArgumentNullException.ThrowIfNull(ownership);
        ArgumentNullException.ThrowIfNull(provenMaster);
        ArgumentNullException.ThrowIfNull(thisTill);
        ArgumentNullException.ThrowIfNull(offers);
        ArgumentNullException.ThrowIfNull(removal);
        ArgumentNullException.ThrowIfNull(streams);
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(firewall);
        ArgumentNullException.ThrowIfNull(repair);
        ArgumentNullException.ThrowIfNull(registerNames);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(syncing);
        ArgumentNullException.ThrowIfNull(syncLog);
        ArgumentNullException.ThrowIfNull(conflicts);
        ArgumentNullException.ThrowIfNull(sharedConflicts);
        ArgumentNullException.ThrowIfNull(incidents);
        ArgumentNullException.ThrowIfNull(networkName);
        this.presence = presence;
        this.ownership = ownership;
        this.provenMaster = provenMaster;
        this.thisTill = thisTill;
        this.offers = offers;
        this.removal = removal;
        this.streams = streams;
        this.pending = pending;
        this.firewall = firewall;
        this.repair = repair;
        this.registerNames = registerNames;
        this.administration = administration;
        this.context = context;
        this.actor = actor;
        this.now = now;
        this.syncing = syncing;
        this.syncLog = syncLog;
        this.conflicts = conflicts;
        this.sharedConflicts = sharedConflicts;
        this.incidents = incidents;
        this.networkName = networkName;
        this.addressProbe = addressProbe;
        this.splitBrain = splitBrain;
        this.settlers = settlers;
        this.runningVersion = runningVersion;
        this.pictures = pictures;
        this.sharingRefused = sharingRefused;
        Clients = [];
        DeclareTabs(TabSpecs.ToArray());

        // The specs' order is fixed by BuildSpecs: the first two are kept as the name and switch
        // rows.
        NameRow = RegisterSetting(Specs[0]);
        SwitchRow = RegisterSetting(Specs[1]);
        RegisterSetting(Specs[2]);
        RegisterSetting(Specs[3]);
        RegisterSetting(Specs[4]);
        RegisterSetting(Specs[5]);
        RegisterSetting(Specs[6]);
        RegisterSetting(Specs[7]);
        Initialise();

        // The register's own name is not a setting; the page fills it from its own read rather than
        // from the settings.
        savedName = string.Empty;
        // The name field starts empty until the first load has read the till's name.
        thisName = savedName;
        // The switch and the saved address start from the settings' effective values for this
        // scope; the address is trimmed so that spaces alone count as no address.
        workWithOthers = settings.Effective<bool>(SettingsCatalog.BranchNetworkEnabled, ref context).Value;
        savedAddress = settings.Effective<string>(SettingsCatalog.CoordinatorAddress, ref context).Value.Trim();
        // Everything the page shows is read when it is shown, not here; ready is set before
        // BuildWords so a later language change reloads.
        RefreshWhenShown(() => LoadAsync());
        ready = true;
        BuildWords();
    }

    /// <summary>Reads everything the page shows, pictures included, once the page is shown.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        LoadPageAsync(() => ReadFacts(true), facts =>
        {
            // The saved name comes from the register itself.
            savedName = facts.ThisName;
            thisName = savedName;
            Reload(facts);
        }, cancellationToken);

    public SettingRowViewModel NameRow { get; }

    public SettingRowViewModel SwitchRow { get; }

    /// <summary>There is nothing to save in Network, because the register's name and this switch both do as they are told, inside the action that asked.</summary>
    public override bool HasSave => false;

    public PendingWorkViewModel? Waiting => waiting;

    /// <summary>
    /// The waiting count is made on first visit to its tab, and each visit after that refreshes it.
    /// </summary>
    protected override void OnTabSelected(string tabKey)
    {
        // The count reads the database, so it does not happen until someone asks to see it — and
        // asking again refreshes it.
        if (!string.Equals(tabKey, WaitingTab, StringComparison.Ordinal))
            return;
        if (waiting is null)
        {
            waiting = new(Localiser, pending);
            Notify(nameof(Waiting));
        }
        else
            waiting.Refresh();
    }

    protected override string DisplayOnlySubtitle => Localiser.Text(SetupNetworkStringKeys.Subtitle);

    /// <summary>Network has no field draft, so only an open add or remove dialog keeps the shared shelf from moving underneath it.</summary>
    protected override bool IsDialogOpen => addOpen || removeDialog is not null;

    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken) =>
        // Unreachable in practice: Network has no fields.
        Task.FromResult(SettingsSaveResult.AllApplied(0));

    protected override void DiscardCore()
    {
    }

    /// <summary>The page's words, snapshotted once per language.</summary>
    /// <remarks>
    /// It is built from the same keys the page uses, so the words and the page cannot drift.
    /// </remarks>
    public IReadOnlyDictionary<string, string> Words => words;

    public bool IsMasterHere => masterHere;

    /// <summary>True when this computer is a client.</summary>
    /// <remarks>
    /// Kept beside <see cref="ShowsAddressCard"/> rather than folded into it, although both say the same today.
    /// </remarks>
    public bool IsClientView => !masterHere;
    public bool CanAdd => masterHere && opened is null;
    public bool IsList => opened is null;
    public bool IsDetail => opened is not null;
    public NetworkComputerRow? Master => master;
    public string MasterName => master?.Name ?? Words["MasterUnknownName"];
    public string MasterDetail =>
        !masterKnown || master is null
            ? Words["MasterUnknownLine"]
            : master.Detail.Length > 0
                ? master.Detail + " · " + Words["MasterLine"]
                : Words["MasterLine"];
    public string MasterPresence => master?.PresenceText ?? string.Empty;
    public StatusTone MasterPresenceTone => master?.PresenceTone ?? Views.StatusTone.Neutral;
    public bool HasMasterPresence => MasterPresence.Length > 0;
    public bool MasterIsThisComputer => master?.IsThisComputer ?? false;
    public string MasterLastExchange => masterLastText;
    public bool HasMasterLastExchange => masterLastText.Length > 0;

    /// <summary>This build's own version, said once in words — empty off the master.</summary>
    public string MasterVersionText =>
        !masterHere ? string.Empty
        : PeerVersionWire.Strip(runningVersion?.Invoke()) is { Length: > 0 } running
            ? Localiser.Text(SetupNetworkStringKeys.MasterVersion, Args(("version", running)))
            : string.Empty;

    public bool HasMasterVersion => MasterVersionText.Length > 0;

    public IReadOnlyList<NetworkVersionNoticeRow> VersionNotices => versionNotices;

    public bool HasVersionNotices => versionNotices.Count > 0;

    /// <summary>The branch's other registers, shown on the master's page.</summary>
    public ObservableCollection<NetworkComputerRow> Clients { get; }

    public bool HasClients => Clients.Count > 0;

    /// <summary>True when this computer is the master and the branch has no one else yet.</summary>
    public bool HasNoClients => masterHere && Clients.Count == 0;

    /// <summary>The heading over the list, counting the registers in it.</summary>
    public string ClientsHeading => Words["ClientsTitle"] + " · " + Clients.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>This computer, on a client's page — empty on the master's.</summary>
    public IReadOnlyList<NetworkComputerRow> ThisRows => self is not null && !masterHere ? [self] : [];

    /// <summary>The lead-in to the client's card.</summary>
    public string ClientIntroLead => Words["ClientIntroLead"];

    public string ClientIntroText =>
        masterKnown && master is not null
            ? Localiser.Text(SetupNetworkStringKeys.ClientIntroNamed, Args(("name", master.Name)))
            : Words["ClientIntroUnnamed"];

    /// <summary>The picture replica and its arrival, one line — empty off a client or before it is known.</summary>
    /// <remarks>
    /// Derived from nothing but what was last read, like every count on this page: it never
    /// touches the disk. <see cref="RefreshPicturesAsync"/> reads again and raises this, so the
    /// line keeps up with pictures being downloaded in the background.
    /// </remarks>
    public string PicturesLine
    {
        get
        {
            // A master, and a client before its first read, show no line; the out-of-step case
            // counts the missing pictures, not the total.
            if (masterHere || facts?.Pictures is not { } progress) return string.Empty;
            string total = progress.Total.ToString("N0", CultureInfo.CurrentCulture);
            return progress.State switch
            {
                ProductPictureState.AllHeld => Localiser.Plural(
                    SetupNetworkStringKeys.PicturesAllHeld, progress.Total,
                    Args(("count", total))),
                ProductPictureState.Arriving => Localiser.Plural(
                    SetupNetworkStringKeys.PicturesArriving, progress.Total,
                    Args(("held", progress.Held.ToString("N0", CultureInfo.CurrentCulture)),
                        ("count", total))),
                ProductPictureState.NotOnMainComputer => Localiser.Plural(
                    SetupNetworkStringKeys.PicturesNotOnMaster, progress.Missing,
                    Args(("count", progress.Missing.ToString("N0", CultureInfo.CurrentCulture)))),
                _ => string.Empty,
            };
        }
    }

    public bool HasPicturesLine => PicturesLine.Length > 0;

    /// <summary>Re-reads what this computer holds of the master's pictures, only if the page is showing a replica, and reports whether some pictures are still arriving.</summary>
    public async Task<bool> RefreshPicturesAsync()
    {
        if (pictures is null || masterHere || facts is null) return false;
        // The picture read is background progress, so a read that fails simply leaves the
        // previous line standing.
        ProductPictureProgress progress;
        // The read runs off the screen's thread. After the await the page may have become the
        // master or been reloaded, so it checks again before writing, and a stale result never
        // lands on a master's page.
        try { progress = await Task.Run(pictures.Read).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
        if (masterHere || facts is null) return false;
        facts = facts with { Pictures = progress };
        Notify(nameof(PicturesLine));
        Notify(nameof(HasPicturesLine));
        // True only while pictures are still arriving, which the caller can use to decide whether
        // to poll again, every PicturesRefreshInterval.
        return progress.State == ProductPictureState.Arriving;
    }

    /// <summary>The first line of facts, worded for the master or for a client.</summary>
    public string FactLineOne => Words[masterHere ? "FactKeepSelling" : "ClientKeepSelling"];

    /// <summary>The second line of facts, about when a branch's sales arrive.</summary>
    public string FactLineTwo => Words[masterHere ? "FactSalesWait" : "ClientSalesWait"];

    /// <summary>True on the master, where this computer's own card is shown.</summary>
    public bool ShowsThisComputerCard => masterHere;

    /// <summary>
    /// The typed name, untrimmed. Written back only by <see cref="SaveName"/>.
    /// </summary>
    public string ThisName
    {
        get => thisName;
        set
        {
            var typed = value ?? string.Empty;
            if (string.Equals(thisName, typed, StringComparison.Ordinal)) return;
            thisName = typed;
            Notify(nameof(ThisName));
            Notify(nameof(NameChanged));
        }
    }

    /// <summary>True when the typed name, trimmed, differs from the saved one.</summary>
    public bool NameChanged => !string.Equals(thisName.Trim(), savedName, StringComparison.Ordinal);

    /// <summary>What is said when the name has never been set while the network is running, and only then.</summary>
    public string NameAsk => nameAsk;

    public bool HasNameAsk => nameAsk.Length > 0;

    /// <summary>
    /// Whether this computer works with the other computers of the branch. Changing it asks for
    /// the setting to be saved at once.
    /// </summary>
    public bool WorkWithOthers
    {
        get => workWithOthers;
        set
        {
            // applyingSwitch blocks a change arriving while an earlier one is still applying, so a
            // toggle that bounces back cannot start a second apply. The result is not awaited; the
            // operation count is what keeps the page busy meanwhile.
            if (workWithOthers == value || applyingSwitch) return;
            workWithOthers = value;
            Notify(nameof(WorkWithOthers));
            // The setting is Notable: the switch is saved only once its confirmation is accepted.
            switchDialog = new ConsequenceDialogViewModel(Localiser,
                new ConsequenceDialogContent(Words["SwitchConfirmTitle"], Words["SwitchConfirmNote"], Words[value ? "SwitchLabel" : "SwitchOffLabel"]),
                () => { CancelSwitch(null); return ApplySwitchAsync(value); },
                () => CancelSwitch(!value));
            NotifyRemove();
        }
    }

    /// <summary>
    /// Saves the typed name through the till, and reads back what the till now holds.
    /// </summary>
    public void SaveName()
    {
        // The name shown is whatever the till holds afterwards, not what was typed, so a name the
        // till trims or refuses cannot be mistaken for saved.
        var verdict = thisTill.Rename(thisName);
        SetNotice(verdict == TillNameVerdict.Applied ? Words["NameSaved"] : Words["NameUnchanged"], InlineNoticeTone.Positive);
        savedName = thisTill.Name();
        thisName = savedName;
        Notify(nameof(ThisName));
        Notify(nameof(NameChanged));
        Reload();
    }

    /// <summary>Applies the switch, keeping the page busy while it does.</summary>
    private async Task ApplySwitchAsync(bool wanted)
    {
        operations++;
        try { await ApplySwitchCoreAsync(wanted).ConfigureAwait(true); }
        finally { operations--; }
    }

    public string Notice => notice;

    public bool HasNotice => notice.Length > 0;

    public InlineNoticeTone NoticeTone => noticeTone;

    public void ClearNotice() => SetNotice(string.Empty, InlineNoticeTone.Positive);

    private void SetNotice(string text, InlineNoticeTone tone)
    {
        notice = text;
        noticeTone = tone;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(NoticeTone));
    }

    /// <summary>While a code, a sync, a look-up, a settlement or another action is running, the page does not move underneath it.</summary>
    protected override bool IsOperationRunning => making || syncRunning || addressBusy || settleBusy || operations > 0;

    /// <summary>Puts every in-page step away: the open computer, the dialogs, the settlement and every status line.</summary>
    protected override void EndInPageStep()
    {
        opened = null;
        addOpen = false;
        addCode = string.Empty;
        addExpires = string.Empty;
        addExpiresAt = null;
        addProblem = string.Empty;
        removeDialog = null;
        removeReason = string.Empty;
        removeReasonProblem = string.Empty;
        settling = null;
        settleNote = settleName = string.Empty;
        settleProblem = string.Empty;
        // The typed name goes back to the saved one.
        thisName = savedName;
        typedAddress = string.Empty;
        notice = string.Empty;
        firewallNotice = syncNowStatus = exportLogStatus = addressStatus = string.Empty;
        NotifyFlow();
        NotifyAdd();
        NotifyRemove();
        NotifyRemoveReason();
        NotifySettle();
        SetNotice(string.Empty, InlineNoticeTone.Positive);
        SetSyncNow(string.Empty, InlineNoticeTone.Positive);
        SetAddressStatus(string.Empty, InlineNoticeTone.Info);
        Notify(nameof(ThisName));
        Notify(nameof(NameChanged));
        Notify(nameof(TypedAddress));
        Notify(nameof(FirewallNotice));
        Notify(nameof(HasFirewallNotice));
        Notify(nameof(ExportLogStatus));
        Notify(nameof(HasExportLogStatus));
    }

    public NetworkComputerRow? Opened => opened;

    /// <summary>The "not everything is here yet" line above what a computer carries — empty when every row has arrived.</summary>
    public string DetailWaitingLead
    {
        get
        {
            var row = opened;
            if (row is null || !row.HasWaiting) return string.Empty;
            long waiting = row.WaitingCount;
            // The plural is chosen on a count clamped to int; the count itself is not shown in
            // this line.
            return Localiser.Plural(SetupNetworkStringKeys.DetailWaitingLead, (int)Math.Min(waiting, int.MaxValue),
                Args(("name", row.Name)));
        }
    }

    public bool HasDetailWaiting
    {
        get
        {
            var row = opened;
            return row is not null && row.HasWaiting;
        }
    }

    /// <summary>Opens one computer's page — the one thing that happens on a card's Open button.</summary>
    public void OpenComputer(Guid deviceUid)
    {
        opened = others.FirstOrDefault(row => row.DeviceUid == deviceUid);
        NotifyFlow();
    }

    /// <summary>Back to the whole list.</summary>
    public void CloseComputer()
    {
        opened = null;
        NotifyFlow();
    }

    private void NotifyFlow()
    {
        Notify(nameof(Opened));
        Notify(nameof(IsList));
        Notify(nameof(IsDetail));
        Notify(nameof(CanAdd));
        Notify(nameof(DetailWaitingLead));
        Notify(nameof(HasDetailWaiting));
        Notify(nameof(OpenedHistories));
        Notify(nameof(HasOpenedHistories));
    }

    public bool IsAddOpen => addOpen;

    public bool IsDialogOpenNow => addOpen || removeDialog is not null || switchDialog is not null;

    public bool IsMakingCode => making;

    public string AddCode => addCode;

    public bool HasAddCode => addCode.Length > 0;

    public string AddExpires => addExpires;

    public string AddProblem => addProblem;

    public bool HasAddProblem => addProblem.Length > 0;

    /// <summary>Asks the master for a fresh code and opens the dialog on it.</summary>
    public async Task OpenAddAsync(CancellationToken cancellationToken = default)
    {
        // Only the master hands out codes; on a client this does nothing.
        if (!masterHere) return;
        addOpen = true;
        await MakeCodeAsync(cancellationToken);
        NotifyAdd();
    }

    /// <summary>A fresh code, in the dialog already open — the old one is no longer what unlocks anything.</summary>
    public async Task NewCodeAsync(CancellationToken cancellationToken = default) => await MakeCodeAsync(cancellationToken);

    public void CloseAdd()
    {
        addOpen = false;
        addCode = addExpires = addProblem = string.Empty;
        addExpiresAt = null;
        NotifyAdd();
        // A computer that got in while this was open is in the list now, with a page to open.
        Reload();
    }

    private async Task MakeCodeAsync(CancellationToken cancellationToken)
    {
        making = true;
        NotifyAdd();
        // If the offer throws, making stays true and the page stays busy; only a null offer is
        // turned into a problem line. With sharing off nothing listens for the code, so none is made.
        var offer = workWithOthers ? await offers.OfferAsync(cancellationToken).ConfigureAwait(true) : null;
        making = false;
        if (offer is null)
        {
            addCode = addExpires = string.Empty;
            addExpiresAt = null;
            addProblem = Words["AddUnavailable"];
        }
        else
        {
            addCode = PairingCode.ToDisplayString(offer.Code);
            addProblem = string.Empty;
            addExpiresAt = offer.ExpiresAtUtc;
            addExpires = ExpiryText(offer.ExpiresAtUtc);
        }
        NotifyAdd();
    }

    /// <summary>
    /// Rounded up and kept at one or above, so the dialog never says zero minutes while the code is
    /// still valid; for example, 90 seconds left reads as 2 minutes, and 10 seconds as 1.
    /// </summary>
    private string ExpiryText(DateTimeOffset expiresAt)
    {
        var left = Math.Max(1, Math.Ceiling((expiresAt - now()).TotalMinutes));
        return Localiser.Plural(SetupNetworkStringKeys.AddExpires, (int)left);
    }

    /// <summary>Brings the code's time left up to date, and drops the code once it has expired.</summary>
    public void RefreshCodeExpiry()
    {
        // Without a live code there is nothing to count down, and an expired code is dropped with
        // a problem line rather than left on screen.
        if (addExpiresAt is not { } expiresAt || addCode.Length == 0) return;
        if (now() >= expiresAt)
        {
            addCode = addExpires = string.Empty;
            addExpiresAt = null;
            addProblem = Words["AddExpired"];
        }
        else addExpires = ExpiryText(expiresAt);
        NotifyAdd();
    }

    private void NotifyAdd()
    {
        Notify(nameof(IsDialogOpenNow));
        Notify(nameof(IsAddOpen));
        Notify(nameof(IsMakingCode));
        Notify(nameof(AddCode));
        Notify(nameof(HasAddCode));
        Notify(nameof(AddExpires));
        Notify(nameof(AddProblem));
        Notify(nameof(HasAddProblem));
    }

    /// <summary>The remove dialog's content, or none while no remove is asked for — the dialog and its reason field are one unit, so neither appears without the other.</summary>
    public ConsequenceDialogViewModel? RemoveDialog => removeDialog;

    public bool IsRemoveOpen => removeDialog is not null;

    /// <summary>The switch's confirmation, open while a change of the switch waits for it.</summary>
    public ConsequenceDialogViewModel? SwitchDialog => switchDialog;

    public bool IsSwitchOpen => switchDialog is not null;

    /// <summary>Puts the switch's confirmation away; a declined change puts the switch back.</summary>
    public void CancelSwitch(bool? restore)
    {
        switchDialog = null;
        if (restore is { } back)
        {
            workWithOthers = back;
            Notify(nameof(WorkWithOthers));
        }
        NotifyRemove();
    }

    /// <summary>
    /// Mandatory before removing a till. The request is refused while this is empty, with the
    /// refusal kept visible below the field.
    /// </summary>
    public string RemoveReason
    {
        get => removeReason;
        set
        {
            var typed = value ?? string.Empty;
            if (string.Equals(removeReason, typed, StringComparison.Ordinal)) return;
            removeReason = typed;
            removeReasonProblem = string.Empty;
            Notify(nameof(RemoveReason));
            Notify(nameof(RemoveReasonProblem));
            Notify(nameof(HasRemoveReasonProblem));
        }
    }

    public string RemoveReasonProblem => removeReasonProblem;

    public bool HasRemoveReasonProblem => removeReasonProblem.Length > 0;

    public void BeginRemove()
    {
        var row = opened;
        if (row is null) return;
        removeReason = removeReasonProblem = string.Empty;
        NotifyRemoveReason();
        removeDialog = BuildRemoveDialog(row, null, false);
        NotifyRemove();
    }

    private ConsequenceDialogViewModel BuildRemoveDialog(NetworkComputerRow row, string? holdingNote, bool force)
    {
        var args = Args(("name", row.Name));
        return new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(SetupNetworkStringKeys.RemoveDialogTitle, args),
                holdingNote ?? Localiser.Text(SetupNetworkStringKeys.RemoveDialogNote, args),
                Localiser.Text(SetupNetworkStringKeys.RemoveConfirm, args),
                Localiser.Text(SetupNetworkStringKeys.RemoveKeep),
                null,
                force ? ForceWord : null,
                true,
                null,
                null),
            () => ConfirmRemoveAsync(row, force),
            CancelRemove);
    }

    /// <summary>Puts the dialog away without the reason being thrown out with it.</summary>
    public void CancelRemove()
    {
        removeDialog = null;
        NotifyRemove();
    }

    /// <summary>
    /// The reason is checked here, not when the dialog opens, so a dialog that was cancelled and
    /// opened again still holds the reason typed before.
    /// </summary>
    private async Task ConfirmRemoveAsync(NetworkComputerRow row, bool force)
    {
        if (string.IsNullOrWhiteSpace(removeReason))
        {
            // The dialog stays open rather than closing as if the removal ran.
            removeReasonProblem = Words["RemoveReasonNeeded"];
            Notify(nameof(RemoveReasonProblem));
            Notify(nameof(HasRemoveReasonProblem));
            return;
        }
        operations++;
        TillRemovalOutcome outcome;
        try { outcome = await removal.RemoveAsync(row.DeviceUid, removeReason.Trim(), force).ConfigureAwait(true); }
        finally { operations--; }

        // The first pass is not forced; a till that still holds data is met with the dialog built
        // again with the force word and a note of what would be lost, and only confirming that
        // second dialog passes force through.
        if (outcome.Verdict == TillRemovalVerdict.RefusedStillHolding)
        {
            // The till still holds data: the dialog is rebuilt to ask again, this time with the
            // word that forces the removal.
            removeDialog = BuildRemoveDialog(row, HoldingNote(row, outcome), force: true);
            NotifyRemove();
            return;
        }

        // The name the removal reports is preferred, and the row's own name is used when it comes
        // back blank.
        var name = string.IsNullOrWhiteSpace(outcome.TillName) ? row.Name : outcome.TillName;
        var message = Localiser.Text(RemoveKeyFor(outcome.Verdict), Args(("name", name)));
        SetNotice(message, outcome.Verdict is TillRemovalVerdict.Removed or TillRemovalVerdict.AlreadyRemoved
            ? InlineNoticeTone.Positive
            : InlineNoticeTone.Warning);
        removeDialog = null;
        // After a failure the reason and the open computer are kept, so the user can try again
        // without typing it a second time.
        if (outcome.Verdict is TillRemovalVerdict.Removed or TillRemovalVerdict.AlreadyRemoved)
        {
            removeReason = string.Empty;
            opened = null;
        }
        NotifyRemove();
        NotifyRemoveReason();
        NotifyFlow();
        Reload();
    }

    private static ResourceKey RemoveKeyFor(TillRemovalVerdict verdict) => verdict switch
    {
        TillRemovalVerdict.Removed => SetupNetworkStringKeys.RemoveDone,
        TillRemovalVerdict.AlreadyRemoved => SetupNetworkStringKeys.RemoveAlready,
        TillRemovalVerdict.NotFound => SetupNetworkStringKeys.RemoveNotFound,
        TillRemovalVerdict.RefusedThisComputer => SetupNetworkStringKeys.RemoveThisComputer,
        TillRemovalVerdict.NotAllowed => SetupNetworkStringKeys.RemoveNotAllowed,
        _ => SetupNetworkStringKeys.RemoveFailed,
    };

    /// <summary>The dialog's explanation, rewritten for the pass that cannot be reversed.</summary>
    private string HoldingNote(NetworkComputerRow row, TillRemovalOutcome outcome)
    {
        var held = outcome.Holdings;
        // When the evidence is incomplete the counts are worded as "at least", since more may be
        // held than was seen.
        string partOne = Localiser.Text(held.EvidenceIsComplete ? SetupNetworkStringKeys.RemoveHolding : SetupNetworkStringKeys.RemoveHoldingAtLeast,
            Args(("sales", held.UnreceivedOperations.ToString(CultureInfo.CurrentCulture)),
                ("baskets", held.HeldBaskets.ToString(CultureInfo.CurrentCulture))));
        return Localiser.Text(SetupNetworkStringKeys.RemoveHoldingNote, Args(("holding", partOne), ("name", row.Name)));
    }

    private void NotifyRemove()
    {
        Notify(nameof(IsDialogOpenNow));
        Notify(nameof(RemoveDialog));
        Notify(nameof(IsRemoveOpen));
        Notify(nameof(SwitchDialog));
        Notify(nameof(IsSwitchOpen));
    }

    private void NotifyRemoveReason()
    {
        Notify(nameof(RemoveReason));
        Notify(nameof(RemoveReasonProblem));
        Notify(nameof(HasRemoveReasonProblem));
    }

    public IReadOnlyList<NetworkCheckRow> Checks => checks;

    public string TestRunText => testRun;

    public bool FirewallBlocked => firewallBlocked;

    public string FirewallNotice => firewallNotice;

    public bool HasFirewallNotice => firewallNotice.Length > 0;

    public bool IsTesting => testing;

    public bool CanTestAgain => !testing;

    public string TestAgainLabel => Words[testing ? "TestTesting" : "TestAgain"];

    /// <summary>
    /// Runs the checks again, reading on a background thread so it never stalls the screen.
    /// <para>
    /// The deliberate pause is the feedback the button owes: the re-reading itself is too fast
    /// for anyone to see.
    /// </para>
    /// </summary>
    public async Task TestAgainAsync()
    {
        // A second press while testing does nothing.
        if (testing) return;
        testing = true;
        NotifyTesting();
        try
        {
            // The read and a half-second pause run side by side, so the button shows it is working
            // even when the read is instant, and never takes longer than the slower of the two.
            var read = Task.Run(() => ReadFacts(true));
            await Task.WhenAll(read, Task.Delay(TimeSpan.FromMilliseconds(500))).ConfigureAwait(true);
            Reload(await read.ConfigureAwait(true));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            testRun = Words["TestFailed"];
            Notify(nameof(TestRunText));
        }
        finally
        {
            testing = false;
            NotifyTesting();
        }
    }

    private void NotifyTesting()
    {
        Notify(nameof(IsTesting));
        Notify(nameof(CanTestAgain));
        Notify(nameof(TestAgainLabel));
    }

    /// <summary>Opens the Test tab, where the checks are shown on the page itself.</summary>
    public void ShowTestTab() => SelectTab(TestTab);

    /// <summary>
    /// Asks the firewall to let this program through, then reads again so the warning goes with
    /// it. Every answer, including "already allowed", ends in a line on the page.
    /// </summary>
    public async Task AllowInWindowsAsync(CancellationToken cancellationToken = default)
    {
        // Only offered while the firewall check failed; the page reloads before wording the
        // result, so the blocked warning goes away first.
        if (!firewallBlocked) return;
        operations++;
        FirewallRepairOutcome outcome;
        try { outcome = await repair.RepairAsync(cancellationToken).ConfigureAwait(true); }
        finally { operations--; }
        Reload();
        firewallNotice = Localiser.Text(outcome.Verdict switch
        {
            FirewallRepairVerdict.Repaired => SetupNetworkStringKeys.FwRepaired,
            FirewallRepairVerdict.AlreadyCorrect => SetupNetworkStringKeys.FwAlready,
            FirewallRepairVerdict.RefusedByPolicy => SetupNetworkStringKeys.FwPolicy,
            FirewallRepairVerdict.Declined => SetupNetworkStringKeys.FwDeclined,
            FirewallRepairVerdict.PerUserInstallation => SetupNetworkStringKeys.FwPerUser,
            FirewallRepairVerdict.NotAllowed => SetupNetworkStringKeys.FwNotAllowed,
            _ => SetupNetworkStringKeys.FwFailed,
        });
        Notify(nameof(FirewallNotice));
        Notify(nameof(HasFirewallNotice));
    }

    /// <summary>What is wrong, or being held up, across this device and every branch device — at most fifty rows rather than a list that grows without end.</summary>
    public ObservableCollection<NetworkAttentionRow> Attention => attention;

    public bool HasAttention => attention.Count > 0;

    public bool HasNoAttention => attention.Count == 0;

    /// <summary>Says that rows were left out of <see cref="Attention"/> for being past the shown cap.</summary>
    public string AttentionMore =>
        attentionOverflow <= 0
            ? string.Empty
            : Localiser.Text(SetupNetworkStringKeys.AttentionShownMore,
                Args(("count", AttentionShown.ToString(CultureInfo.CurrentCulture))));

    /// <summary>True when there really is something beyond the shown rows.</summary>
    public bool HasAttentionMore => attentionOverflow > 0;

    /// <summary>One row per stream in the sync history.</summary>
    public ObservableCollection<NetworkHistoryRow> Histories => histories;

    public bool HasHistories => histories.Count > 0;

    public bool HasNoHistories => histories.Count == 0;

    /// <summary>The open computer's own history rows, or none when no computer with an ordinal is open.</summary>
    public IReadOnlyList<NetworkHistoryRow> OpenedHistories
    {
        get
        {
            var row = opened;
            if (row is null || row.Ordinal <= 0) return [];
            var rows = new List<NetworkHistoryRow>();
            // Histories are matched to the open computer by ordinal; a computer with no ordinal
            // above zero has none.
            rows.AddRange(histories.Where(history => history.Ordinal == row.Ordinal));
            return rows;
        }
    }

    public bool HasOpenedHistories => OpenedHistories.Count > 0;

    /// <summary>True while a manual sync is in flight — its own gate, beside <c>making</c>, so running it cannot be stopped by running something else.</summary>
    public bool IsSyncing => syncRunning;

    public bool CanSyncNow => !syncRunning;

    public string SyncNowLabel => Words[syncRunning ? "SyncNowWorking" : "SyncNow"];

    public string SyncNowStatus => syncNowStatus;

    public bool HasSyncNowStatus => syncNowStatus.Length > 0;

    public InlineNoticeTone SyncNowTone => syncNowTone;

    /// <summary>Runs one sync round now and says how it went.</summary>
    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        // A second press while running does nothing. The switch being off is answered with a
        // sentence, without trying a round.
        if (syncRunning) return;
        if (!workWithOthers)
        {
            // Off is a deliberate answer about this computer, so it earns a sentence rather than
            // a round.
            SetSyncNow(Words["SyncNowOff"], InlineNoticeTone.Warning);
            return;
        }
        syncRunning = true;
        NotifySyncRunning();
        try
        {
            var outcome = await syncing.SyncNowAsync(cancellationToken).ConfigureAwait(true);
            var (key, tone) = SyncSentence(outcome);
            SetSyncNow(
                Localiser.Text(key, Args(("operations", outcome.Operations.ToString(CultureInfo.CurrentCulture)), ("tills", (outcome.Sent > 0 ? outcome.Sent : outcome.UpToDate).ToString(CultureInfo.CurrentCulture)), ("failed", outcome.Failed.ToString(CultureInfo.CurrentCulture)))),
                tone);
        }
        catch (OperationCanceledException) { SetSyncNow(string.Empty, InlineNoticeTone.Positive); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { SetSyncNow(Words["SyncNowError"], InlineNoticeTone.Warning); }
        finally
        {
            syncRunning = false;
            NotifySyncRunning();
        }

        // Read again, so the page shows what the round changed.
        Reload();
    }

    /// <summary>
    /// Tests are in order: nobody tried, then everybody failed, then anything arrived, and only
    /// then a partial failure. So a round where something arrived still reads as positive even if
    /// some tills failed.
    /// </summary>
    private (ResourceKey Key, InlineNoticeTone Tone) SyncSentence(SyncNowOutcome outcome)
    {
        if (outcome.Tried == 0)
            return masterHere
                ? (SetupNetworkStringKeys.SyncNowNobodyMaster, InlineNoticeTone.Info)
                : (SetupNetworkStringKeys.SyncNowNobodyClient, InlineNoticeTone.Warning);
        if (outcome.Failed == outcome.Tried)
            return (masterHere ? SetupNetworkStringKeys.SyncNowAllFailedMaster : SetupNetworkStringKeys.SyncNowAllFailedClient, InlineNoticeTone.Warning);
        if (outcome.Operations > 0)
            return (SetupNetworkStringKeys.SyncNowArrived, InlineNoticeTone.Positive);
        return outcome.Failed > 0
            ? (SetupNetworkStringKeys.SyncNowSomeFailed, InlineNoticeTone.Warning)
            : (SetupNetworkStringKeys.SyncNowUpToDate, InlineNoticeTone.Positive);
    }

    private void SetSyncNow(string text, InlineNoticeTone tone)
    {
        syncNowStatus = text;
        syncNowTone = tone;
        Notify(nameof(SyncNowStatus));
        Notify(nameof(HasSyncNowStatus));
        Notify(nameof(SyncNowTone));
    }

    private void NotifySyncRunning()
    {
        Notify(nameof(IsSyncing));
        Notify(nameof(CanSyncNow));
        Notify(nameof(SyncNowLabel));
    }

    public string ExportLogStatus => exportLogStatus;

    public bool HasExportLogStatus => exportLogStatus.Length > 0;

    public InlineNoticeTone ExportLogTone => exportLogTone;

    /// <summary>
    /// Writes this terminal's sync log to a file, and says where it went.
    /// </summary>
    public void ExportSyncLog()
    {
        // The path is only read on Exported, where the export gives one.
        var result = syncLog.Export();
        var (text, tone) = result.Verdict switch
        {
            SyncLogExportVerdict.Written => (Localiser.Text(SetupNetworkStringKeys.SyncLogWritten, Args(("path", result.Path!))), InlineNoticeTone.Positive),
            SyncLogExportVerdict.NothingRecorded => (Words["SyncLogEmpty"], InlineNoticeTone.Info),
            _ => (Words["SyncLogFailed"], InlineNoticeTone.Warning),
        };
        exportLogStatus = text;
        exportLogTone = tone;
        Notify(nameof(ExportLogStatus));
        Notify(nameof(HasExportLogStatus));
        Notify(nameof(ExportLogTone));
    }

    /// <summary>
    /// Histories and attention are cleared and rebuilt from this read every time, never appended
    /// to, so a settled conflict or a vanished stream drops off at the next reload.
    /// </summary>
    private void ReadSyncFacts(BranchPresence branch, IReadOnlyList<BranchStreamRow> told, DateTimeOffset at)
    {
        // Rebuilt from its own read every time, the way the computers list is — never appended
        // to, because a row that is gone must go, not linger.
        histories.Clear();
        foreach (var stream in told)
            histories.Add(HistoryOf(stream, branch, at));

        attention.Clear();
        attentionOverflow = 0;
        var items = new List<(long Asked, NetworkAttentionRow Row)>();

        // Conflicts and incidents, each carrying the uid a settlement is decided from.
        bool masterHere = MaySettle();
        foreach (var conflict in facts!.Conflicts)
        {
            items.Add((conflict.DetectedAtUtc, new(
                Localiser.Text(SetupNetworkStringKeys.ConflictVersions, Args(("arrival", Shortened(conflict.ArrivalUid)), ("occupant", Shortened(conflict.OccupantUid)))),
                Localiser.Text(SetupNetworkStringKeys.ConflictWhere, Args(("ordinal", conflict.DeviceOrdinal.ToString(CultureInfo.CurrentCulture)), ("seq", conflict.Seq.ToString(CultureInfo.CurrentCulture)), ("when", Rendered(conflict.DetectedAtUtc, at)))),
                Words[masterHere ? "ConflictOptionsCanSettle" : "ConflictOptions"],
                SettlementSubject.RecordClash, conflict.Uid, null, "", masterHere,
                ActionLabel(SettlementSubject.RecordClash))));
        }
        foreach (var incident in facts.Incidents)
        {
            items.Add((incident.DetectedAtUtc, new(
                Words[IncidentWord(incident.Reason)],
                Localiser.Text(SetupNetworkStringKeys.IncidentWhere, Args(("ordinal", incident.PeerDeviceOrdinal.ToString(CultureInfo.CurrentCulture)), ("when", Rendered(incident.DetectedAtUtc, at)))),
                Words[masterHere ? "IncidentOptionsCanSettle" : "IncidentOptions"],
                SettlementSubject.Incident, incident.Uid, null, "", masterHere,
                ActionLabel(SettlementSubject.Incident))));
        }
        // A shared record that has no right place: a version of it that cannot be filed, or two
        // devices' account of the same product or account.
        var accounts = new List<NetworkAttentionRow>();
        foreach (var refusal in facts.Accounts)
        {
            if (refusal.Reason == SharedRefusalReason.DirectoryClash)
                accounts.Add(new(
                    Localiser.Text(SetupNetworkStringKeys.DirectoryVersions, Args(("subject", refusal.Subject), ("here", Shortened(refusal.Held)), ("there", Shortened(refusal.Arriving)))),
                    Words["DirectoryWhere"],
                    Words["DirectoryOptions"],
                    null, Guid.Empty, null, "", false, ""));
            else if (refusal.Reason == SharedRefusalReason.NaturalKeyClash)
                accounts.Add(new(
                    Localiser.Text(SetupNetworkStringKeys.ProductVersions, Args(("key", refusal.Subject), ("here", Shortened(refusal.Held)), ("there", Shortened(refusal.Arriving)))),
                    Words["ProductWhere"],
                    Words[masterHere ? "ProductOptionsCanSettle" : "ProductOptions"],
                    SettlementSubject.ProductClash, refusal.Arriving,
                    refusal.Held == Guid.Empty ? null : refusal.Held,
                    refusal.Subject, masterHere,
                    ActionLabel(SettlementSubject.ProductClash)));
            else if (refusal.Reason == SharedRefusalReason.ContentMismatch)
                accounts.Add(new(
                    Localiser.Text(SetupNetworkStringKeys.AccountVersions, Args(("username", refusal.Subject), ("here", Shortened(refusal.Held)), ("there", Shortened(refusal.Arriving)))),
                    Words["AccountWhere"],
                    Words[masterHere ? "AccountOptionsCanSettle" : "AccountOptions"],
                    SettlementSubject.AccountClash, refusal.Held, refusal.Arriving, refusal.Subject, masterHere,
                    ActionLabel(SettlementSubject.AccountClash)));
        }

        // Shared records first; the conflicts and incidents come after, newest first.
        var ordered = accounts.Concat(items.OrderByDescending(item => item.Asked).Select(item => item.Row)).ToList();
        // Cap the shown rows, and say so once.
        foreach (var row in ordered.Take(AttentionShown))
            attention.Add(row);
        // The overflow is only a yes or no for the "more" line; the line states the cap, never how
        // many were left out.
        attentionOverflow = Math.Max(0, ordered.Count - AttentionShown);
    }

    private static string IncidentWord(SyncIncidentReason reason) => reason switch
    {
        SyncIncidentReason.ChunkMalformed => "IncidentChunk",
        SyncIncidentReason.FrameUnreadable => "IncidentFrame",
        SyncIncidentReason.UnknownEntityKind => "IncidentUnknownKind",
        SyncIncidentReason.NegativeStockAfterMerge => "IncidentNegativeStock",
        SyncIncidentReason.CreditLimitExceededAfterMerge => "IncidentCredit",
        SyncIncidentReason.DuplicateCoordinate => "IncidentDuplicate",
        SyncIncidentReason.CoordinateWithoutDocument => "IncidentNoDocument",
        SyncIncidentReason.ImplausibleRemoteStamp => "IncidentClock",
        SyncIncidentReason.DuplicateIdentity => "IncidentDuplicateIdentity",
        SyncIncidentReason.TwoMasterPcs => "IncidentTwoMasters",
        SyncIncidentReason.ForeignMasterClaim => "IncidentForeignMaster",
        SyncIncidentReason.DuplicateDocument => "IncidentDuplicateDocument",
        SyncIncidentReason.SellerLinkConflict => "IncidentSellerLink",
        SyncIncidentReason.LotClash => "IncidentLotClash",
        _ => "IncidentOther",
    };

    private NetworkHistoryRow HistoryOf(BranchStreamRow stream, BranchPresence branch, DateTimeOffset at)
    {
        int ordinal = stream.Stream.DeviceOrdinal;
        // A stream is matched to its device by ordinal, so a stream whose device is no longer in
        // the branch falls back to the "computer N" heading.
        string name = branch.Devices.FirstOrDefault(row => row.Device.Ordinal == ordinal)?.Device.Name ?? string.Empty;
        string heading = stream.IsThisDevice ? Words["HistoryNameSelf"]
            : !string.IsNullOrWhiteSpace(name) ? name
            : Localiser.Text(SetupNetworkStringKeys.HistoryNameOrdinal, Args(("ordinal", ordinal.ToString(CultureInfo.CurrentCulture))));

        string held = Localiser.Text(SetupNetworkStringKeys.HistoryHeld, Args(("count", stream.HeldThroughSeq.ToString(CultureInfo.CurrentCulture))));
        string claimed = stream.OriginClaimedLatestSeq is long latest
            ? Localiser.Text(SetupNetworkStringKeys.HistoryClaimed, Args(("count", latest.ToString(CultureInfo.CurrentCulture))))
            : Words["HistoryClaimedUnknown"];

        string behind = BehindSentence(stream, branch, at);
        string relay = stream.RelayBehindBy is long relayBehind
            ? Localiser.Text(SetupNetworkStringKeys.HistoryRelayBehind, Args(("count", relayBehind.ToString(CultureInfo.CurrentCulture))))
            : string.Empty;

        return new(ordinal, heading, held, claimed, behind, relay);
    }

    /// <summary>
    /// "N changes behind", dated by when the origin last claimed its count, and worded by whether
    /// that computer can be reached now.
    /// </summary>
    private string BehindSentence(BranchStreamRow stream, BranchPresence branch, DateTimeOffset at)
    {
        // No figure for how far behind means no sentence at all; with a figure but no claimed time
        // the bare count is said, undated.
        if (stream.BehindBy is not long behind) return string.Empty;
        string count = behind.ToString(CultureInfo.CurrentCulture);

        // Without a claimed time there is nothing to date the count by.
        var presence = branch.Devices.FirstOrDefault(row => row.Device.Ordinal == stream.Stream.DeviceOrdinal)?.Presence;
        if (!stream.HasClaimedAt)
            return Localiser.Text(SetupNetworkStringKeys.HistoryBehind, Args(("count", count)));

        string seen = Rendered(stream.OriginClaimedAtUtc!.Value, at);
        // A reachable origin needs no date, since its count is current; an unreachable or unknown
        // one is dated by its last claim.
        return presence switch
        {
            DevicePresence.OnTheNetwork => Localiser.Text(SetupNetworkStringKeys.HistoryBehindReachable, Args(("count", count))),
            DevicePresence.NotHeard => Localiser.Text(SetupNetworkStringKeys.HistoryBehindUnreachable, Args(("count", count), ("at", seen))),
            _ => Localiser.Text(SetupNetworkStringKeys.HistoryBehindAsOf, Args(("count", count), ("at", seen))),
        };
    }

    /// <summary>
    /// The first eight hex digits of the uid, enough to tell two versions apart on screen; for
    /// example, a uid starting 3f2a9c01 shows as "3f2a9c01".
    /// </summary>
    private static string Shortened(Guid uid) => uid.ToString("N")[..8];

    /// <summary>
    /// Every read runs in a fixed order against the same moment: presence first, since the network
    /// name is only asked for while discovery is Waiting, and ownership next, since it decides
    /// whether pictures are read at all.
    /// </summary>
    private NetworkFacts ReadFacts(bool readPictures = false)
    {
        var branch = presence.Read();
        var standing = ownership.Read();
        // A master has no picture replica; a client's is read again only when asked, otherwise
        // the last read is kept.
        var pictureProgress = standing.ThisTerminalOriginates ? null
            : readPictures ? pictures?.Read() : facts?.Pictures;
        return new NetworkFacts(thisTill.Name(), branch, standing, streams.Read(), registerNames(),
            firewall.Read(), pending.Read().TotalCount,
            branch.Discovery is DiscoveryStartVerdict.Started ? networkName() : null,
            conflicts.Unresolved(AttentionShown + 1).ToArray(),
            incidents.Unacknowledged(AttentionShown + 1).ToArray(),
            sharedConflicts.Unresolved().ToArray(),
            splitBrain?.Current().ToArray() ?? [],
            pictureProgress);
    }

    private void Reload() => Reload(ReadFacts());

    /// <summary>
    /// Rebuilds every derived field from one snapshot, then raises every property at the end, so
    /// the bindings never see half a reload. The order matters: the master and the other computers
    /// must be known before the checks, which read others and firewallBlocked, and facts must be
    /// set first because OwnWaiting, BuildChecks, ReadSyncFacts and ReadSplitBrain all read it.
    /// </summary>
    private void Reload(NetworkFacts read)
    {
        facts = read;
        var at = now();
        var branch = read.Branch;
        var standing = read.Standing;
        var told = read.Told;
        var registerNames = read.Registers;
        var reachability = read.Reachability;

        masterHere = standing.ThisTerminalOriginates;
        var proven = provenMaster();
        others.Clear();
        master = null;
        self = null;
        masterKnown = true;
        masterLastText = string.Empty;

        // On the master the master row is this device; on a client it is only the device whose uid
        // matches the proven master, so an unproven or absent master leaves masterRow null and
        // masterKnown false.
        var masterRow = masterHere
            ? branch.Devices.FirstOrDefault(row => row.Device.IsThisDevice)
            : branch.Devices.FirstOrDefault(row => proven is { } uid && row.Device.DeviceUid == uid);

        foreach (var row in branch.Devices)
        {
            bool isMaster = masterRow is not null && row.Device.DeviceUid == masterRow.Device.DeviceUid;
            var computer = Build(row, isMaster, branch.Discovery, told, registerNames, standing, at);
            if (isMaster) master = computer;
            if (row.Device.IsThisDevice) self = computer;
            // Only authorised devices other than this one and the master become rows you can open;
            // pending or refused devices stay out of the list and out of the clients check.
            if (!isMaster && !row.Device.IsThisDevice && row.Device.Authorisation == DeviceAuthorisation.Authorised)
                others.Add(computer);
        }

        // On a client the page heads with the master instead. If there is not one, that is what
        // the no-master state already says — it is not repeated in a second place.
        if (!masterHere)
        {
            masterKnown = master is not null;
            // A client's page lists nobody but the master and itself, so the other computers are
            // dropped even though they were built; as a result ClientsCheck and the version
            // notices only ever count on the master.
            others.Clear();
            if (standing.CoordinatorLastSeenUtc is { } last)
                masterLastText = Localiser.Text(SetupNetworkStringKeys.MasterLast, Args(("time", Rendered(last, at))));
        }

        Clients.Clear();
        if (masterHere) foreach (var row in others) Clients.Add(row);
        versionNotices = [.. others.Where(row => masterHere && row.IsOlder).Select(row => new NetworkVersionNoticeRow(Localiser.Text(SetupNetworkStringKeys.VersionBehindLead, Args(("name", row.Name), ("version", row.VersionText))), Words["VersionBehindText"]))];

        // The open computer is looked up again by uid in the new rows, so a computer removed
        // meanwhile closes its page instead of showing stale figures.
        if (opened is { } before)
            opened = others.FirstOrDefault(row => row.DeviceUid == before.DeviceUid);

        // The name prompt only appears while the network is actually running and no name is saved;
        // a name typed but not yet saved does not count.
        nameAsk = branch.Discovery == DiscoveryStartVerdict.Started && string.IsNullOrWhiteSpace(savedName)
            ? Words["NameAsk"] : string.Empty;

        firewallBlocked = reachability.Verdict is FirewallReachabilityVerdict.BlockedByRule or FirewallReachabilityVerdict.RulesMissing;
        BuildChecks(branch, reachability, at);
        ReadSyncFacts(branch, told, at);
        ReadSplitBrain();
        NotifyAll();
    }

    /// <summary>
    /// Builds one computer's card. Only the master removes, and only authorised devices that are
    /// neither this one nor the master.
    /// </summary>
    private NetworkComputerRow Build(BranchPresenceRow row, bool isMaster, DiscoveryStartVerdict? discovery, IReadOnlyList<BranchStreamRow> told, IReadOnlyDictionary<Guid, string> registers, CoordinatorStanding standing, DateTimeOffset at)
    {
        var device = row.Device;
        var registerName = device.RegisterUid is { } uid && registers.TryGetValue(uid, out var found) ? found : Words["RowNoRegister"];
        var (presenceText, tone) = PresenceOf(row, discovery);
        // Another device's last-seen time comes from presence; this device reports nothing of its
        // own except on a client, where it says so.
        string lastText = device.IsThisDevice
            ? (masterHere ? string.Empty : Words["LastUnreported"])
            : (device.LastSeenUtc is { } seen ? Rendered(seen, at) : Words["LastNever"]);
        var (waitingText, behindDetail, behindRows) = device.IsThisDevice ? OwnWaiting() : WaitingOf(device, told);

        var version = VersionOf(device);
        return new NetworkComputerRow(
            device.DeviceUid,
            string.IsNullOrWhiteSpace(device.Name) ? Words["RowUnnamed"] : device.Name,
            registerName, device.IsThisDevice, isMaster, presenceText, tone,
            lastText, waitingText, behindDetail, behindRows,
            // Only the master removes, and never itself or the master row.
            masterHere && !device.IsThisDevice && !isMaster && device.Authorisation == DeviceAuthorisation.Authorised,
            device.Ordinal, version.Text, version.Note, version.Older);
    }

    /// <summary>
    /// The version a computer runs, and — on the master's page, for other rows only — whether it
    /// is the same as the master's or older.
    /// </summary>
    private (string Text, string Note, bool Older) VersionOf(BranchDeviceRow device)
    {
        string running = PeerVersionWire.Strip(runningVersion?.Invoke());
        string held = device.IsThisDevice ? running : PeerVersionWire.Strip(device.AppVersion);
        string text = held.Length > 0 ? held : Words["VersionUnknown"];
        if (!masterHere || device.IsThisDevice) return (text, string.Empty, false);

        // Any standing but Same or Behind, such as a newer or unparseable version, gets no note and
        // is not flagged.
        switch (PeerVersions.Judge(held, running))
        {
            case PeerVersionStanding.Same:
                return (text, Words["VersionSame"], false);
            case PeerVersionStanding.Behind:
                return (text, string.Empty, true);
            default:
                return (text, string.Empty, false);
        }
    }

    private (string Text, StatusTone Tone) PresenceOf(BranchPresenceRow row, DiscoveryStartVerdict? discovery)
    {
        // This device's own presence says nothing about reachability, so the discovery state
        // stands in for it; with no discovery at all the computer is working alone.
        if (row.Presence == DevicePresence.ThisDevice)
        {
            // On this one the state of the network itself is what decides.
            return discovery switch
            {
                DiscoveryStartVerdict.Started => (Words["PresOn"], Views.StatusTone.Positive),
                DiscoveryStartVerdict.NoNetwork => (Words["PresNoNetwork"], Views.StatusTone.Warn),
                DiscoveryStartVerdict.PortUnavailable => (Words["PresBlocked"], Views.StatusTone.Danger),
                _ => (Words["PresAlone"], Views.StatusTone.Neutral),
            };
        }
        return row.Presence switch
        {
            DevicePresence.OnTheNetwork => (Words["PresOn"], Views.StatusTone.Positive),
            // Anything not heard right now is said as not heard.
            DevicePresence.NotHeard => (Words["PresNotHeard"], Views.StatusTone.Warn),
            _ => (Words["PresNotHeard"], Views.StatusTone.Warn),
        };
    }

    /// <summary>
    /// How many changes of another computer are still waiting, from its live install only, and the
    /// latest time its count was claimed.
    /// </summary>
    private (string Waiting, string Behind, long Rows) WaitingOf(BranchDeviceRow device, IReadOnlyList<BranchStreamRow> told)
    {
        var rows = told.Where(row => row.Stream.DeviceOrdinal == device.Ordinal).ToList();
        if (rows.Count == 0) return (Words["WaitingUnknown"], string.Empty, 0);

        // Summed across epochs would count every operation a reinstalled computer has already
        // committed once over, so only the live epoch is counted.
        long epoch = rows.Max(row => row.Stream.InstallEpoch);
        var current = rows.Where(row => row.Stream.InstallEpoch == epoch).ToList();
        // A computer that has not yet told anyone how many operations it holds has not caught up:
        // a missing answer is not an empty one, so it is named as unknown.
        if (current.All(row => row.OriginClaimedLatestSeq is null))
            return (Words["WaitingUnknown"], string.Empty, 0);
        long behind = current.Sum(row => row.BehindBy ?? 0);
        if (behind == 0) return (Words["WaitingNone"], string.Empty, 0);

        // The "told at" line uses the newest claim among the live streams; when none has a claimed
        // time the line is empty.
        string? seen = current.Where(row => row.HasClaimedAt).Select(row => row.OriginClaimedAtUtc).Max() is { } latest
            ? Localiser.Text(SetupNetworkStringKeys.WaitingTold, Args(("time", Rendered(latest, now()))))
            : string.Empty;
        // The plural form takes an int, so a count past int.MaxValue is clamped for choosing the
        // wording only; the row still carries the full long.
        return (Localiser.Plural(SetupNetworkStringKeys.WaitingCount, (int)Math.Min(behind, int.MaxValue)), seen, behind);
    }

    /// <summary>This computer's own waiting work: a count where there is some, "all up" where there is none.</summary>
    private (string Waiting, string Behind, long Rows) OwnWaiting()
    {
        // This device's own backlog comes from the pending-work total read with the facts, not
        // from the stream table, so it is never "unknown".
        int owed = facts!.Owed;
        return owed == 0
            ? (Words["WaitingNone"], string.Empty, 0)
            : (Localiser.Plural(SetupNetworkStringKeys.WaitingCount, owed), string.Empty, owed);
    }

    private void BuildChecks(BranchPresence branch, FirewallReachabilityReport reachability, DateTimeOffset at)
    {
        var built = new List<NetworkCheckRow>();

        string? name = facts!.NetworkName;
        // A network name is only present while discovery is Waiting, so the named wording only
        // ever appears beside a passed check.
        var (networkWords, networkResult) = branch.Discovery switch
        {
            DiscoveryStartVerdict.Started => ("TestNetworkOk", NetworkCheckResult.Passed),
            DiscoveryStartVerdict.NoNetwork => ("TestNetworkNone", NetworkCheckResult.Failed),
            DiscoveryStartVerdict.PortUnavailable => ("TestNetworkPort", NetworkCheckResult.Failed),
            _ => ("TestNetworkOff", NetworkCheckResult.Unknown),
        };
        // The heading carries which check this is, and the line states what it found.
        built.Add(new(
            Words["TestNetworkTitle"],
            string.IsNullOrWhiteSpace(name) ? Words[networkWords] : Localiser.Text(SetupNetworkStringKeys.TestNetworkOkNamed, Args(("name", name))),
            networkResult));

        built.Add(MasterCheck(branch));

        var (fwWords, fwResult) = reachability.Verdict switch
        {
            FirewallReachabilityVerdict.Reachable => ("TestFwOk", NetworkCheckResult.Passed),
            FirewallReachabilityVerdict.BlockedByRule or FirewallReachabilityVerdict.RulesMissing => ("TestFwBlocked", NetworkCheckResult.Failed),
            FirewallReachabilityVerdict.PolicyControlled => ("TestFwPolicy", NetworkCheckResult.Failed),
            _ => ("TestFwUnknown", NetworkCheckResult.Unknown),
        };
        built.Add(new(Words["TestFwTitle"], Words[fwWords], fwResult));

        // The registers' own line, only while this computer is the master.
        if (masterHere) built.Add(ClientsCheck(branch));

        checks = built;
        // The time of the run is shown in local time with seconds, so two runs in the same minute
        // can still be told apart.
        testRun = Localiser.Text(SetupNetworkStringKeys.TestRun, Args(("time", at.LocalDateTime.ToString("T", CultureInfo.CurrentCulture))));
    }

    /// <summary>
    /// The order of these tests decides the message: with no clients there is nothing to judge, and
    /// a blocked firewall or a stopped network explains every silent client at once, so neither is
    /// pinned on a single computer.
    /// </summary>
    private NetworkCheckRow ClientsCheck(BranchPresence branch)
    {
        string title = Words["TestClientsTitle"];
        if (others.Count == 0) return new(title, Words["TestClientsNone"], NetworkCheckResult.Unknown);
        if (firewallBlocked) return new(title, Words["TestClientsBlocked"], NetworkCheckResult.Failed);
        if (branch.Discovery is null) return new(title, Words["TestClientsOff"], NetworkCheckResult.Failed);

        // Any client not shown as positive counts as not heard, and is named in the failure line.
        var not = others.Where(row => row.PresenceTone != Views.StatusTone.Positive).ToList();
        if (not.Count == 0)
            return new(title, Localiser.Text(SetupNetworkStringKeys.TestClientsAll, Args(("count", others.Count.ToString(CultureInfo.CurrentCulture)))),
                       NetworkCheckResult.Passed);
        return new(title, Localiser.Text(SetupNetworkStringKeys.TestClientsSome, Args(("heard", (others.Count - not.Count).ToString(CultureInfo.CurrentCulture)), ("total", others.Count.ToString(CultureInfo.CurrentCulture)), ("names", string.Join(", ", not.Select(row => row.Name))))),
                   NetworkCheckResult.Failed);
    }

    /// <summary>
    /// Stored times are microseconds since the Unix epoch, cut down to milliseconds here; for
    /// example, 1,000,000 becomes 1,000 ms, one second past the epoch. A time on the same local day
    /// shows as a short time, any other as a short date and time.
    /// </summary>
    private static string Rendered(long epochMicroseconds, DateTimeOffset at)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(epochMicroseconds / 1000L).LocalDateTime;
        return local.Date == at.LocalDateTime.Date ? local.ToString("t", CultureInfo.CurrentCulture)
            : local.ToString("g", CultureInfo.CurrentCulture);
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in pairs) map[name] = value;
        return map;
    }

    private void NotifyAll()
    {
        foreach (var property in new[]
        {
            nameof(IsMasterHere), nameof(IsClientView), nameof(CanAdd),
            nameof(Master), nameof(MasterName), nameof(MasterDetail), nameof(MasterPresence), nameof(MasterPresenceTone),
            nameof(HasMasterPresence), nameof(MasterIsThisComputer), nameof(MasterLastExchange), nameof(HasMasterLastExchange),
            nameof(HasClients), nameof(HasNoClients), nameof(MasterVersionText), nameof(HasMasterVersion), nameof(VersionNotices), nameof(HasVersionNotices), nameof(ClientsHeading), nameof(ThisRows),
            nameof(ClientIntroLead), nameof(ClientIntroText),
            nameof(FactLineOne), nameof(FactLineTwo), nameof(ShowsThisComputerCard),
            nameof(NameAsk), nameof(HasNameAsk), nameof(WorkWithOthers),
            nameof(ThisName), nameof(NameChanged),
            nameof(Opened), nameof(IsList), nameof(IsDetail), nameof(DetailWaitingLead), nameof(HasDetailWaiting),
            nameof(Checks), nameof(TestRunText), nameof(FirewallBlocked),
            nameof(HasAttention), nameof(HasNoAttention), nameof(AttentionMore), nameof(HasAttentionMore),
            nameof(HasHistories), nameof(HasNoHistories), nameof(OpenedHistories), nameof(HasOpenedHistories),
            nameof(ShowsAddressCard), nameof(AddressSavedLine), nameof(HasSavedAddress),
            nameof(PicturesLine), nameof(HasPicturesLine),
            })
            Notify(property);
    }

    // Counts the actions in flight, so the page knows it is busy while any of them runs.
    private int operations;

    private bool applyingSwitch;

    /// <summary>
    /// The words are rebuilt before Reload, because every row reads from Words; before the
    /// constructor has finished, ready is false, so a language change that early does nothing.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        if (!ready) return;
        BuildWords();
        Reload();
        waiting?.Refresh();
    }

    /// <summary>
    /// Every ResourceKey field on the string class becomes an entry under the field's own name,
    /// which is why the page indexes Words by strings such as "TestAgain"; a key that is renamed or
    /// moved into Composed makes those lookups throw, so the strings and the fields must change
    /// together.
    /// </summary>
    private void BuildWords()
    {
        var built = new Dictionary<string, string>(StringComparer.Ordinal);
        // Composed keys are built from parts of their own; every other string on the page is the
        // one its own key says.
        var composed = new HashSet<string>(SetupNetworkStringKeys.Composed);
        foreach (var field in typeof(SetupNetworkStringKeys).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (field.FieldType != typeof(ResourceKey) || composed.Contains(field.Name)) continue;
            if (field.GetValue(null) is ResourceKey key) built[field.Name] = Localiser.Text(key);
        }
        words = built;
        Notify(nameof(Words));
    }

    /// <summary>
    /// Each setting names the tab it is answered on; the last flag marks the name, the switch and
    /// the address.
    /// </summary>
    private static IReadOnlyList<SettingSpec> BuildSpecs() =>
        // Each setting names the tab it is answered on. The constructor keeps the first two as
        // NameRow and SwitchRow, so they stay first.
        [
            new SettingSpec(NameId, SetupNetworkStringKeys.NameLabel, SetupNetworkStringKeys.NameHint,
                ComputersTab, SetupNetworkStringKeys.SynName, null, Feature.Sync, true),
            new SettingSpec(SwitchId, SetupNetworkStringKeys.SwitchLabel, SetupNetworkStringKeys.SwitchHint,
                ComputersTab, null, null, Feature.Sync, true),
            new SettingSpec(TestId, SetupNetworkStringKeys.FactsTest, SetupNetworkStringKeys.RowTestExplanation,
                TestTab, SetupNetworkStringKeys.SynTest, null, Feature.Sync, false),
            new SettingSpec(SyncNowId, SetupNetworkStringKeys.SyncNow, SetupNetworkStringKeys.SyncNowHint,
                SyncTab, SetupNetworkStringKeys.SynSync, null, Feature.Sync, false),
            new SettingSpec(SyncLogId, SetupNetworkStringKeys.SyncLog, SetupNetworkStringKeys.SyncLogHint,
                SyncTab, SetupNetworkStringKeys.SynSyncLog, null, Feature.Sync, false),
            new SettingSpec(AttentionId, SetupNetworkStringKeys.AttentionTitle, SetupNetworkStringKeys.AttentionIntro,
                SyncTab, SetupNetworkStringKeys.SynAttention, null, Feature.Sync, false),
            new SettingSpec(AddressId, SetupNetworkStringKeys.AddrTitle, SetupNetworkStringKeys.AddrHint,
                TestTab, SetupNetworkStringKeys.SynAddress, null, Feature.Sync, true),
            new SettingSpec(WaitingId, SettingsStringKeys.PendingTitle, SetupNetworkStringKeys.WaitingHint,
                WaitingTab, SetupNetworkStringKeys.SynWaiting, null, Feature.Sync, false),
        ];

    public const string NameId = "network.name";

    public const string SwitchId = "network.enabled";

    public const string TestId = "network.connection_test";

    public const string SyncNowId = "network.sync_now";

    public const string SyncLogId = "network.sync_log";

    public const string AttentionId = "network.attention";

    public const string AddressId = "network.master_address";

    public const string WaitingId = "network.waiting";

    /// <summary>True on a client, where the master's address can be typed in by hand.</summary>
    public bool ShowsAddressCard => !masterHere;

    /// <summary>
    /// Null is stored as empty, but the equality check runs on the raw value first, so setting null
    /// over an empty field still raises one notification.
    /// </summary>
    public string TypedAddress
    {
        get => typedAddress;
        set
        {
            if (string.Equals(typedAddress, value, StringComparison.Ordinal)) return;
            typedAddress = value ?? string.Empty;
            Notify(nameof(TypedAddress));
        }
    }

    public string AddressSavedLine =>
        savedAddress.Length != 0
            ? Localiser.Text(SetupNetworkStringKeys.AddrSaved, Args(("address", savedAddress)))
            : Words["AddrNone"];

    public string AddressStatus => addressStatus;

    public bool HasAddressStatus => addressStatus.Length > 0;

    public InlineNoticeTone AddressTone => addressTone;

    public bool HasSavedAddress => savedAddress.Length > 0;

    public bool CanLook => !addressBusy;

    /// <summary>Checks the typed address for a master and, when one answers, saves it.</summary>
    public async Task LookForMasterAsync(CancellationToken cancellationToken = default)
    {
        if (addressBusy) return;
        string typed = typedAddress.Trim();
        if (!ManualMasterAddress.TryParse(typed, out var endpoint, out var problem) || endpoint is null)
        {
            SetAddressStatus(Words[ProblemWord(problem)], InlineNoticeTone.Warning);
            return;
        }
        if (addressProbe is null)
        {
            SetAddressStatus(Words["AddrCannotListen"], InlineNoticeTone.Warning);
            return;
        }
        addressBusy = true;
        Notify(nameof(CanLook));
        try
        {
            // The trimmed text goes to the probe, but the parsed endpoint's text is what gets
            // saved, so the saved form is the normalised one.
            var result = await addressProbe.ProbeAsync(typed, null, cancellationToken).ConfigureAwait(true);
            if (result.Verdict != ManualAddressVerdict.Found)
            {
                var (word, tone) = VerdictWord(result);
                // The probe's own address is preferred in the message, falling back to the typed
                // host when the probe returned none.
                SetAddressStatus(Localiser.Text(KeyFor(word), Args(
                    ("address", result.Address.Length == 0 ? endpoint.Host : result.Address),
                    ("host", endpoint.Host))), tone);
                return;
            }
            if (await SaveAddressAsync(endpoint.Text).ConfigureAwait(true))
            {
                var peer = result.Peer;
                string name = peer is not null && !string.IsNullOrWhiteSpace(peer.Advertisement.Name)
                    ? peer.Advertisement.Name
                    : Words["MasterUnknownName"];
                SetAddressStatus(Localiser.Text(SetupNetworkStringKeys.AddrFound, Args(("name", name), ("address", result.Address))), InlineNoticeTone.Positive);
            }
            else
                SetAddressStatus(Words["AddrRefused"], InlineNoticeTone.Warning);
        }
        catch (OperationCanceledException) { SetAddressStatus(string.Empty, InlineNoticeTone.Info); }
        finally
        {
            addressBusy = false;
            Notify(nameof(CanLook));
        }
    }

    /// <summary>Forgets the saved address, so the master is found on the network again.</summary>
    public async Task ForgetAddressAsync()
    {
        if (await SaveAddressAsync(string.Empty).ConfigureAwait(true))
        {
            typedAddress = string.Empty;
            Notify(nameof(TypedAddress));
            SetAddressStatus(Words["AddrForgotten"], InlineNoticeTone.Positive);
        }
        else
            SetAddressStatus(Words["AddrRefused"], InlineNoticeTone.Warning);
    }

    private void SetAddressStatus(string text, InlineNoticeTone tone)
    {
        addressStatus = text;
        addressTone = tone;
        Notify(nameof(AddressStatus));
        Notify(nameof(HasAddressStatus));
        Notify(nameof(AddressTone));
    }

    private static string ProblemWord(ManualAddressProblem problem) => problem switch
    {
        ManualAddressProblem.Empty => "AddrEmpty",
        ManualAddressProblem.PortNotUsed => "AddrPort",
        ManualAddressProblem.NotAnotherComputer => "AddrSelf",
        _ => "AddrNotAddress",
    };

    /// <summary>
    /// An invalid verdict without a problem falls back to "not an address".
    /// </summary>
    private static (string Word, InlineNoticeTone Tone) VerdictWord(ManualAddressResult result) => result.Verdict switch
    {
        ManualAddressVerdict.NotAnAddress => (ProblemWord(result.Problem.GetValueOrDefault(ManualAddressProblem.NotAnAddress)), InlineNoticeTone.Warning),
        ManualAddressVerdict.NameNotFound => ("AddrNameNotFound", InlineNoticeTone.Warning),
        ManualAddressVerdict.AnotherShop => ("AddrOtherShop", InlineNoticeTone.Warning),
        ManualAddressVerdict.NotTheMasterPc => ("AddrNotMaster", InlineNoticeTone.Warning),
        ManualAddressVerdict.CannotListen => ("AddrCannotListen", InlineNoticeTone.Warning),
        _ => ("AddrNothing", InlineNoticeTone.Warning),
    };

    /// <summary>
    /// Reflection on the field name, like BuildWords; VerdictWord and ProblemWord must name real
    /// fields of SetupNetworkStringKeys, or this throws.
    /// </summary>
    private static ResourceKey KeyFor(string fieldName) =>
        (ResourceKey)typeof(SetupNetworkStringKeys).GetField(fieldName)!.GetValue(null)!;

    public ObservableCollection<NetworkSplitBrainRow> SplitBrainRows => splitRows;

    public bool HasSplitBrain => splitRows.Count > 0;

    private void ReadSplitBrain()
    {
        splitRows.Clear();
        foreach (var finding in facts!.Findings)
        {
            string name = string.IsNullOrWhiteSpace(finding.Name) ? Words["RowUnnamed"] : finding.Name;
            string addresses = string.Join(", ", finding.Addresses);
            var args = Args(("name", name), ("addresses", addresses));
            // Anything that is neither a duplicate identity nor two masters is worded as a foreign
            // master.
            splitRows.Add(finding.Kind switch
            {
                SplitBrainKind.DuplicateIdentity => new NetworkSplitBrainRow(Words["SplitDuplicateLead"],
                    Localiser.Text(finding.InvolvesThisComputer ? SetupNetworkStringKeys.SplitDuplicateThis : SetupNetworkStringKeys.SplitDuplicateText, args)),
                SplitBrainKind.TwoMasterPcs => new NetworkSplitBrainRow(Words["SplitTwoLead"],
                    Localiser.Text(SetupNetworkStringKeys.SplitTwoText, args)),
                _ => new NetworkSplitBrainRow(Words["SplitForeignLead"],
                    Localiser.Text(SetupNetworkStringKeys.SplitForeignText, args)),
            });
        }
        Notify(nameof(HasSplitBrain));
    }

    public NetworkAttentionRow? Settling => settling;

    public bool IsSettling => settling is not null;

    public bool SettleAsksName => settling?.Kind == SettlementSubject.AccountClash;

    public string SettleTitle => settling?.Kind switch
    {
        SettlementSubject.RecordClash => Words["SettleTitleRecord"],
        SettlementSubject.Incident => Words["SettleTitleIncident"],
        SettlementSubject.AccountClash => Words["SettleTitleAccount"],
        SettlementSubject.ProductClash => Words["SettleTitleProduct"],
        _ => string.Empty,
    };

    public string SettleBody => settling?.Kind switch
    {
        SettlementSubject.RecordClash => Words["SettleBodyRecord"],
        SettlementSubject.Incident => Words["SettleBodyIncident"],
        SettlementSubject.AccountClash => Localiser.Text(SetupNetworkStringKeys.SettleBodyAccount, Args(("username", settling!.Subject))),
        SettlementSubject.ProductClash => Words["SettleBodyProduct"],
        _ => string.Empty,
    };

    public string SettleNote
    {
        get => settleNote;
        set
        {
            settleNote = value ?? string.Empty;
            Notify(nameof(SettleNote));
        }
    }

    public string SettleName
    {
        get => settleName;
        set
        {
            settleName = value ?? string.Empty;
            Notify(nameof(SettleName));
        }
    }

    public string SettleProblem => settleProblem;

    public bool HasSettleProblem => settleProblem.Length > 0;

    public bool CanConfirmSettle => !settleBusy;

    /// <summary>Opens the settlement box for a row; an incident is acknowledged at once, without a box.</summary>
    public void BeginSettle(NetworkAttentionRow row)
    {
        // Rows this user may not settle, and rows with no settlement kind, are ignored. An
        // incident is acknowledged at once, with no box and no token to cancel it.
        ArgumentNullException.ThrowIfNull(row);
        if (!row.CanSettle || row.Kind is null) return;
        if (row.Kind == SettlementSubject.Incident)
        {
            _ = SettleAsync(row, false, CancellationToken.None);
            return;
        }
        settling = row;
        settleNote = settleName = string.Empty;
        SetSettleProblem(string.Empty);
        NotifySettle();
    }

    public void CancelSettle()
    {
        settling = null;
        SetSettleProblem(string.Empty);
        NotifySettle();
    }

    public Task ConfirmSettleAsync(CancellationToken cancellationToken = default)
    {
        var row = settling;
        if (row is null) return Task.CompletedTask;
        return SettleAsync(row, true, cancellationToken);
    }

    /// <summary>
    /// The account case must have a name before anything is sent, and a missing user or settler is
    /// refused up front, so the box closes without a call being made. settleBusy keeps two
    /// settlements from overlapping, including an acknowledgement started from a row while the box
    /// is open.
    /// </summary>
    private async Task SettleAsync(NetworkAttentionRow row, bool inBox, CancellationToken cancellationToken)
    {
        if (settleBusy || row.Kind is not { } kind) return;
        if (kind == SettlementSubject.AccountClash && settleName.Trim().Length == 0)
        {
            SetSettleProblem(Words["SettleNameMissing"]);
            return;
        }
        var user = actor();
        if (user is null || settlers is null)
        {
            CloseSettle(Words["SettleRefused"], InlineNoticeTone.Warning);
            return;
        }
        settleBusy = true;
        Notify(nameof(CanConfirmSettle));
        try
        {
            var guarded = await settlers(kind).InvokeAsync(user,
                new ConflictSettlementRequest(kind, row.SubjectUid, row.OtherUid, settleNote.Trim(), settleName.Trim()),
                cancellationToken).ConfigureAwait(true);
            // A guard refusal closes the box; a locked back office gets its own sentence rather
            // than the general refusal.
            if (guarded.Verdict != GuardVerdict.Executed)
            {
                CloseSettle(guarded.Verdict == GuardVerdict.LicenceLocked
                    ? Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : Words["SettleRefused"], InlineNoticeTone.Warning);
                return;
            }
            var outcome = guarded.Result!;
            switch (outcome.Verdict)
            {
                case SettlementVerdict.Settled:
                    // An acknowledged incident closes with an empty notice, since the row going
                    // from the list says enough; a renamed account says the old and new names.
                    CloseSettle(kind == SettlementSubject.AccountClash
                        ? Localiser.Text(SetupNetworkStringKeys.SettleDoneRename, Args(("old", outcome.Before), ("new", outcome.After)))
                        : kind == SettlementSubject.Incident ? string.Empty : Words["SettleDone"], InlineNoticeTone.Positive);
                    break;
                // A name problem keeps the box open with the problem under the field, so a new
                // name can be tried; every other verdict closes it and reloads.
                case SettlementVerdict.NameInvalid:
                    SetSettleProblem(Words["SettleNameInvalid"]);
                    break;
                case SettlementVerdict.NameNotAvailable:
                    SetSettleProblem(Words["SettleNameTaken"]);
                    break;
                case SettlementVerdict.NotInConflict:
                    CloseSettle(Words["SettleNotInConflict"], InlineNoticeTone.Info);
                    break;
                case SettlementVerdict.AlreadySettled:
                    CloseSettle(Words["SettleAlready"], InlineNoticeTone.Info);
                    break;
                default:
                    CloseSettle(Words["SettleUnknown"], InlineNoticeTone.Info);
                    break;
            }
        }
        catch (OperationCanceledException) { CancelSettle(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (inBox) SetSettleProblem(Words["SettleFailed"]);
            else SetNotice(Words["SettleFailed"], InlineNoticeTone.Warning);
        }
        finally
        {
            settleBusy = false;
            Notify(nameof(CanConfirmSettle));
        }
    }

    /// <summary>
    /// Closing the box always reloads, so a settled row leaves the attention list at once.
    /// </summary>
    private void CloseSettle(string notice, InlineNoticeTone tone)
    {
        settling = null;
        SetSettleProblem(string.Empty);
        NotifySettle();
        SetNotice(notice, tone);
        Reload();
    }

    private void SetSettleProblem(string text)
    {
        settleProblem = text;
        Notify(nameof(SettleProblem));
        Notify(nameof(HasSettleProblem));
    }

    private void NotifySettle()
    {
        foreach (var property in new[]
        {
            nameof(Settling), nameof(IsSettling), nameof(SettleAsksName), nameof(SettleTitle),
            nameof(SettleBody), nameof(SettleNote), nameof(SettleName),
        })
            Notify(property);
    }

    /// <summary>
    /// The right to settle is checked for the current user on every reload, so the settle buttons
    /// follow whoever is signed in.
    /// </summary>
    private bool MaySettle() =>
        settlers is not null && actor() is { } user && user.Permissions.Has(Permissions.SyncResolveConflict);

    private string ActionLabel(SettlementSubject kind) => kind switch
    {
        SettlementSubject.RecordClash => Words["SettleAcceptRecord"],
        SettlementSubject.Incident => Words["SettleAcknowledge"],
        SettlementSubject.ProductClash => Words["SettleKeepProduct"],
        _ => Words["SettleRename"],
    };

    /// <summary>
    /// Saves the switch for this register at once; a refused save puts the switch back and says
    /// so, and a saved one reloads the page so the network's state reads fresh.
    /// </summary>
    private async Task ApplySwitchCoreAsync(bool wanted)
    {
        applyingSwitch = true;
        try
        {
            bool saved = await WriteRegisterSettingAsync(SettingsCatalog.BranchNetworkEnabled, SettingValue.FromFlag(wanted), accepted: true).ConfigureAwait(true);
            if (!saved)
            {
                workWithOthers = !wanted;
                Notify(nameof(WorkWithOthers));
                SetNotice(Words["SwitchRefused"], InlineNoticeTone.Warning);
                return;
            }
            // A switch-on is said done only once the channel started; a refused one says so.
            if (wanted && sharingRefused is not null && await sharingRefused().ConfigureAwait(true))
                SetNotice(Words["SwitchRefused"], InlineNoticeTone.Warning);
            else
                SetNotice(Words[wanted ? "SwitchOnDone" : "SwitchOffDone"], InlineNoticeTone.Positive);
            Reload();
        }
        finally { applyingSwitch = false; }
    }

    /// <summary>
    /// Saves the master's address for this register (empty forgets it) and reports whether the
    /// setting took it.
    /// </summary>
    private async Task<bool> SaveAddressAsync(string address)
    {
        operations++;
        try
        {
            if (!await WriteRegisterSettingAsync(SettingsCatalog.CoordinatorAddress, SettingValue.FromText(address)).ConfigureAwait(true))
                return false;
            savedAddress = address.Trim();
            Notify(nameof(AddressSavedLine));
            Notify(nameof(HasSavedAddress));
            return true;
        }
        finally { operations--; }
    }

    /// <summary>
    /// Writes one of the page's register settings; an unchanged value counts as saved, and a
    /// register not yet known, a missing user or any refusal as not saved.
    /// </summary>
    private async Task<bool> WriteRegisterSettingAsync(SettingDefinition definition, SettingValue value, bool accepted = false)
    {
        var user = actor();
        if (user is null || context.UidFor(SettingScope.Register) is not { } register) return false;
        var outcome = await administration.ChangeAsync(user,
            new SettingChange(definition.Id, SettingScope.Register, register, value, accepted)).ConfigureAwait(true);
        return outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange;
    }

    /// <summary>
    /// The master's own line of the test: here when this computer is the master, alone while the
    /// network is off, unknown with no proven master, else heard or silent by its presence.
    /// </summary>
    private NetworkCheckRow MasterCheck(BranchPresence branch)
    {
        string title = Words["TestMasterTitle"];
        if (masterHere)
            return new(title, Localiser.Text(SetupNetworkStringKeys.TestMasterHere, Args(("name", master?.Name ?? thisName))), NetworkCheckResult.Passed);
        if (branch.Discovery is null) return new(title, Words["TestMasterAlone"], NetworkCheckResult.Unknown);
        if (!masterKnown || master is null) return new(title, Words["TestMasterUnknown"], NetworkCheckResult.Failed);
        return master.PresenceTone == Views.StatusTone.Positive
            ? new(title, Localiser.Text(SetupNetworkStringKeys.TestMasterHeard, Args(("name", master.Name))), NetworkCheckResult.Passed)
            : new(title, Localiser.Text(SetupNetworkStringKeys.TestMasterSilent, Args(("name", master.Name))), NetworkCheckResult.Failed);
    }

    /// <summary>
    /// One snapshot of everything a reload reads, so that derived text only ever comes from the
    /// same moment.
    /// </summary>
    private sealed record NetworkFacts(
        string ThisName,
        BranchPresence Branch,
        CoordinatorStanding Standing,
        IReadOnlyList<BranchStreamRow> Told,
        IReadOnlyDictionary<Guid, string> Registers,
        FirewallReachabilityReport Reachability,
        int Owed,
        string? NetworkName,
        IReadOnlyList<ConflictRow> Conflicts,
        IReadOnlyList<SyncIncidentRow> Incidents,
        IReadOnlyList<SharedRefusal> Accounts,
        IReadOnlyList<SplitBrainFinding> Findings,
        ProductPictureProgress? Pictures);
}
