using System.Collections.ObjectModel;
using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Parties;

/// <summary>One party a link can be made to, as the searching list shows it, with the caption of
/// its action built once for the row to bind.</summary>
public sealed record PartyLinkChoice(Guid Uid, string Name, string ActionLabel);

/// <summary>The presentation model for the linked-party panel a customer page or a supplier page
/// shows, the same on both because the same matching step joins them, so the value
/// speaks it once and each page only shows it.
///
/// It owns what the page should not hold: the party shown, the link it resolved, the
/// search, and the busy guard. Each read runs on a worker thread.
/// </summary>
public sealed class PartyLinkViewModel : LocalisedViewModel
{
    /// <summary>The most verified parties the picker proposes, so a packed screen stays readable.</summary>
    private const int FoundLimit = 8;

    /// <summary>How long a pause lasts before the search runs, so a query is named once a word is
    /// whole rather than on every keystroke.</summary>
    private const int SearchDelayMs = 200;

    private readonly PartyLinkSide side;
    private readonly PartyLinkService service;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly INotifier notifier;

    /// <summary>Opens the other page for a linked party, handed in by the page so this value never
    /// depends on which pages exist; the <c>ViewModel</c> gate re-checks the view permission either
    /// way.</summary>
    private readonly Func<Guid, bool> openOther;

    /// <summary>The party the page is showing, or nil when the page shows a new party.</summary>
    private Guid current;

    /// <summary>The link the current party has, resolved on a worker thread.</summary>
    private PartyLinkView? link;

    /// <summary>Whether the search box is open over an <i>unlinked</i> party.</summary>
    private bool isChoosing;

    /// <summary>Whether the current party is a supplier that sells to us, which keeps no link at all:
    /// on a customer page the panel is then not shown.</summary>
    private bool isCustomerSeller;

    /// <summary>The pause on a keystroke not yet searched, so the next one can set it aside.</summary>
    private CancellationTokenSource? pending;

    /// <summary>A number each started read takes, so a reply that belongs to a party the page has
    /// since left, or to a search the person has since changed, is dropped rather than shown.</summary>
    private int version;

    /// <summary>Whether a link or unlink is in flight, so a second press beside the first returns at once.</summary>
    private bool busy;

    private string searchText = string.Empty;
    private string notice = string.Empty;

    /// <summary>The verified parties the search proposes, at most <see cref="FoundLimit"/>.</summary>
    public ObservableCollection<PartyLinkChoice> Found { get; } = [];

    /// <summary>The party's position written as a sentence, or empty when there is no link or the
    /// link carries no balance.</summary>
    public string BalanceText { get; private set; } = string.Empty;

    /// <summary>The panel's heading, carrying its role.</summary>
    public string Heading { get; private set; } = string.Empty;

    /// <summary>The line saying there is no link.</summary>
    public string NoneText { get; private set; } = string.Empty;

    /// <summary>The button that begins a link.</summary>
    public string LinkLabel { get; private set; } = string.Empty;

    /// <summary>The search box's prompt.</summary>
    public string SearchPlaceholder { get; private set; } = string.Empty;

    /// <summary>The search field's caption, which names what a query matches on. The name is what a
    /// newly added party carries and what the party card's settings page edits, so the picker says
    /// so rather than leaving it open that the query is another kind of name.</summary>
    public string SearchName { get; private set; } = string.Empty;

    /// <summary>The caption of the button that puts nothing in the query box again.</summary>
    public string SearchClear { get; private set; } = string.Empty;

    /// <summary>The command that lets the box go without a link being chosen, leaving the panel as it was.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The button that lets a link go.</summary>
    public string UnlinkLabel { get; private set; } = string.Empty;

    /// <summary>The button that opens the linked party's own page.</summary>
    public string OpenLabel { get; private set; } = string.Empty;

    /// <summary>What linking is for, shown under the panel so a second party is not created by hand.</summary>
    public string NoteText { get; private set; } = string.Empty;

