using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The money-owed page: two lists, the people owing this business and the suppliers this business owes, each shown a page of
/// <see cref="PageSize"/> rows at a time, plus any further configured tabs. Permission-pruned: the member holding
/// <see cref="Permissions.CustomerViewBalance"/> sees the people side, <see cref="Permissions.PurchaseView"/> the suppliers.
/// The reads go through the owning coordinator and a refused read says so (<see cref="MoneyOwedStringKeys.ReadRefused"/>) rather than
/// showing an empty list. Receiving and paying open their own dialogs and are only allowed while this terminal may write and the member
/// holds the matching permission.
/// </summary>
[EditionFeature(Feature.MoneyOwed)]
public sealed class OwedPageViewModel : LocalisedViewModel, IPageLifecycle, IDraftSource
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 12;

    /// <summary>The people-who-owe side's tab key.</summary>
    public const string CustomersKey = "customers";

    /// <summary>The suppliers (money owed out) side's tab key.</summary>
    public const string SuppliersKey = "suppliers";

    private readonly OwedPageServices services;
    private readonly IReadOnlyList<OwedPageTab> extraTabs;
    private readonly Dictionary<string, global::Avalonia.Controls.Control> extraContent = [];
    private string selectedKey = CustomersKey;
    private OwedSide? customers;
    private OwedSide? suppliers;
    private bool customersRefused;
    private bool suppliersRefused;
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    private ChipOption? selectedTab;
    private int pageIndex;
    private string notice = string.Empty;
    private int generation;
    private IDisposable? leaveRegistration;

    /// <summary>Creates the page over its read paths and the two money-moving dialogs.</summary>
    /// <param name="extraTabs">Kinds of money to owe or be owed beyond these two.</param>
    public OwedPageViewModel(OwedPageServices services, IReadOnlyList<OwedPageTab>? extraTabs = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        this.services = services;
        // A null list of extra tabs is treated as no extra tabs.
        this.extraTabs = extraTabs ?? [];
        Localiser = services.Localiser;
        Formatter = services.Formatter;
        Affix = MoneyAffix.From(services.Formatter);
        Receive = new OwedReceiveViewModel(services);
        Pay = new OwedPayViewModel(services);
        // The question is given Dismiss, so confirming that the user wants to leave discards both
        // dialogs' drafts.
        LeaveQuestion = new DraftLeaveQuestion(services.Localiser, Dismiss);

        // Relay the children's layer state.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyLayer();
        // The host binds only to the page, so every change in a dialog re-raises the page's layer
        // properties.
        Receive.PropertyChanged += (_, _) => NotifyLayer();
        Pay.PropertyChanged += (_, _) => NotifyLayer();

        // A completed movement says what it did and re-reads the sides. STRONG handlers, consciously:
        // the page is resident beside its two dialogs, so each handler pins its own pair for the page's life.
        Receive.CloseRequested += (_, _) => RequestClose();
        Pay.CloseRequested += (_, _) => RequestClose();
        Receive.Completed += (_, received) => OnMoneyMoved(
            MoneyOwedStringKeys.ReceiveDone,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Formatter.Amount(received.Amount),
                ["name"] = received.Name,
            });
        Pay.Completed += (_, paid) => OnMoneyMoved(
            MoneyOwedStringKeys.PayDone,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Formatter.Amount(paid.Amount),
                ["name"] = paid.Name,
                ["number"] = paid.Number,
            });

        // Captions are filled at construction. Both sides are null at this point, so totals, net
        // line and rows start empty until a load runs.
        Resolve();
    }

    /// <summary>The page's words.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The page's placeholders, numerals and dates.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Reads the money cells glyph-first — one instance while the floor's currency lasts.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The receive-payment dialog.</summary>
    public OwedReceiveViewModel Receive { get; }

    /// <summary>The pay-supplier dialog.</summary>
    public OwedPayViewModel Pay { get; }

    /// <summary>The list chips, in permission order: one chip per side shown — «Customers» and «Suppliers» — then the offered
    /// <see cref="extraTabs"/>.</summary>
    public IReadOnlyList<ChipOption> Tabs { get; private set; } = [];

    /// <summary>The tabs band's accessible name.</summary>
    public string TabsName { get; private set; } = "";

    /// <summary>The side shown, falling back to the first chip on offer.</summary>
    public ChipOption? SelectedTab
    {
        get => selectedTab;
        set
        {
            // A null selection is ignored. Re-selecting the same chip is also ignored, so it does
            // not reset the page back to the first.
            if (value is null || Equals(selectedTab, value))
            {
                return;
            }

            selectedKey = value.Key;
            selectedTab = value;
            // A newly chosen side always opens on its first page.
            pageIndex = 0;
            Notify();
            NotifyTabState();
        }
    }

    /// <summary>Whether the people-owing list is the one shown — <see cref="CustomersKey"/> and permission.</summary>
    public bool IsCustomersTab => selectedKey == CustomersKey && HasCustomersTab;

    /// <summary>Whether the suppliers list is the one shown — <see cref="SuppliersKey"/> and permission.</summary>
    public bool IsSuppliersTab => selectedKey == SuppliersKey && HasSuppliersTab;

    /// <summary>Whether a configured kind of money to owe is the one shown.</summary>
    public bool IsExtraTab => selectedKey != CustomersKey && selectedKey != SuppliersKey;

    /// <summary>Whether the member may see the people side at all (<see cref="Permissions.CustomerViewBalance"/>).</summary>
    public bool HasCustomersTab => services.Permissions.Has(Permissions.CustomerViewBalance);

    /// <summary>Whether the member may see the suppliers side at all (<see cref="Permissions.PurchaseView"/>).</summary>
    public bool HasSuppliersTab => services.Permissions.Has(Permissions.PurchaseView);

    /// <summary>The configured kind of money the selected tab shows, or <c>null</c>.</summary>
    public global::Avalonia.Controls.Control? ExtraContent => IsExtraTab && ExtraTabOf(selectedKey) is { } tab ? ContentOf(tab) : null;

    /// <summary>The net line: what is owed to the business against what it owes, or the one side that could be read.</summary>
    public string NetLine { get; private set; } = "";

    /// <summary>Whether the net line has words.</summary>
    public bool HasNetLine => NetLine.Length > 0;

    /// <summary>The table's own legend (<see cref="TableChromeText"/>) — sort, order, clear and row counts.</summary>
    public TableChromeText TableChrome { get; private set; } = default!;

    /// <summary>The people-who-owe side's name column label.</summary>
    public string ColumnCustomer { get; private set; } = "";

    /// <summary>The suppliers side's name column label.</summary>
    public string ColumnSupplier { get; private set; } = "";

    /// <summary>The people-who-owe money column's caption.</summary>
    public string ColumnOwesYou { get; private set; } = "";

    /// <summary>The suppliers money column's caption.</summary>
    public string ColumnYouOwe { get; private set; } = "";

    /// <summary>The last-movement column's caption.</summary>
    public string ColumnLastMovement { get; private set; } = "";

    /// <summary>The receive action's label.</summary>
    public string ReceiveLabel { get; private set; } = "";

    /// <summary>The pay action's label.</summary>
    public string PayLabel { get; private set; } = "";

    /// <summary>The run line's word for the total owed to the till.</summary>
    public string TotalCustomersLabel { get; private set; } = "";

    /// <summary>The run line's word for the total owed by the till.</summary>
    public string TotalSuppliersLabel { get; private set; } = "";

    /// <summary>The total owed to the till (empty while the read is missing).</summary>
    public string TotalCustomers { get; private set; } = "";

    /// <summary>The total owed by the till (empty while the read is missing).</summary>
    public string TotalSuppliers { get; private set; } = "";

    /// <summary>The people-owing table's name.</summary>
    public string CustomersTableName { get; private set; } = "";

    /// <summary>The suppliers table's name.</summary>
    public string SuppliersTableName { get; private set; } = "";

    /// <summary>The empty line of the people side.</summary>
    public string EmptyCustomers { get; private set; } = "";

    /// <summary>The empty line of the suppliers side.</summary>
    public string EmptySuppliers { get; private set; } = "";

    /// <summary>The customers side's credit line — the amount held in credit — or empty when nobody is in credit.</summary>
    public string AdvanceCustomers { get; private set; } = "";

    /// <summary>The suppliers side's credit line — the amount held in credit — or empty when no supplier is in credit.</summary>
    public string AdvanceSuppliers { get; private set; } = "";

    /// <summary>The line saying a side's list does not tie to the books, or empty.</summary>
    public string Untied { get; private set; } = "";

    /// <summary>Whether there is attention to draw.</summary>
    public bool HasAdvanceCustomers => AdvanceCustomers.Length > 0;

    /// <summary>Whether there is attention to draw.</summary>
    public bool HasAdvanceSuppliers => AdvanceSuppliers.Length > 0;

    /// <summary>Whether there is attention to draw.</summary>
    public bool HasUntied => Untied.Length > 0;

    /// <summary>The line saying what the last money movement did.</summary>
    public string Notice => notice;

    /// <summary>Whether the notice has words.</summary>
    public bool HasNotice => notice.Length > 0;

    /// <summary>The refusal to read, or <c>""</c>.</summary>
    public string Refusal { get; private set; } = "";

    /// <summary>Whether the refusal has words.</summary>
    public bool IsRefused => Refusal.Length > 0;

    /// <summary>The owning-coordinator notice — empty on a single till, the peer's refusal or waiting line otherwise — drawn above the tabs band when it has words.</summary>
    public string CoordinatorNotice { get; private set; } = "";

    /// <summary>Whether the coordinator notice draws.</summary>
    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;

    /// <summary>Rows of the people-owing side: the active side's page, the other side's first page.</summary>
    public BatchCollection<OwedRowViewModel> CustomerRows { get; } = new();

    /// <summary>Rows of the money-owed-out side.</summary>
    public BatchCollection<OwedRowViewModel> SupplierRows { get; } = new();

    /// <summary>The zero-based page within the shown side; changing it rebuilds the rows.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The index is clamped to the pages that exist. With 30 rows there are 3 pages, so 5
            // becomes 2. With no rows PageCount is 0 and Math.Max keeps the upper bound at 0, so
            // every value becomes 0.
            var index = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (index == pageIndex)
            {
                return;
            }

            pageIndex = index;
            Slice();
            Notify();
        }
    }

    /// <summary>The page count over the active side's rows at <see cref="PageSize"/> (zero when there are none).</summary>
    public int PageCount => (int)Math.Ceiling(TotalRows / (double)PageSize);

    /// <summary>The active side's row count.</summary>
    public int TotalRows => IsSuppliersTab ? suppliers?.Count ?? 0 : customers?.Count ?? 0;

    /// <summary>Whether this terminal originates the writes under the current coordinator standing.</summary>
    public bool IsWriteAllowed => standing.ThisTerminalOriginates;

    /// <summary>Whether a payment may be received here, by permission AND a standing that lets this terminal write.</summary>
    public bool CanReceive => IsWriteAllowed && services.Permissions.Has(Permissions.CustomerReceivePayment);

    /// <summary>Whether a supplier may be paid here, by permission AND a standing that lets this terminal write.</summary>
    public bool CanPay => IsWriteAllowed && services.Permissions.Has(Permissions.PurchasePay);

    /// <summary>The unsaved-edits leave confirmation, one for the page's two dialogs.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The page's own registry destination (<see cref="NavigationDestination.MoneyOwed"/>).</summary>
    public NavigationDestination Destination => NavigationDestination.MoneyOwed;

    /// <summary>Whether a dialog has text still being typed (<see cref="OwedReceiveViewModel.IsDirty"/> or
    /// <see cref="OwedPayViewModel.IsDirty"/>) — the question the draft guard asks before any relocation.</summary>
    public bool IsDirty => Receive.IsDirty || Pay.IsDirty;

    /// <summary>Asks the reusable leave question before running <paramref name="proceed"/>; a Cancel or Escape stays with every drafted
    /// figure unchanged.</summary>
    public void AskToLeave(System.Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Whether the leave question or either dialog is showing.</summary>
    public bool IsAnyDialogOpen => Receive.IsOpen || Pay.IsOpen || LeaveQuestion.IsOpen;

    /// <summary>Whether the receive dialog paints — never beneath the leave question, which rides the same layer.</summary>
    public bool IsReceiveShown => Receive.IsOpen && !LeaveQuestion.IsOpen;

    /// <summary>Whether the pay dialog paints — see <see cref="IsReceiveShown"/>.</summary>
    public bool IsPayShown => Pay.IsOpen && !LeaveQuestion.IsOpen;

    /// <summary>The dialog layer's accessible name — the leave question's title, else the showing dialog's title.</summary>
    public string DialogAccessibleName => LeaveQuestion.IsOpen ? LeaveQuestion.Dialog.Title : (Receive.IsOpen ? Receive.Title : Pay.Title);

    /// <inheritdoc/>
    public void OnShown(bool firstTime)
    {
        // Held while the page is showing, so unsaved dialog text is guarded against leaving.
        if (services.DraftLeave is { } guard && leaveRegistration is null)
        {
            // Registration happens only once while the page is shown. Hiding the page releases it,
            // so the leave guard stops asking once the page is gone.
            leaveRegistration = guard.Register(this);
        }

        // The first showing starts no read from here. Later showings re-read so the lists are
        // current.
        if (!firstTime)
        {
            _ = ReloadAsync();
        }
    }

    /// <inheritdoc/>
    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>Reads the coordinator standing and the sides the member may see, off the UI thread, then loads the extra tabs. A read
    /// superseded by a newer one is dropped.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each call takes a new generation number. A read that finishes after a newer one has
        // started sees a different number at the check below and is dropped. This stops a slow
        // early read from overwriting fresher data.
        var mine = ++generation;
        // The actor and both permission checks are captured on the calling thread, before the
        // background work starts. The background reads and the later refusal logic therefore agree
        // on which sides were wanted.
        var actor = services.Actors.BeginActionAs();
        var wantCustomers = HasCustomersTab;
        var wantSuppliers = HasSuppliersTab;
        (var nowStanding, var readCustomers, var readSuppliers) = await Task.Run(async () =>
        {
            // With no write-ownership service the page counts as a single till (Solo).
            var read = services.WriteOwnership?.Read() ?? CoordinatorStanding.Solo;
            OwedSide? customersSide = null;
            OwedSide? suppliersSide = null;
            if (wantCustomers)
            {
                var customersOutcome = await services.Customers.InvokeAsync(actor, default, cancellationToken).ConfigureAwait(false);
                // Any verdict other than Allow leaves the side null, and a null side is later
                // treated as refused rather than empty.
                customersSide = customersOutcome.Verdict is GuardVerdict.Executed ? customersOutcome.Result : null;
            }

            if (wantSuppliers)
            {
                var suppliersOutcome = await services.Suppliers.InvokeAsync(actor, default, cancellationToken).ConfigureAwait(false);
                suppliersSide = suppliersOutcome.Verdict is GuardVerdict.Executed ? suppliersOutcome.Result : null;
            }

            return (read, customersSide, suppliersSide);
        }, cancellationToken).ConfigureAwait(true);
        foreach (var tab in extraTabs)
        {
            if (tab.Load is { } loadTab)
            {
                // The extra tabs load one after another, after both sides have been read, and
                // still before the generation check. A superseded call still waits for them.
                await loadTab(cancellationToken).ConfigureAwait(true);
            }
        }

        // The check comes after all awaits, so nothing from a superseded read is stored.
        if (mine != generation)
        {
            return; // letting a newer request of its own supersede it
        }

        standing = nowStanding;
        customers = readCustomers;
        suppliers = readSuppliers;

        // "Refused" from a read that came back empty-handed, "empty" from a read that said "nothing"; offering is permission's alone.
        customersRefused = wantCustomers && readCustomers is null;
        suppliersRefused = wantSuppliers && readSuppliers is null;
        // If a permission change removed the shown tab, fall back to customers, then suppliers,
        // then the first allowed extra tab. If none is allowed, keep the customers key. The page
        // index resets because the old index belongs to another list.
        if (!TabIsOffered(selectedKey))
        {
            selectedKey = HasCustomersTab ? CustomersKey
                : HasSuppliersTab ? SuppliersKey
                : extraTabs.FirstOrDefault(tab => tab.IsAllowed())?.Key ?? CustomersKey; // a showing pruned by a permission change moves to one on offer.
            pageIndex = 0;
        }

        Refresh();
    }

    /// <summary>Opens the receive dialog on <paramref name="row"/>'s party. Only while the member may receive and the standing allows the
    /// write.</summary>
    public Task ReceiveFromAsync(OwedRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!CanReceive)
        {
            return Task.CompletedTask;
        }

        // An earlier movement's notice is cleared before a new dialog opens, so it is not mistaken
        // for this one's result.
        notice = string.Empty;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        return Receive.BeginAsync(row.PartyUid, row.Name);
    }

    /// <summary>Opens the pay dialog on the supplier named in <paramref name="row"/> by the row's party identity, never a name matched on
    /// text. Only while the member may pay and the standing allows the write.</summary>
    public Task PayToAsync(OwedRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!CanPay)
        {
            return Task.CompletedTask;
        }

        notice = string.Empty;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        // The pay dialog is given the party's current balance along with its identity.
        return Pay.BeginAsync(row.PartyUid, row.Name, row.Owed);
    }

    /// <summary>Shuts both dialogs without confirmation, discarding their drafts.</summary>
    public void Dismiss()
    {
        Receive.Cancel();
        Pay.Cancel();
    }

    /// <inheritdoc cref="IDraftSource.RequestClose"/>
    public void RequestClose()
    {
        if (IsDirty)
        {
            // The proceed action does nothing because the discard comes from the Dismiss passed to
            // the question. Cancelling leaves the dialog open with its draft.
            LeaveQuestion.Ask(() => { });
            return;
        }

        Dismiss();
    }

    /// <summary>Escape's route: the leave question first (its draft still holds), else the close request.</summary>
    public void Escape()
    {
        if (LeaveQuestion.IsOpen)
        {
            // Escape closes only the question. The dialog underneath stays open with its text
            // intact.
            LeaveQuestion.Dismiss();
            return;
        }

        RequestClose();
    }

    private void NotifyLayer()
    {
        // The page-level layer state the host binds to — never the dialogs' own properties, which the host cannot see.
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsReceiveShown));
        Notify(nameof(IsPayShown));
        Notify(nameof(DialogAccessibleName));
    }

    /// <inheritdoc/>
    /// <remarks>Re-reads every caption and re-formats every figure in the current language, then rebuilds the tabs and rows.</remarks>
    protected override void Resolve()
    {
        TabsName = Localiser.Text(MoneyOwedStringKeys.TabsName);
        ColumnCustomer = Localiser.Text(MoneyOwedStringKeys.ColumnCustomer);
        ColumnSupplier = Localiser.Text(MoneyOwedStringKeys.ColumnSupplier);
        ColumnOwesYou = Localiser.Text(MoneyOwedStringKeys.ColumnOwesYou);
        ColumnYouOwe = Localiser.Text(MoneyOwedStringKeys.ColumnYouOwe);
        ColumnLastMovement = Localiser.Text(MoneyOwedStringKeys.ColumnLastMovement);
        ReceiveLabel = Localiser.Text(MoneyOwedStringKeys.Receive);
        PayLabel = Localiser.Text(MoneyOwedStringKeys.Pay);
        TotalCustomersLabel = Localiser.Text(MoneyOwedStringKeys.TotalCustomers);
        TotalSuppliersLabel = Localiser.Text(MoneyOwedStringKeys.TotalSuppliers);

        // Each table's own name — the page's two tables are the two sides.
        CustomersTableName = Localiser.Text(MoneyOwedStringKeys.TableCustomersName);
        SuppliersTableName = Localiser.Text(MoneyOwedStringKeys.TableSuppliersName);
        EmptyCustomers = Localiser.Text(MoneyOwedStringKeys.EmptyCustomers);
        EmptySuppliers = Localiser.Text(MoneyOwedStringKeys.EmptySuppliers);
        TableChrome = TableChromeText.From(Localiser, Formatter);
        CoordinatorNotice = CoordinatorSentence.For(standing, Localiser);
        // An unread side shows an empty total, not zero, so a refused read is not mistaken for
        // nothing being owed.
        TotalCustomers = customers is null ? "" : Formatter.AmountPlain(customers.Total);
        TotalSuppliers = suppliers is null ? "" : Formatter.AmountPlain(suppliers.Total);
        AdvanceCustomers = customers is { CreditCount: > 0 } ? Localiser.Text(MoneyOwedStringKeys.AdvanceCustomers, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amount"] = Formatter.Amount(customers.InCredit),
        }) : "";
        AdvanceSuppliers = suppliers is { CreditCount: > 0 } ? Localiser.Text(MoneyOwedStringKeys.AdvanceSuppliers, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amount"] = Formatter.Amount(suppliers.InCredit),
        }) : "";
        Untied = UntiedSentence();
        // A refusal is shown only for a side the member may still see.
        Refusal = (customersRefused && HasCustomersTab) || (suppliersRefused && HasSuppliersTab) ? Localiser.Text(MoneyOwedStringKeys.ReadRefused) : "";
        NetLine = NetSentence();
        BuildTabs();
        Slice();
    }

    /// <summary>The list chips, in permission order — the people side, the suppliers side, then the offered <see cref="extraTabs"/>. The
    /// selection keeps its key when still offered, else falls to the first chip.</summary>
    private void BuildTabs()
    {
        var chips = new List<ChipOption>();
        if (HasCustomersTab)
        {
            // The count badge is empty while its side is unread.
            chips.Add(new ChipOption(CustomersKey, Localiser.Text(MoneyOwedStringKeys.TabCustomers), customers is null ? "" : Formatter.Count(customers.Count), StatTone.Neutral));
        }

        if (HasSuppliersTab)
        {
            chips.Add(new ChipOption(SuppliersKey, Localiser.Text(MoneyOwedStringKeys.TabSuppliers), suppliers is null ? "" : Formatter.Count(suppliers.Count), StatTone.Neutral));
        }

        foreach (var tab in extraTabs.Where(tab => tab.IsAllowed()))
        {
            chips.Add(new ChipOption(tab.Key, Localiser.Text(tab.Title), Formatter.Count(tab.Count()), StatTone.Neutral));
        }

        Tabs = chips;
        // The current key is kept if that chip is still offered, else the first chip is used. With
        // no chips at all the selection is null and the old key stays.
        selectedTab = chips.FirstOrDefault(tab => tab.Key == selectedKey) ?? chips.FirstOrDefault();
        selectedKey = selectedTab?.Key ?? selectedKey;
    }

    private bool TabIsOffered(string key) => key switch
    {
        CustomersKey => HasCustomersTab,
        SuppliersKey => HasSuppliersTab,
        _ => ExtraTabOf(key) is { } tab && tab.IsAllowed(),
    };

    private OwedPageTab? ExtraTabOf(string key)
        => extraTabs.FirstOrDefault(tab => tab.Key == key);

    private global::Avalonia.Controls.Control ContentOf(OwedPageTab tab)
    {
        // Each extra tab's control is created once per key and then reused, so switching back to a
        // tab shows the same instance.
        if (!extraContent.TryGetValue(tab.Key, out var content))
        {
            content = tab.Content();
            extraContent[tab.Key] = content;
        }

        return content;
    }

    /// <summary>The net line: with both sides read, which side is larger and by how much; with one side read, that side's total alone.</summary>
    private string NetSentence()
    {
        var hasCustomers = customers is not null;
        var hasSuppliers = suppliers is not null;
        if (hasCustomers && hasSuppliers)
        {
            var owed = customers!.Total;
            var owing = suppliers!.Total;
            // The sign is measured from what the business owes. A positive result means it owes
            // more than it is owed, a negative one means the reverse, and zero means the two are
            // even. Example: owed 300 and owing 500 gives a net of 200 and the "owing more"
            // sentence.
            var net = owing - owed;
            var words = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["owed"] = Formatter.Amount(owed),
                ["owing"] = Formatter.Amount(owing),
                ["difference"] = Formatter.Amount(net.IsNegative ? -net : net),
            };
            return Localiser.Text(net.ScaledUnits > 0 ? MoneyOwedStringKeys.NetOwingMore
                : net.ScaledUnits < 0 ? MoneyOwedStringKeys.NetOwedMore
                : MoneyOwedStringKeys.NetEqual, words);
        }

        if (hasCustomers)
        {
            return customers!.Total.ScaledUnits == 0
                ? Localiser.Text(MoneyOwedStringKeys.NetNobodyOwes)
                : Localiser.Text(MoneyOwedStringKeys.NetOnlyOwed, new Dictionary<string, string>(StringComparer.Ordinal) { ["owed"] = Formatter.Amount(customers.Total) });
        }

        if (hasSuppliers)
        {
            return suppliers!.Total.ScaledUnits == 0
                ? Localiser.Text(MoneyOwedStringKeys.NetOwesNobody)
                : Localiser.Text(MoneyOwedStringKeys.NetOnlyOwing, new Dictionary<string, string>(StringComparer.Ordinal) { ["owing"] = Formatter.Amount(suppliers.Total) });
        }

        return "";
    }

    private string UntiedSentence()
    {
        // Sides that could not be read are skipped. Only the first side that fails to tie is
        // reported, and the customers side is checked first.
        foreach (var side in new[] { customers, suppliers }.OfType<OwedSide>())
        {
            if (!side.TiesToBooks)
            {
                return Localiser.Text(MoneyOwedStringKeys.Untied, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["listed"] = Formatter.Amount(side.Total - side.InCredit),
                    ["books"] = Formatter.Amount(side.BooksBalance),
                });
            }
        }

        return "";
    }

    /// <summary>Fills both row lists from their sides: the active side gets this page's <see cref="PageSize"/> rows, the other its first
    /// page; a missing side is none.</summary>
    private void Slice()
    {
        // The side not being shown always keeps its first page, so switching tabs never shows a
        // page index that belongs to the other list.
        Fill(CustomerRows, customers, IsSuppliersTab ? 0 : pageIndex, true);
        Fill(SupplierRows, suppliers, IsSuppliersTab ? pageIndex : 0, false);
    }

    private void Fill(BatchCollection<OwedRowViewModel> target, OwedSide? side, int page, bool owedSide)
    {
        // A side that could not be read shows no rows; the refusal line says why.
        if (side is null)
        {
            target.ReplaceAll([]);
            return;
        }

        // The page is zero-based. Page 2 covers rows 24 to 35, and the last page may hold fewer
        // than 12 rows.
        target.ReplaceAll(side.Parties.Skip(page * PageSize).Take(PageSize).Select(party =>
        {
            var amount = Formatter.AmountPlain(party.Balance);
            // A party with no recorded movement shows an empty date cell.
            var last = party.LastMovement is { } when ? Formatter.BusinessDate(when) : "";

            // Payment terms show on the suppliers side only.
            var terms = !owedSide && party.TermsDays > 0
                ? Localiser.Text(MoneyOwedStringKeys.Terms, new Dictionary<string, string>(StringComparer.Ordinal) { ["days"] = Formatter.Count(party.TermsDays) })
                : "";

            // A party that is both customer and supplier is named as a customer.
            var name = party.CustomerSeller
                ? Localiser.Text(CustomerSellerStringKeys.NameAsCustomer, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = party.Name })
                : party.Name;

            return new OwedRowViewModel(party.PartyUid, name, party.Balance, amount, last, terms);
        }));
    }

    private void OnMoneyMoved(ResourceKey key, IReadOnlyDictionary<string, string> words)
    {
        notice = Localiser.Text(key, words);
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        services.Notifier?.Info(notice);
        // The completed dialog's own change already reaches the layer through NotifyLayer. This
        // also refreshes the page-level flag.
        Notify(nameof(IsAnyDialogOpen));
        // The reload runs without being awaited. ReloadAsync catches failures itself, so they
        // surface as the refusal line instead of escaping.
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception problem) when (problem is not OutOfMemoryException)
        {
            Refusal = Localiser.Text(MoneyOwedStringKeys.ReadRefused);
            Notify(nameof(Refusal));
            Notify(nameof(IsRefused)); // a read that could not answer keeps the page standing.
        }
    }

    private void NotifyTabState()
    {
        Notify(nameof(IsCustomersTab));
        Notify(nameof(IsSuppliersTab));
        Notify(nameof(IsExtraTab));
        Notify(nameof(ExtraContent));
        Notify(nameof(PageIndex));
        Notify(nameof(PageCount));
        Notify(nameof(TotalRows));
        // Changing tabs changes which side is active, so both row lists are re-sliced for the new
        // side and page.
        Slice();
    }
}
