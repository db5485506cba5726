using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.DeviceConflict;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Suppliers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The register-only log-devices page. No document of a sale, no basket, no wallet,
/// no till: registering serials moves no money, so none of a sale's ceremony applies.
/// The page holds devices grouped under the hierarchy they belong to, every group
/// bound to one variant and carrying its own per-row entry, and a page-wide entry-mode
/// switch chooses between scanning each device or pasting the whole product's IMEIs at once.
/// </summary>
[EditionFeature(Feature.InventorySerials)]
public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    private readonly RegisterSerialOperation register;
    private readonly CheckDeviceCodesOperation check;
    private readonly ISerialPageSources sources;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IIdGenerator ids;
    private readonly IDeviceConflict conflict;
    private readonly IDeviceConflictSource conflictFacts;
    private readonly Func<string> country;
    private readonly IWriteOwnershipQuery ownership;
    private readonly SupplierEditorViewModel supplierPanel;
    private readonly SupplierQuickAdd supplierQuickAdd;
    private readonly IDeviceBuying buying;
    private readonly IFundsGuidance fundsGuidance;
    private readonly Func<DateOnly> today;

    private object? conflictOwner;
    private DeviceGroupViewModel? conflictGroup;
    private bool conflictWasOpen;
    private IReadOnlyList<DeviceGroupViewModel>? groupsCache;
    private Func<bool>? refusalCause;
    private DeviceEntryMode? selectedMode;
    private bool posting;
    private bool resolving;
    private int documentVersion;
    private int orderVersion;
    private bool judgeAgain;
    private ConsequenceDialogViewModel? added;
    private Func<IReadOnlyList<Guid>, bool>? printAddedLabels;
    private ConsequenceDialogViewModel? removing;
    private DeviceProductSectionViewModel? removingSection;
    private DeviceGroupViewModel? removingGroup;
    private ConsequenceDialogViewModel? payDialog;
    private DevicePaymentConfirmation? payFor;
    private DevicePaymentConfirmation? confirmedPayment;
    private bool gatePayment;

    private readonly Queue<DeviceRowViewModel> pending = [];
    private readonly HashSet<DeviceRowViewModel> announced = [];
    private string refusalCauseText = string.Empty;
    private string refusal = string.Empty;
    private Task judgeLoop = Task.CompletedTask;
    private Task loading = Task.CompletedTask;
    private string addedNotice = string.Empty;
    private IReadOnlyList<Guid> addedUnits = System.Array.Empty<Guid>();

    public AddSerialsViewModel(
        Localisation.ILocaliser localiser, Core.Formatting.IValueFormatter formatter,
        RegisterSerialOperation register, CheckDeviceCodesOperation check,
        ISerialPageSources sources, IActorSource actors, IPermissionSet permissions, IIdGenerator ids,
        IDeviceConflict? conflict = null, IDeviceConflictSource? conflictFacts = null, Func<string>? country = null, IWriteOwnershipQuery? ownership = null,
        SupplierEditorViewModel? supplierPanel = null, Func<DateOnly>? today = null,
        IDeviceBuying? buying = null, IFundsGuidance? fundsGuidance = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(ids);
        Localiser = localiser;
        Formatter = formatter;
        this.register = register;
        this.check = check;
        this.sources = sources;
        this.actors = actors;
        this.permissions = permissions;
        this.ids = ids;
        // The optional collaborators are stored even when null, using the null-forgiving operator.
        // Every use of them below goes through a null check or an IsOpen guard.
        this.conflict = conflict!;
        this.conflictFacts = conflictFacts!;
        // Without a country source, every group gets an empty country code.
        this.country = country ?? (() => string.Empty);
        this.ownership = ownership!;
        this.supplierPanel = supplierPanel!;
        this.buying = buying!;
        this.fundsGuidance = fundsGuidance!;
        // Without an injected clock, today is the local date on the machine.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        ProductWords = new ProductPickerWords(
            localiser, formatter, note: ListedNoteOf);
        NoteField = new InputField(InputRules.For(InputKind.WorkNote), localiser);
        NoteField.PropertyChanged += OnWorkTyped;
        Sections.CollectionChanged += (_, _) => NotifySections();
        LeaveQuestion = new DraftLeaveQuestion(localiser, ConfirmDiscard);
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialogs();
        // The handler is subscribed only when an editor is given, so the constructor never
        // dereferences a null conflict.
        if (conflict is not null)
            conflict.PropertyChanged += (_, _) => { NotifyDialogs(); OnConflictToggled(); };
        supplierQuickAdd = new SupplierQuickAdd(
            supplierPanel, () => permissions.Has(Permissions.SupplierCreate), localiser);
        if (buying is not null)
        {
            Buying = new DeviceBuyingViewModel(localiser, formatter, buying, permissions, actors, supplierQuickAdd);
            Buying.AddSupplierRequested += (_, typed) => BeginAddSupplier(typed);
            // A seller change reapplies the seller rules first, then reloads that seller's orders;
            // Loading then follows the reload.
            Buying.SellerChanged += (_, _) => { ApplySellerRules(); loading = ReloadOrdersAsync(); };
            // Filling from an order replaces Loading, so a caller awaiting Loading waits for the
            // fill.
            Buying.OrderChosen += (_, order) => loading = FillFromOrderAsync(order);
            Buying.Changed += (_, _) => { ApplySellerRules(); NotifyWork(); };
            Buying.Customer.PropertyChanged += (_, _) => NotifyDialogs();
        }
        if (supplierPanel is not null)
        {
            // A supplier just created or picked becomes the seller. The discard leaves the call
            // unawaited, and it does nothing when buying is not wired.
            supplierPanel.Created += (_, created) => _ = Buying?.ChooseSellerAsync(created.SupplierUid);
            supplierPanel.ExistingChosen += (_, uid) => _ = Buying?.ChooseSellerAsync(uid);
            supplierPanel.Closed += (_, _) => NotifyDialogs();
        }
        // Each page instance gets its own draft key at build time.
        clientKey = ids.NewId();
        PageKeys = new PageKeys(localiser, "devices", new[] { SalesCommand.PageSave, SalesCommand.DeviceCheck });
        // The localised texts are resolved once here, before the first bind.
        Resolve();
    }

    public event EventHandler<string>? Completed;
    public event EventHandler? Left;

    /// <summary>
    /// A section that just appeared rather than the one the surface asked for: the
    /// host scrolls to it once the layout has taken it on, so a reveal is never a
    /// header hidden under the tab strip.
    /// </summary>
    public event EventHandler<DeviceSectionRevealedEventArgs>? SectionRevealed;

    /// <summary>
    /// The host asks which device's page to open, by that device's printed identity;
    /// the host owns navigation, so it is answered by handing that identity outward.
    /// </summary>
    public event EventHandler<string>? OpenDeviceRequested;

    /// <summary>The product search scope: serial-tracked products of the main catalogue.</summary>
    public ProductPickScope ProductScope { get; } = ProductPickScope.SerialTrackedMain;

    /// <summary>The product sections on the page, in order.</summary>
    public ObservableCollection<DeviceProductSectionViewModel> Sections { get; } = [];

    /// <summary>The entry modes offered: scanning device by device, or pasting.</summary>
    public IReadOnlyList<DeviceEntryMode> Modes { get; private set; } = System.Array.Empty<DeviceEntryMode>();

    public string PayAmount { get; private set; } = string.Empty;
    public string PaySeller { get; private set; } = string.Empty;
    public string PayMethod { get; private set; } = string.Empty;
    public string PaySummary { get; private set; } = string.Empty;
    public string PayOwed { get; private set; } = string.Empty;
    public string ProductHint { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string BackText { get; private set; } = string.Empty;
    public string DocumentHeading { get; private set; } = string.Empty;
    public string DevicesHeading { get; private set; } = string.Empty;
    public string ProductPlaceholder { get; private set; } = string.Empty;
    public string ProductBoxName { get; private set; } = string.Empty;
    public string ProductClear { get; private set; } = string.Empty;
    public string FootLine { get; private set; } = string.Empty;
    public string FootHint { get; private set; } = string.Empty;
    public string LocationLabel { get; private set; } = string.Empty;
    public string ReasonLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;
    public string NotePlaceholder { get; private set; } = string.Empty;
    public string ModeName { get; private set; } = string.Empty;
    public string PostLabel { get; private set; } = string.Empty;
    public string NotReadyText { get; private set; } = string.Empty;
    public string NotReadyGo { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;

    public PageKeys PageKeys { get; }
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    /// <summary>The device conflict editor, when one is wired.</summary>
    public IDeviceConflict? Conflict => conflict;

    /// <summary>Settles once the incoming stock records are read and the page is set.</summary>
    public Task Loading => loading;

    private Guid clientKey;

    /// <summary>This draft's identity, for the surface that carries it into the url
    /// and remembers it through a restart.</summary>
    public Guid ClientKey => clientKey;

    /// <summary>The stock item search backing every per-section picker.</summary>
    public IProductPicking ProductSource => sources.Picking;

    /// <summary>The Products page's full search: how the page enlists one more product
    /// from its picker, keeping whatever it already holds.</summary>
    public ILibraryPicking LibrarySource => sources.Library;

    /// <summary>
    /// Every section is its own product picker with its own absence reading and its own
    /// create offer; one label set serves each, since they all ask for the same product.
    /// </summary>
    public ProductPickerWords ProductWords { get; }

    /// <summary>
    /// Where the registered devices stand, offered only when the book holds more than one
    /// real place: a dropdown of exactly one answer is noise.
    /// </summary>
    public bool ShowsLocations => Locations.Count > 1;

    /// <summary>Every offered holding.</summary>
    public ObservableCollection<SerialPlaceChoice> Locations { get; } = [];

    private SerialPlaceChoice? selectedLocation;

    /// <summary>The store the incoming devices are listed at.</summary>
    public SerialPlaceChoice? SelectedLocation
    {
        get => selectedLocation;
        set => selectedLocation = value;
    }

    /// <summary>Why the devices are registered.</summary>
    public ObservableCollection<SerialReasonChoice> Reasons { get; } = [];

    private SerialReasonChoice? selectedReason;

    /// <summary>The reason the devices stand for.</summary>
    public SerialReasonChoice? SelectedReason
    {
        get => selectedReason;
        set
        {
            // Changes are ignored while the page is resolving or when the value is the same, so
            // OnReasonChanged runs only for a real user change.
            if (resolving || Equals(value, selectedReason))
                return;
            selectedReason = value;
            OnReasonChanged();
        }
    }

    /// <summary>True while the chosen reason is the bought one: the buying panel opens up
    /// and the listing turns into posting a purchase bill, method and amount paid included.</summary>
    public bool IsBought => (selectedReason?.IsBought ?? false) && Buying is not null;

    /// <summary>The buying panel, or null on a surface wired without buying: listing serials
    /// alone then.</summary>
    public DeviceBuyingViewModel? Buying { get; }

    /// <summary>Whether buying is wired and the bill, serial and cost permissions are held.</summary>
    public bool CanBuy => buying is not null
        && permissions.Has(Permissions.PurchaseBillCreate)
        && permissions.Has(Permissions.InventorySerialManage)
        && permissions.Has(Permissions.ProductViewCost);

    public InputField NoteField { get; }

    /// <summary>
    /// Every group on the page in order: the one flattening the nested structure
    /// hands everything that acts across the whole page, and the only place that
    /// recipe is written.
    /// </summary>
    public IReadOnlyList<DeviceGroupViewModel> AllGroups
    {
        get
        {
            // The flattened list is cached; whatever changes Sections or their Groups must clear
            // groupsCache, or page-wide actions act on stale groups.
            if (groupsCache is not null) return groupsCache;
            return groupsCache = [.. Sections.SelectMany(section => section.Groups)];
        }
    }

    /// <summary>Whether any section is on the page at all: the collection's verdict,
    /// restated as the flag the zero state is shown behind.</summary>
    public bool HasSections => Sections.Count > 0;

    public DeviceEntryMode SelectedMode
    {
        get => selectedMode!;
        set
        {
            // A null mode is ignored, so the getter's non-null promise holds once a mode has been
            // set. Before that, the getter returns null despite its declared type.
            if (value is null || Equals(value, selectedMode)) return;
            selectedMode = value;
            // Every existing group is switched to the new mode, so no group is left scanning while
            // the page shows pasting.
            foreach (var group in AllGroups)
                group.IsPasteMode = value.IsPaste;
            Notify(nameof(SelectedMode));
            Notify(nameof(IsPasteMode));
            Notify(nameof(Explain));
            Retotal();
        }
    }

    public bool IsPasteMode => selectedMode?.IsPaste ?? false;

    /// <summary>Whether the person may see costs.</summary>
    public bool ShowsCost => permissions.Has(Permissions.ProductViewCost);

    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;
    public bool IsPosting => posting;

    /// <summary>The devices ready across every group.</summary>
    public int ReadyCount => AllGroups.Sum(static group => group.ReadyCount);

    /// <summary>Every row listed for posting across the page.</summary>
    public int ListedCount => Tally().Listed;

    /// <summary>What keeps the page from posting: one bad row is enough.</summary>
    public int NotReadyCount => Tally().Blocking;

    /// <summary>Posting is one transaction: it needs at least one listed row and
    /// nothing blocking.</summary>
    public bool CanPost
    {
        get
        {
            // Nothing may post while a post is running, even if the tally would allow it, so a
            // second post cannot start.
            if (posting) return false;
            var total = Tally();
            return total.Listed > 0 && total.Blocking == 0;
        }
    }

    /// <summary>True when rows are flagged but something blocks the post: the bar then
    /// says how few are ready instead of counting those that are.</summary>
    public bool HasNotReady
    {
        get
        {
            var total = Tally();
            return total.Listed > 0 && total.Blocking > 0;
        }
    }

    /// <summary>
    /// Anything the person could lose by leaving: a typed or picked product, a flagged
    /// device, or a half-filled box. Clearing everything back leaves no work again.
    /// </summary>
    public bool HasWork
    {
        get
        {
            // A typed note counts as work only when it has more than whitespace; spaces alone do
            // not trigger the leave question.
            if (Sections.Count > 0 || NoteField.Text.Trim().Length > 0)
                return true;
            // Buying work counts only while the bought reason is chosen. Buying fields left over
            // from before switching reasons do not hold the page.
            if (IsBought && (Buying?.HasWork ?? false))
                return true;
            return AllGroups.Any(group => group.HasWork || group.Paste.Text.Trim().Length > 0);
        }
    }

    public bool IsDirty => HasWork;
    public DraftLeaveQuestion LeaveQuestion { get; }
    /// <summary>
    /// Whether any prompt is up: nothing underneath those may take a click, the
    /// very reason leaving the page is asked rather than acted on.
    /// </summary>
    public bool IsAnyDialogOpen =>
        LeaveQuestion.IsOpen || conflict?.IsOpen == true || IsSupplierOpen || IsCustomerOpen
            || IsAddedOpen || IsRemoveOpen || IsPayOpen;

    /// <summary>True while the pick-a-customer subdialog is up, owning its own
    /// Escape and closing back over this page.</summary>
    public bool IsCustomerOpen => Buying?.Customer.IsOpen ?? false;
    /// <summary>True while the conflict editor is up: the page's own Escape pair yields to
    /// it first, since the editor owns its dialog.</summary>
    public bool IsConflictOpen => conflict?.IsOpen ?? false;

    /// <summary>True while the supplier editor is up over the page.</summary>
    public bool IsSupplierOpen => supplierPanel?.IsOpen ?? false;

    /// <summary>The editor the surface hosts over itself when the add-a-supplier
    /// offer opens it.</summary>
    public SupplierEditorViewModel? Supplier => supplierPanel;

    /// <summary>Whether the page may ask for a new supplier at all.</summary>
    public bool CanAddSupplier => supplierQuickAdd.IsOffered;

    /// <summary>The dialog panel's width, by whichever dialog is up.</summary>
    public double DialogWidth => IsSupplierOpen ? 640
        : IsConflictOpen ? 600 : IsCustomerOpen ? 520 : 480;

    /// <summary>The dialog's own title while one is up, so the host names it by what
    /// is actually on screen rather than by the page's own.</summary>
    public string DialogName => IsPayOpen ? payDialog!.Title
        : IsSupplierOpen ? supplierPanel!.Title
        : IsConflictOpen ? conflict!.Title
        : IsCustomerOpen ? Buying!.Customer.Title
        : IsAddedOpen ? added!.Title
        : IsRemoveOpen ? removing!.Title : LeaveQuestion.Dialog?.Title ?? string.Empty;

    public bool IsRemoveOpen => removing is not null;
    /// <summary>The remove prompt in progress, or null.</summary>
    public ConsequenceDialogViewModel? Removing => removing;

    public bool IsPayOpen => payDialog is not null;
    /// <summary>The payment prompt, bought purchases only.</summary>
    public ConsequenceDialogViewModel? PayDialog => payDialog;

    public string PayAmountLabel => Localiser.Text(AddDevicesStringKeys.PayAmountLabel);
    public string PaySellerLabel => Localiser.Text(AddDevicesStringKeys.PaySellerLabel);
    public string PayMethodLabel => Localiser.Text(DeviceBuyingStringKeys.FieldHow);

    public bool HasPayOwed => PayOwed.Length > 0;
    public string PayEnterKey => Localiser.Text(DeviceCaptureStringKeys.KeyEnter);

    /// <summary>Fires when the person declines the payment prompt.</summary>
    public event EventHandler? PaymentDeclined;
    public bool IsAddedOpen => added is not null;
    /// <summary>The register-devices prompt in progress, or null: whether to print
    /// labels for what was just written.</summary>
    public ConsequenceDialogViewModel? Added => added;

    /// <summary>
    /// The surface's way of printing the given devices' labels, asked for by the prompt.
    /// </summary>
    public void AttachPrintLabels(Func<IReadOnlyList<Guid>, bool> route)
    {
        ArgumentNullException.ThrowIfNull(route);
        printAddedLabels = route;
    }

    /// <summary>Opens the supplier editor, seeded with what was typed, unless a dialog
    /// is already up, a post is running or the offer is refused.</summary>
    public bool BeginAddSupplier(string? typed = null)
    {
        // The supplier editor opens only when nothing else is up and no post is running. Otherwise
        // the offer returns false and changes nothing.
        if (IsAnyDialogOpen || posting || !supplierQuickAdd.Begin(typed))
            return false;
        NotifyDialogs();
        return true;
    }

    public string RequiredText => Localiser.Text(CommonStringKeys.Required);
    public string Explain => IsPasteMode
        ? Localiser.Plural(AddDevicesStringKeys.ExplainPaste, AllGroups.Sum(group => group.Paste?.ReadyCount ?? 0),
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(AllGroups.Sum(group => group.Paste?.ReadyCount ?? 0)),
            })
        : Localiser.Text(IsBought ? AddDevicesStringKeys.ExplainBought : AddDevicesStringKeys.Explain);
    public string SaveKey => PageKeys.Label(SalesCommand.PageSave);
    public string CheckKey => PageKeys.Label(SalesCommand.DeviceCheck);
    public string StateText => Localiser.Text(HasWork
        ? StockStringKeys.DocumentUnsaved : StockStringKeys.DocumentNothingToSave);
    public string BarLead => HasWork
        ? Localiser.Text(StockStringKeys.DocumentUnsaved) : string.Empty;
    public string BarNote
    {
        get
        {
            var listed = Tally().Listed;
            if (listed == 0)
                return Localiser.Text(AddDevicesStringKeys.BarNone);
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(listed) };
            return Localiser.Plural(posting ? AddDevicesStringKeys.BarPosting
                : IsBought ? AddDevicesStringKeys.BarBought : AddDevicesStringKeys.BarStock, listed, tokens);
        }
    }

    /// <summary>Begins the page with one product card. Never a query in a constructor:
    /// the page owns its lifetime and opens the whole multi-open flow once it is built.</summary>
    public Task BeginAsync(Guid? productUid = null) =>
        BeginAsync(productUid is Guid uid ? new[] { uid } : System.Array.Empty<Guid>());

    /// <summary>
    /// Begins the page with one product card per entry, in order, each named by its
    /// UID and read in full from the catalogue when the whole batch resolves.
    /// </summary>
    public Task BeginAsync(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        Reset();
        // The state is reset before loading, and Loading is replaced so waiters follow the newest
        // begin.
        return loading = LoadAsync(productUids);
    }

    /// <summary>
    /// Hands the current country to every group on the page; nothing to do while the
    /// page holds no section.
    /// </summary>
    public void ApplyCountry()
    {
        // With no sections there are no groups, so the country source is not even read.
        if (Sections.Count == 0)
            return;
        var code = country();
        foreach (var group in AllGroups)
            group.ApplyCountry(code);
    }

    /// <summary>
    /// The host calls this when the page is parked rather than started: releases the
    /// conflict hold and closes an open payment prompt.
    /// </summary>
    public void OnHidden()
    {
        // Closing the payment prompt when the page is hidden means it will not return by itself
        // once the page is shown again.
        conflict?.Release();

        if (payDialog is not null)
            ClosePay();
    }

    /// <summary>
    /// Appends a fresh group to the section it belongs under, focused and with its scan
    /// box open and empty: the next distinct shade of the same product is one scan away.
    /// </summary>
    public DeviceGroupViewModel? AddGroup(DeviceProductSectionViewModel section)
    {
        ArgumentNullException.ThrowIfNull(section);
        // A section that is not on this page gets no group, and the caller gets null.
        if (!Sections.Contains(section)) return null;
        // The section is unfolded first so the new group and its focused scan box are visible.
        section.Unfold();
        var group = NewGroup(section, null);
        section.Groups.Add(group);
        RequestFocus(group, null, DeviceFocusBox.Scan, bringIntoView: true);
        return group;
    }

    /// <summary>Removes the given group and everything it holds, releasing its rows and
    /// redoing the stock arithmetic. A section's last group is the page's minimum shape,
    /// so it is never removed.</summary>
    public void RemoveGroup(DeviceGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(group);
        var section = SectionOf(group);
        // A section never drops below one group here: one group is its minimum shape, and only the
        // section's own remove path may end it.
        if (section is null || section.Groups.Count <= 1) return;
        // The index is taken before removal, because the focus target below is worked out from
        // where the group used to stand.
        var previous = section.Groups.IndexOf(group);

        // The departing rows are gathered into a set first, so the release gets a fixed list that
        // does not change while the group's own collection is being torn down.
        var departing = new HashSet<DeviceRowViewModel>();
        foreach (var row in group.Rows)
            departing.Add(row);
        ReleaseRows(departing, [group]);
        // The rows are released while the group is still in its section, so the release sees the
        // page as it stood; a failed removal then leaves the rows released but the group in place,
        // and nothing below runs.
        if (!section.Groups.Remove(group))
            return;
        // Totals are redone first, then the remaining rows are judged again, and only then are
        // queued conflicts pumped, so each step sees the page without the removed rows.
        Retotal();
        RejudgeAfterRemoval();
        PumpConflicts();
        // Focus lands on the group before the removed one, or on the new first group when the
        // first was removed. Removing index 0 of three gives Clamp(-1, 0, 1) = 0; removing index 2
        // of three gives Clamp(1, 0, 1) = 1.
        RequestFocus(section.Groups[Math.Clamp(previous - 1, 0, section.Groups.Count - 1)],
            null, DeviceFocusBox.Scan, bringIntoView: false);
    }

    /// <summary>
    /// The host's remove control for a group: a group holding nothing goes straight
    /// away, one holding devices asks first, and the last group of a section is never
    /// offered.
    /// </summary>
    public void RequestRemoveGroup(DeviceGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(group);
        var section = SectionOf(group);
        // Only one remove prompt can be open at a time. A second request while one is open is
        // ignored rather than replacing the pending target.
        if (section is null || section.Groups.Count <= 1 || removing is not null)
            return;
        var held = group.ListedCount;
        // A group with no listed devices has nothing to lose, so it goes at once without a prompt.
        if (held == 0)
        {
            RemoveGroup(group);
            return;
        }

        // Either removingGroup or removingSection is set, never both. ConfirmRemoveAsync reads
        // whichever one is present.
        removingGroup = group;
        removing = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(AddDevicesStringKeys.RemoveGroupTitle,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["variant"] = group.SelectedVariant?.Title ?? section.Family.Name,
                    }),
                Localiser.Plural(AddDevicesStringKeys.RemoveGroupBody, held,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = Formatter.Count(held),
                    }),
                Localiser.Text(AddDevicesStringKeys.RemoveConfirm),
                Localiser.Text(AddDevicesStringKeys.RemoveKeep)),
            ConfirmRemoveAsync, KeepSection);
        NotifyDialogs();
        Notify(nameof(Removing));
    }

    /// <summary>
    /// The host's remove control and the only path that may end a section, the
    /// group control's companion: empty sections go straight away, held ones ask.
    /// </summary>
    public void RequestRemoveSection(DeviceProductSectionViewModel section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (!Sections.Contains(section) || removing is not null)
            return;
        // The prompt is based on the section's device count, not on the listed count the group
        // prompt uses.
        var devices = section.DeviceCount;
        if (devices == 0)
        {
            RemoveSection(section);
            return;
        }

        removingSection = section;
        removing = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(AddDevicesStringKeys.RemoveTitle,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["product"] = section.Family.Name,
                    }),
                Localiser.Plural(AddDevicesStringKeys.RemoveBody, devices,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = Formatter.Count(devices),
                        ["variants"] = Localiser.Plural(AddDevicesStringKeys.RemoveVariants,
                            Math.Max(1, section.VariantsWithDevices),
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["count"] = Formatter.Count(Math.Max(1, section.VariantsWithDevices)),
                            }),
                    }),
                Localiser.Text(AddDevicesStringKeys.RemoveConfirm),
                Localiser.Text(AddDevicesStringKeys.RemoveKeep)),
            ConfirmRemoveAsync, KeepSection);
        NotifyDialogs();
        Notify(nameof(Removing));
    }

    /// <summary>Closes the remove prompt with nothing removed: the section stays
    /// exactly as it was.</summary>
    public void KeepSection()
    {
        if (removing is null) return;
        CloseRemoving();
    }

    private Task ConfirmRemoveAsync()
    {
        // The targets are copied before CloseRemoving clears them. Without that, the removal below
        // would find both null and do nothing.
        var whole = removingSection;
        var group = removingGroup;
        CloseRemoving();
        if (group is not null)
            RemoveGroup(group);
        else if (whole is not null)
            RemoveSection(whole);
        // The removal runs to completion before returning; the Task exists only because the dialog
        // expects an asynchronous confirm.
        return Task.CompletedTask;
    }

    private void CloseRemoving()
    {
        removing = null;
        removingSection = null;
        removingGroup = null;

        NotifyDialogs();
        Notify(nameof(Removing));
    }

    private void RemoveSection(DeviceProductSectionViewModel section)
    {
        // The index is taken before removal so focus can pass to the section that moves into that
        // slot, or to the new last section when the removed one was last.
        var index = Sections.IndexOf(section);

        var departing = new HashSet<DeviceRowViewModel>();
        foreach (var row in section.Groups.SelectMany(group => group.Rows))
            departing.Add(row);
        ReleaseRows(departing, section.Groups);
        Sections.Remove(section);
        Retotal();
        RejudgeAfterRemoval();
        PumpConflicts();
        // Once the last section is gone there is nothing to focus, and the page falls back to its
        // zero state.
        if (Sections.Count > 0)
        {
            var neighbour = Sections[Math.Clamp(index, 0, Sections.Count - 1)];
            var first = neighbour.Groups.FirstOrDefault();
            if (first is not null)
                RequestFocus(first, null, DeviceFocusBox.Scan, bringIntoView: true);
        }
    }
}
