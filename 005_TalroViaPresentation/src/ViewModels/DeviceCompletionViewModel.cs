using TalroVia.Application.Inventory;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The <see cref="CompleteDeviceCardView"/>. It owns the card's own UI
/// state — busy, the stated <see cref="Message"/> — and the resolved sentences; a later unit supplies the running sale's
/// pointer and its submit/clear, and the shell composes it above the cart.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class DeviceCompletionViewModel : LocalisedViewModel
{
    private readonly UpdateDeviceFactsOperation update;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly INotifier notifier;
    private DeviceView? open;
    private Guid shownFor;
    private bool busy;
    private string cameInTag = string.Empty;
    private string message = string.Empty;
    private Func<Guid, bool>? productRoute;

    /// <summary>The composed <see cref="DeviceCompletionViewModel"/>.</summary>
    public DeviceCompletionViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        UpdateDeviceFactsOperation update,
        IActorSource actors,
        IPermissionSet permissions,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.update = update ?? throw new ArgumentNullException(nameof(update));
        this.actors = actors ?? throw new ArgumentNullException(nameof(actors));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        this.ownership = ownership;
        this.notifier = notifier ?? NullNotifier.Instance;
        Localiser = localiser;
        Formatter = formatter;
        Affix = MoneyAffix.From(formatter);
        PriceField = new InputField(
            InputRules.Money(formatter.Profile, allowNegative: false),
            localiser)
        {
            IsRequired = true,
        };
        MinPriceField = new InputField(
            InputRules.Money(formatter.Profile, allowNegative: false),
            localiser);
        Resolve();
    }

    /// <summary>Raised after the completion's fields are saved. A later unit's running cart submits on it.</summary>
    public event EventHandler? Saved;

    /// <summary>Raised when the audited input should take focus — <em>Yes</em> on the dialog's choice.</summary>
    public event EventHandler? FocusRequested;

    /// <summary>The localiser.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The business's formatting rules.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The currency's affix.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The audited price, with the required-stars field's outline and hover sentence.</summary>
    public InputField PriceField { get; }

    /// <summary>The optional lowest acceptable price.</summary>
    public InputField MinPriceField { get; }

    /// <summary>The resolved title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The resolved sentence.</summary>
    public string Sentence { get; private set; } = string.Empty;

    /// <summary>The resolved price label.</summary>
    public string PriceLabel { get; private set; } = string.Empty;

    /// <summary>The resolved optional price-floor label.</summary>
    public string MinPriceLabel { get; private set; } = string.Empty;

    /// <summary>The resolved hover sentence on the star for the price.</summary>
    public string RequiredText { get; private set; } = string.Empty;

    /// <summary>The resolved cost label.</summary>
    public string CostLabel { get; private set; } = string.Empty;

    /// <summary>The cost, formatted plain — empty when there is none, and the card shows no cost row then.</summary>
    public string CostText { get; private set; } = string.Empty;

    /// <summary>The plain reading of where the device came in — empty when there is no printed gate entry.</summary>
    public string CostTag { get; private set; } = string.Empty;

    /// <summary>The resolved save label.</summary>
    public string SaveText { get; private set; } = string.Empty;

    /// <summary>The key legend naming Enter's act.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The 1572 gap line (plain reading), empty when the device is fully formed or the catalogue facet is unplaced/conflicting.</summary>
    public string ProductLine { get; private set; } = string.Empty;

    /// <summary>The resolved label for the Product-card pointer button — empty when there is no open gap for it.</summary>
    public string CompleteProductText { get; private set; } = string.Empty;

    /// <summary>A stated outcome the shell shows above the card.</summary>
    public string Message
    {
        get => message;
    }

    /// <summary>True when a stated outcome or refusal is standing.</summary>
    public bool HasMessage
    {
        get => message.Length > 0;
    }

    /// <summary>True when the sale's held device has gaps to complete.</summary>
    public bool IsVisible
    {
        get => open is not null
            && open.Passport.Gaps != DeviceGaps.None
            && permissions.Has(Permissions.InventorySerialManage);
    }

    /// <summary>True when the cart has a card to host — the held device's own, or the line's Product card.</summary>
    public bool ShowsCard
    {
        get => IsVisible || ShowsProductLine;
    }

    /// <summary>True when Save is live.</summary>
    public bool CanSave
    {
        get => IsVisible && !busy;
    }

    /// <summary>True when there is a cost to show.</summary>
    public bool ShowsCost
    {
        get => CostText.Length > 0;
    }

    /// <summary>True when a gap in the held device's Product line is open to complete here too.</summary>
    public bool ShowsProductLine
    {
        get => ProductLine.Length > 0;
    }

    /// <summary>True when completing it is granted and the hosting surface has routed the pointer.</summary>
    public bool CanCompleteProduct
    {
        get => ShowsProductLine && productRoute is not null;
    }

    /// <summary>
    /// The hosting surface's seam for the Product card's pointer button: route it to the same
    /// <c>ShowCard</c> act the cart line's Product button uses.
    /// </summary>
    public void AttachProductRoute(Func<Guid, bool> route)
    {
        productRoute = route;
        Notify(nameof(CanCompleteProduct));
    }

    /// <summary>Route the Product card's pointer, when there is one to point at.</summary>
    public bool CompleteProduct()
        => CanCompleteProduct && open is not null
            && (productRoute?.Invoke(open.Passport.ProductUid) == true);

    /// <summary>
    /// Show the card for a device the sale holds incomplete — re-showing it is idempotent, so holding the
    /// device again does not reset what the cashier typed. <paramref name="cameIn"/> is its plain reading of where the
    /// incomplete purchase came in, empty when there is none.
    /// </summary>
    public void Show(DeviceView view, string cameIn)
    {
        ArgumentNullException.ThrowIfNull(view);
        // A different serial is what resets the typed fields and message; holding the same serial
        // again keeps them, so re-showing stays idempotent.
        var isNew = shownFor != view.Passport.SerialUid;
        // Read before open is replaced, so focus is also requested when the same device newly
        // becomes visible.
        var wasVisible = IsVisible;
        open = view;
        // A null reading is stored as empty so CostTag never becomes null.
        cameInTag = cameIn ?? string.Empty;
        if (isNew)
        {
            shownFor = view.Passport.SerialUid;
            PriceField.Clear();
            MinPriceField.Clear();
            SetMessage(string.Empty);
        }

        // Refresh runs before the visibility test below, so that test sees the new device.
        Refresh();
        // Focus is asked for only on a new serial or on turning visible, never on a plain re-show,
        // so the cashier's cursor is not pulled away mid-entry.
        if (IsVisible && (isNew || !wasVisible))
        {
            FocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Clear the card — the sale completed or was cleared, and the held device went with it.</summary>
    public void Clear()
    {
        open = null;
        // Guid.Empty lets the next Show treat any real serial as new, even the one just cleared.
        shownFor = Guid.Empty;
        PriceField.Clear();
        MinPriceField.Clear();
        SetMessage(string.Empty);
        Refresh();
    }

    /// <summary>
    /// Save the audited price and floor onto the held serial through <see cref="UpdateDeviceFactsOperation"/> — the
    /// operation decides (the price must be positive and no lower than the floor, the serial stays IMEI-first), and
    /// the completion's arithmetic is not this view's to repeat.
    /// </summary>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // CanSave already covers open being non-null; the second check keeps the compiler's null
        // analysis satisfied for the reads below.
        if (!CanSave || open is null)
        {
            return false;
        }

        // A standing refusal from an earlier attempt is cleared first, so only this attempt's
        // outcome shows.
        SetMessage(string.Empty);
        if (!InputForm.Check(PriceField, MinPriceField))
        {
            return false;
        }

        // Zero passes the money rule, which only bars negatives, so a price of 0 is refused here
        // as missing.
        if (!PriceField.TryGetMoney(Formatter.Profile.Currency, out var price) || price.ScaledUnits <= 0)
        {
            PriceField.Refuse(Localiser.Text(IncompleteDeviceStringKeys.CardPriceRequired));
            return false;
        }

        // An empty floor field keeps the passport's current floor rather than clearing it.
        var floor = open.Passport.MinPrice;
        if (MinPriceField.Text.Trim().Length > 0)
        {
            // A parse failure returns without its own refusal; InputForm.Check above has already
            // validated the field's text.
            if (!MinPriceField.TryGetMoney(Formatter.Profile.Currency, out var typedFloor))
            {
                return false;
            }

            floor = typedFloor;
        }

        var passport = open.Passport;
        // Every other fact is copied from the passport unchanged, so this save alters only price
        // and floor.
        var change = new DeviceFactsChange(
            passport.SerialUid,
            passport.Condition,
            price,
            floor,
            passport.Battery,
            passport.Cycles,
            passport.Note,
            passport.Facts);
        // Raising CanSave before the await disables Save, so a second Enter cannot start a
        // parallel update.
        busy = true;
        Notify(nameof(CanSave));
        try
        {
            var who = actors.BeginActionAs();
            // This await resumes on the UI thread, so the stated outcome's notifier posts, every field the verdict
            // sets, and `finally`'s `busy = false` land there.
            var outcome = await Task.Run(
                () => update.InvokeAsync(who, change, cancellationToken), CancellationToken.None).ConfigureAwait(true);
            // A guard refusal (permission or ownership) is reported as a card-level message, not
            // on a field.
            if (outcome.Verdict is not GuardVerdict.Executed)
            {
                SetMessage(SerialRefusals.For(outcome.Verdict, Localiser, ownership));
                return false;
            }

            switch (outcome.Result.Verdict)
            {
                // NoChange counts as success so the cart still submits when the typed values equal
                // the stored ones.
                case DeviceFactsVerdict.Saved or DeviceFactsVerdict.NoChange:
                    notifier.Info(Localiser.Text(IncompleteDeviceStringKeys.CardSaved));
                    Saved?.Invoke(this, EventArgs.Empty);
                    return true;
                case DeviceFactsVerdict.PriceNegative:
                    PriceField.Refuse(Localiser.Text(SerialPageStringKeys.RefusedPriceNegative));
                    return false;
                case DeviceFactsVerdict.MinPriceNegative:
                    MinPriceField.Refuse(Localiser.Text(DeviceScreenStringKeys.RefusedMinPriceNegative));
                    return false;
                case DeviceFactsVerdict.MinPriceAbovePrice:
                    MinPriceField.Refuse(Localiser.Text(SerialPageStringKeys.LineMinPriceAbovePrice));
                    return false;
                // Any other verdict gets a generic not-saved message rather than a field refusal.
                default:
                    SetMessage(Localiser.Text(IncompleteDeviceStringKeys.CardNotSaved));
                    return false;
            }
        }
        finally
        {
            // Runs on every return and on exceptions, so Save never stays disabled after a
            // failure.
            busy = false;
            Notify(nameof(CanSave));
        }
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = Localiser.Text(IncompleteDeviceStringKeys.CardTitle);
        Sentence = Localiser.Text(IncompleteDeviceStringKeys.CardSentence);
        PriceLabel = Localiser.Text(SerialPageStringKeys.FieldPrice);
        MinPriceLabel = Localiser.Text(DeviceScreenStringKeys.EditorMinPrice);
        RequiredText = Localiser.Text(CommonStringKeys.Required);
        CostLabel = Localiser.Text(IncompleteDeviceStringKeys.CardCost);
        SaveText = Localiser.Text(IncompleteDeviceStringKeys.CardSave);
        EnterKey = Localiser.Text(IncompleteDeviceStringKeys.CardKeyEnter);
        CompleteProductText = Localiser.Text(IncompleteDeviceStringKeys.CardCompleteProduct);
        // Cost shows only when the view allows it and a cost exists; otherwise empty, which hides
        // the cost row through ShowsCost.
        CostText = open is { ShowsCost: true } && open.Passport.Cost is { } cost
            ? Formatter.AmountPlain(cost)
            : string.Empty;
        CostTag = cameInTag;
        // This reads IsVisible, so it must follow open being set; the wording differs between a
        // gap beside the price card and a Product gap alone.
        ProductLine = open is { Passport: { ProductIsIncomplete: true, ProductGaps: not ProductGaps.None, State: SerialState.InStock or SerialState.ToCheck } p }
            ? Localiser.Text(
                IsVisible ? IncompleteDeviceStringKeys.CardProductToo : IncompleteDeviceStringKeys.CardProductOnly,
                new Dictionary<string, string>(StringComparer.Ordinal)
                    { ["what"] = IncompleteWords.OfProduct(Localiser, p.ProductGaps, andText: true) })
            : string.Empty;
    }

    private void SetMessage(string text)
    {
        message = text;
        Notify(nameof(Message));
        Notify(nameof(HasMessage));
    }
}
