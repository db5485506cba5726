using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Parties;

/// <summary>
/// What a customer edit also shows, in the right pane: whether this customer is also a
/// supplier (with their owed balance), and a way to make them one.
/// </summary>
public sealed class CustomerSellerViewModel : LocalisedViewModel
{
    private readonly CustomerSellerService service;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly INotifier notifier;
    private readonly Func<Guid, bool>? pay;

    private Guid current;
    private CustomerSellerView? view;
    private int version;
    private bool busy;
    private string currentName = string.Empty;

    /// <param name="pay">Opens Make Payment naming the customer's twin supplier;
    /// null where there is no payments surface.</param>
    public CustomerSellerViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        CustomerSellerService service,
        IActorSource actors,
        IPermissionSet permissions,
        INotifier? notifier = null,
        Func<Guid, bool>? pay = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        Localiser = localiser;
        Formatter = formatter;
        this.service = service;
        this.actors = actors;
        this.permissions = permissions;
        this.notifier = notifier ?? NullNotifier.Instance;
        this.pay = pay;
        Resolve();
    }

    /// <summary>Raised once a customer-only account has been made a supplier, so the editor
    /// stops its scope at that seam — from now on it is the SUPPLIER's account.</summary>
    public event EventHandler? BecameSupplier;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>The supplier's sentence — empty until the fact arrives, or when the customer
    /// is not a supplier.</summary>
    public string OwedText { get; private set; } = string.Empty;

    public bool Exists => view is not null;

    /// <summary>Whether the card has anything to SAY.</summary>
    public bool IsShown => Exists && (HasOwed || CanMakeSupplier);

    public bool HasOwed => OwedText.Length > 0;

    /// <summary>Money moves to the SUPPLIER account, and only when you owe them.</summary>
    public bool CanPay =>
        pay is not null
        && view?.Owed is { Direction: TalroVia.Domain.Customers.BalanceDirection.ShopOwes, Amount.ScaledUnits: > 0 }
        && permissions.Has(Permissions.PurchasePay);

    public bool CanMakeSupplier => Exists && permissions.Has(Permissions.SupplierCreate);

    public string Heading { get; private set; } = string.Empty;
    public string PayLabel { get; private set; } = string.Empty;
    public string MakeSupplierLabel { get; private set; } = string.Empty;
    public string MakeSupplierHint { get; private set; } = string.Empty;

    /// <summary>The editor calls this whenever its content loads or changes, newest
    /// answer winning.</summary>
    public async Task ShowAsync(Guid customerUid, string name)
    {
        // Each call takes a fresh ticket; a slower earlier read that finishes later is discarded
        // by the check after the await.
        int mine = ++version;
        current = customerUid;
        currentName = name ?? string.Empty;
        // Cleared before the read so the card never shows the previous customer's balance while
        // the new one loads.
        view = null;
        OwedText = string.Empty;
        Refresh();
        // An empty id means no customer is loaded; the card stays cleared and hidden.
        if (customerUid == Guid.Empty)
        {
            return;
        }

        // The read runs off the UI thread; ConfigureAwait(true) brings the result back so the view
        // state is set on the UI thread.
        CustomerSellerView? read = await Task.Run(() => service.View(customerUid, permissions)).ConfigureAwait(true);
        // Both the ticket and the uid must still match; Hide or a newer ShowAsync bumps the
        // version and invalidates this answer.
        if (mine != version || current != customerUid)
        {
            return;
        }

        Apply(read);
    }

    public void Hide()
    {
        // Bumping the version also voids any read still in flight.
        version++;
        current = Guid.Empty;
        view = null;
        OwedText = string.Empty;
        Refresh();
    }

    /// <summary>Opens Make Payment naming the customer's twin supplier.</summary>
    public bool PayThem()
    {
        // CanPay already requires a non-null pay delegate, so the null-forgiving call below cannot
        // hit null.
        if (CanPay && view is { } v)
        {
            return pay!(v.SupplierUid);
        }

        return false;
    }

    /// <summary>
    /// The conversion itself — one guarded operation, so a seat without the permission
    /// cannot reach it however the screen is arranged.
    /// </summary>
    public async Task<bool> MakeSupplierAsync(CancellationToken cancellationToken = default)
    {
        // Busy stops a second click from starting a second conversion while the first is still
        // awaited.
        if (busy || current == Guid.Empty || !CanMakeSupplier)
        {
            return false;
        }

        busy = true;
        try
        {
            // Captured before the await, because ShowAsync or Hide may change current while the
            // call is running.
            Guid customerUid = current;
            GuardedOutcome<MakeSupplierOutcome> outcome =
                await service.MakeSupplier.InvokeAsync(actors.BeginActionAs(), customerUid, cancellationToken).ConfigureAwait(true);
            // Any verdict other than Completed means the guard refused; Locked gets its own
            // message and everything else reads as missing permission.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                notifier.Warning(Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice
                    : CustomerSellerStringKeys.RefusedPermission));
                return false;
            }

            // The guard let the call through but the service declined to convert.
            if (!outcome.Result.Applied)
            {
                notifier.Warning(Localiser.Text(CustomerSellerStringKeys.RefusedGeneric));
                return false;
            }

            notifier.Info(Localiser.Text(
                CustomerSellerStringKeys.MadeSupplier,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = currentName }));

            // The editor must stop: the row the user was editing has become a supplier, so
            // a later Save would write where they were not looking.
            if (current == customerUid)
            {
                // The version bump drops any read still pending for this customer, so it cannot
                // repopulate the card.
                version++;
                view = null;
                OwedText = string.Empty;
                Refresh();
            }

            // Raised even if the editor has moved to another customer, since the conversion did
            // happen.
            BecameSupplier?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // Reset in finally so a thrown call still leaves the button usable.
            busy = false;
        }
    }

    protected override void Resolve()
    {
        Heading = Localiser.Text(CustomerSellerStringKeys.Heading);
        PayLabel = Localiser.Text(CustomerSellerStringKeys.Pay);
        MakeSupplierLabel = Localiser.Text(CustomerSellerStringKeys.MakeSupplier);
        MakeSupplierHint = Localiser.Text(CustomerSellerStringKeys.MakeSupplierHint);
    }

    private void Apply(CustomerSellerView? read)
    {
        view = read;
        // A view with no balance leaves OwedText empty, which hides the balance section.
        OwedText = read?.Owed is { } balance ? OwedSentence(balance) : string.Empty;
        Refresh();
    }

    private string OwedSentence(TalroVia.Domain.Customers.LedgerBalance balance)
    {
        // A zero amount reads as settled whatever its direction, e.g. Payable with 0 scaled units.
        if (balance.Direction == TalroVia.Domain.Customers.BalanceDirection.Settled || balance.Amount.ScaledUnits == 0)
        {
            return Localiser.Text(CustomerSellerStringKeys.Settled);
        }

        return Localiser.Text(
            balance.Direction == TalroVia.Domain.Customers.BalanceDirection.ShopOwes
                ? CustomerSellerStringKeys.OweThem
                : CustomerSellerStringKeys.TheyOweYou,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(balance.Amount) });
    }
}