    public PartyLinkViewModel(ILocaliser localiser, IValueFormatter formatter, PartyLinkSide side,
        PartyLinkService service, IActorSource actors, IPermissionSet permissions,
        INotifier? notifier = null, Func<Guid, bool>? openOther = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        Localiser = localiser;
        Formatter = formatter;
        this.side = side;
        this.service = service;
        this.actors = actors;
        this.permissions = permissions;
        this.notifier = notifier ?? NullNotifier.Instance;
        // Nothing to open when a page gives none.
        this.openOther = openOther ?? (static _ => false);
        Resolve();
    }

    public ILocaliser Localiser { get; }

    /// <summary>The money formatter, handed in so the balance counts the way the page counts the
    /// party's sales — the page owns the slot, as it owns the other sections of the card.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Whether the panel appears at all: a party is on the page, and the person may see the
    /// other party too, because a link between the two is information about both.</summary>
    public bool IsShown => current != Guid.Empty && CanSeeOther && !isCustomerSeller;

    /// <summary>Whether the party has no link — the state the picker opens in.</summary>
    public bool IsUnlinked => IsShown && link is null;

    /// <summary>The linked party's name, or empty while there is none.</summary>
    public string OtherName => link?.OtherName ?? string.Empty;

    /// <summary>Whether a balance sentence was produced, the bound signal that does not spread an
    /// empty string around the layout.</summary>
    public bool HasBalance => BalanceText.Length > 0;

    /// <summary>Whether the person may change a link: both roles' edit codes, because the one key
    /// moves a row of each.</summary>
    public bool CanEdit => permissions.Has(Permissions.CustomerEdit)
        && permissions.Has(Permissions.SupplierEdit);

    /// <summary>The Link command's guard, so it cannot be pressed without the change or while
    /// already searching.</summary>
    public bool CanBeginLink => IsUnlinked && CanEdit && !isChoosing;

    /// <summary>The Unlink command's guard: only a person who may change the link may take it away.</summary>
    public bool CanUnlink => IsLinked && CanEdit;

    /// <summary>Whether the search box is open, so the page shows the box rather than the readout.</summary>
    public bool IsChoosing => isChoosing && IsUnlinked && CanEdit;

    /// <summary>Whether the Open button may be offered, which is whenever there is a linked party;
    /// the <c>ViewModel</c> gate is the enforcement.</summary>
    public bool CanOpenOther => IsLinked;

    /// <summary>Whether the party has a link — the page's condition for the readout state.</summary>
    private bool IsLinked => link is not null;

    public string SearchText
    {
        get => searchText;
        set
        {
            var normalised = value ?? string.Empty;
            // An unchanged query returns here, so rebinding the same text does not restart the
            // pause.
            if (string.Equals(searchText, normalised, StringComparison.Ordinal)) { return; }
            searchText = normalised;
            // A blank or all-space query clears the list at once without waiting out the pause;
            // bumping the version drops a search reply already on its way.
            if (normalised.Trim().Length == 0)
            {
                CancelPending();
                version++;
                Found.Clear();
                notice = string.Empty;
                Refresh();
                return;
            }
            // Not awaited: each keystroke starts its own pause, and the cancellation in
            // SearchAfterPauseAsync sets the older one aside.
            _ = SearchAfterPauseAsync();
        }
    }

    /// <summary>The line shown when a query found nobody to point at, empty otherwise.</summary>
    public string SearchNotice => notice;

    /// <summary>Whether the search found nobody, so the notice is shown.</summary>
    public bool HasSearchNotice => notice.Length > 0;

    /// <summary>Whether the search found somebody, so the list is shown.</summary>
    public bool HasFound => Found.Count > 0;

    /// <summary>Whether the person may see the other party too, because a link between the two is
    /// information about both.</summary>
    private bool CanSeeOther => permissions.Has(
        side == PartyLinkSide.Customer ? Permissions.SupplierView : Permissions.CustomerView);

    /// <summary>Shows a party's link, or hides the panel when the person may not use it: the
    /// detached resolution runs on a worker, and a read that has been overtaken or whose
    /// page has gone writes nothing.</summary>
    public async Task ShowAsync(Guid uid)
    {
        // Every field is reset and the panel refreshed before the read starts, so the page never
        // shows the last party's link, search or balance while the new one loads.
        CancelPending();
        // This first bump drops any read or search still in flight, including the early return
        // below that starts no read of its own.
        version++;
        current = uid;
        link = null;
        isCustomerSeller = false;
        isChoosing = false;
        searchText = string.Empty;
        notice = string.Empty;
        Found.Clear();
        BalanceText = string.Empty;
        Refresh();
        // With no party, or no right to see the other role, the panel stays hidden and no read
        // starts, so the service is never asked on the person's behalf.
        if (uid == Guid.Empty || !CanSeeOther)
        {
            return;
        }
        // The read takes its own version after the reset above, so a later ShowAsync, Hide,
        // CancelLink or search moves the version past it and this reply is dropped.
        var mine = ++version;
        var read = await Task.Run(() => ReadLink(uid)).ConfigureAwait(true);
        // Both checks are needed: the version catches a newer read and the uid catches a page that
        // has moved to another party.
        if (mine != version || current != uid) { return; }
        Apply(read);
    }

    /// <summary>Hides the panel ahead of a page made in its place, so the page that is taking its
    /// party never glimpses the last one's link.</summary>
    public void Hide()
    {
        CancelPending();
        version++;
        current = Guid.Empty;
        link = null;
        isCustomerSeller = false;
        isChoosing = false;
        searchText = string.Empty;
        notice = string.Empty;
        Found.Clear();
        BalanceText = string.Empty;
        Refresh();
    }

    /// <summary>Opens the search box over an unlinked party.</summary>
    public void BeginLink()
    {
        if (!CanBeginLink) { return; }
        isChoosing = true;
        Refresh();
    }

    /// <summary>Lets the box go, leaving the panel as it was.</summary>
    public void CancelLink()
    {
        CancelPending();
        version++;
        isChoosing = false;
        searchText = string.Empty;
        notice = string.Empty;
        Found.Clear();
        Refresh();
    }

    /// <summary>Links the current party to the chosen one, as the service gates it.
    /// The identity comes from <see cref="IActorSource"/>, and the panel reloads from the store
    /// rather than being set from the call.</summary>
    public async Task<bool> LinkAsync(PartyLinkChoice choice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Busy is checked and set before the first await, and everything runs on the UI thread, so
        // a second press during the call returns false rather than linking twice.
        if (busy || current == Guid.Empty || !CanBeginLinkOrChoosing()) { return false; }
        busy = true;
        try
        {
            // The request always names customer then supplier, so the current party and the choice
            // swap places by side; for example, on a supplier page the choice becomes the
            // customer.
            var customer = side == PartyLinkSide.Customer ? current : choice.Uid;
            var supplier = side == PartyLinkSide.Customer ? choice.Uid : current;
            var outcome = await service.Link.InvokeAsync(actors.BeginActionAs(),
                new PartyLinkRequest(customer, supplier), cancellationToken).ConfigureAwait(true);
            // A refused outcome returns false before the notice and reload, so the panel keeps
            // what it showed.
            if (!Said(outcome)) { return false; }
            notifier.Info(Localiser.Text(PartyLinkStringKeys.Linked,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = choice.Name }));
            // The panel reloads from the store rather than trusting the choice, so what it shows
            // is what the service saved.
            await ReloadAsync().ConfigureAwait(true);
            return true;
        }
        finally
        {
            // Cleared in finally, so a thrown or cancelled call does not leave both commands dead.
            busy = false;
        }
    }

    /// <summary>Takes the link off, on a party that has one.</summary>
    public async Task<bool> UnlinkAsync(CancellationToken cancellationToken = default)
    {
        // The pattern takes a local copy of the link, so the request uses the link as it stood at
        // the press even if a reload replaces the field during the await.
        if (busy || link is not { } existing || current == Guid.Empty) { return false; }
        busy = true;
        try
        {
            var customer = side == PartyLinkSide.Customer ? current : existing.OtherUid;
            var supplier = side == PartyLinkSide.Customer ? existing.OtherUid : current;
            var outcome = await service.Unlink.InvokeAsync(actors.BeginActionAs(),
                new PartyLinkRequest(customer, supplier), cancellationToken).ConfigureAwait(true);
            if (!Said(outcome)) { return false; }
            notifier.Info(Localiser.Text(PartyLinkStringKeys.Unlinked));
            await ReloadAsync().ConfigureAwait(true);
            return true;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>Opens the linked party's own page; false leaves the panel at rest.</summary>
    public bool OpenOther() => link is { } view && openOther(view.OtherUid);

    protected override void Resolve()
    {
        var customer = side == PartyLinkSide.Customer;
        Heading = Localiser.Text(customer ? PartyLinkStringKeys.CustomerHeading : PartyLinkStringKeys.SupplierHeading);
        NoneText = Localiser.Text(customer ? PartyLinkStringKeys.CustomerNone : PartyLinkStringKeys.SupplierNone);
        LinkLabel = Localiser.Text(customer ? PartyLinkStringKeys.CustomerLink : PartyLinkStringKeys.SupplierLink);
        SearchPlaceholder = Localiser.Text(customer ? PartyLinkStringKeys.CustomerSearch : PartyLinkStringKeys.SupplierSearch);
        SearchName = Localiser.Text(PartyLinkStringKeys.SearchName);
        SearchClear = Localiser.Text(PartyLinkStringKeys.SearchClear);
        CancelLabel = Localiser.Text(PartyLinkStringKeys.Cancel);
        UnlinkLabel = Localiser.Text(PartyLinkStringKeys.Unlink);
        OpenLabel = Localiser.Text(customer ? PartyLinkStringKeys.OpenSupplier : PartyLinkStringKeys.OpenCustomer);
        NoteText = Localiser.Text(PartyLinkStringKeys.Note);
    }

    /// <summary>True when a link may begin or a search may run, for the one busy guard two commands
    /// share.</summary>
    private bool CanBeginLinkOrChoosing() => IsUnlinked && CanEdit;

    /// <summary>Resolves a party's side of the link into one view, or null when there is none.</summary>
    private PartyLinkView? ReadLink(Guid uid) => side == PartyLinkSide.Customer
        ? service.ViewFromCustomer(uid, permissions)
        : service.ViewFromSupplier(uid, permissions);

    /// <summary>Reloads the panel for the party still on the page after a change.</summary>
    private async Task ReloadAsync()
    {
        // The uid is captured before the await, so the check after the read compares against the
        // party the reload was started for.
        var uid = current;
        CancelPending();
        var mine = ++version;
        isChoosing = false;
        searchText = string.Empty;
        notice = string.Empty;
        Found.Clear();
        // The read runs on a worker thread; ConfigureAwait(true) brings the reply back to the UI
        // thread before Found and the bound properties are touched.
        var read = await Task.Run(() => ReadLink(uid)).ConfigureAwait(true);
        if (mine != version || current != uid) { return; }
        Apply(read);
    }

    /// <summary>Puts a read link on the panel, keeping the search box closed, since a linked party
    /// cannot be searched for.</summary>
    private void Apply(PartyLinkView? read)
    {
        // A customer-side read flagged as a customer seller hides the panel and keeps no link,
        // even when the read carried one.
        isCustomerSeller = side == PartyLinkSide.Customer && read is { CustomerSeller: true };
        link = isCustomerSeller ? null : read;
        BalanceText = link?.OtherBalance is { } balance ? BalanceSentence(balance) : string.Empty;
        Refresh();
    }

    /// <summary>The other party's position, worded for the direction it runs in, or the settled
    /// line when nothing is owed either way.</summary>
    private string BalanceSentence(LedgerBalance balance)
    {
        // A zero amount reads as settled whatever its direction, so no owed sentence is ever shown
        // for nothing.
        if (balance.Direction == BalanceDirection.Settled || balance.Amount.ScaledUnits == 0)
        {
            return Localiser.Text(PartyLinkStringKeys.BalanceSettled);
        }
        // Either ledger reads ShopOwes when the shop owes the other party, which takes the we-owe wording.
        var key = balance.Direction == BalanceDirection.ShopOwes
            ? PartyLinkStringKeys.BalanceWeOwe
            : PartyLinkStringKeys.BalanceTheyOwe;
        return Localiser.Text(key,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(balance.Amount) });
    }

    /// <summary>Searches once the person has paused, so only the settled query is named.</summary>
    private async Task SearchAfterPauseAsync()
    {
        CancelPending();
        // This source is stored as pending before the delay, so the next keystroke's CancelPending
        // cancels this pause or its search.
        var source = new CancellationTokenSource();
        pending = source;
        try
        {
            await Task.Delay(SearchDelayMs, source.Token).ConfigureAwait(true);
            // The term is read after the pause, so it is the text at the end of typing, not the
            // text that started this search.
            var term = searchText.Trim();
            // The version is taken after the pause, so a keystroke during the delay cancels this
            // search through the token rather than through the version.
            var mine = ++version;
            var found = await Task.Run(() => side == PartyLinkSide.Customer
                ? service.SuppliersToLink(term, FoundLimit)
                : service.CustomersToLink(term, FoundLimit), source.Token).ConfigureAwait(true);
            // The version check drops replies overtaken by a clear, a cancel or a party change;
            // the token check drops replies whose search was cancelled but returned before the
            // cancellation was seen.
            if (mine != version || source.IsCancellationRequested) { return; }
            var action = Localiser.Text(PartyLinkStringKeys.Choose);
            Found.Clear();
            foreach (var (uidValue, nameValue) in found) { Found.Add(new PartyLinkChoice(uidValue, nameValue, action)); }
            // The no-match notice is set only after a finished search, so an empty list while
            // still typing shows no notice.
            notice = Found.Count == 0 ? Localiser.Text(PartyLinkStringKeys.SearchNone) : string.Empty;
            Refresh();
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke set this search aside: nothing of it was shown to be taken back.
        }
    }

    /// <summary>
    /// Whether a link or unlink write went through; a refusal is said once, in its own words,
    /// before the caller gives up: a guard's (locked back office, or no permission) or the
    /// write's own reason.
    /// </summary>
    private bool Said(GuardedOutcome<PartyLinkOutcome> outcome)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            notifier.Warning(Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice
                : PartyLinkStringKeys.RefusedPermission));
            return false;
        }
        if (outcome.Result.Applied) { return true; }
        notifier.Warning(Localiser.Text(outcome.Result.Verdict switch
        {
            PartyLinkVerdict.CustomerAlreadyLinked => PartyLinkStringKeys.RefusedCustomerLinked,
            PartyLinkVerdict.SupplierAlreadyLinked => PartyLinkStringKeys.RefusedSupplierLinked,
            PartyLinkVerdict.WalkInCannotBeLinked => PartyLinkStringKeys.RefusedWalkIn,
            PartyLinkVerdict.NotLinked => PartyLinkStringKeys.RefusedNotLinked,
            _ => PartyLinkStringKeys.RefusedUnknown,
        }));
        return false;
    }

    private void CancelPending()
    {
        // The source is cancelled but never disposed.
        pending?.Cancel();
        pending = null;
    }
}
