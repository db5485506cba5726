using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A device a search found under a typed code, with the sale it belongs to.</summary>
public sealed record NoReceiptDeviceFinding(NoReceiptDeviceKind Kind, string Code, string DeviceName, Guid SaleUid, string SaleNumber, string CustomerName);

/// <summary>One search over the pane's single field.</summary>
/// <param name="Hits">What the search found; empty when nothing did.</param>
/// <param name="Device">The device found under the typed code; <see langword="null"/> when no such device was found.</param>
public sealed record NoReceiptSearchAnswer(IReadOnlyList<NoReceiptHit> Hits, NoReceiptDeviceFinding? Device = null)
{
    /// <summary>The search matched more than one product.</summary>
    public bool Ambiguous { get; init; }
}

/// <summary>What a price read settles before the confirmation is allowed — whether today's unit price resolved.</summary>
public sealed record NoReceiptQuoteAnswer(bool Priced, Money TodaysUnitPrice);

/// <summary>One received lot the application offers for pinning to a line.</summary>
public sealed record NoReceiptLot(Guid Uid, string Number, DateOnly? ExpiresOn, bool IsExpired);

/// <summary>One line of a no-receipt request. Carries UIDs only, never display codes.</summary>
public sealed record NoReceiptLineRequest(Guid ProductUid, Guid PackLevelUid, Quantity Quantity, Money UnitPrice, string Reason, Guid? BatchUid);

/// <summary>One confirmed no-receipt payload — the lines the pane forms, submitted under one idempotency key. <see cref="CustomerUid"/> empty means no named payer.</summary>
public sealed record NoReceiptRequest(IReadOnlyList<NoReceiptLineRequest> Lines, Guid CustomerUid, string CustomerName, string CustomerPhone, Guid IdempotencyKey);

/// <summary>What the no-receipt pane works through — injected by the application.</summary>
public sealed class NoReceiptItemsActions
{
    /// <summary>Runs the search over products and registered codes.</summary>
    public required Func<string, Task<NoReceiptSearchAnswer>> Search { get; init; }

    /// <summary>Today's unit price for one product at one pack level.</summary>
    public required Func<NoReceiptHit, Guid, Task<NoReceiptQuoteAnswer>> Quote { get; init; }

    /// <summary>Received lots offered for pinning; expired lots are marked <c>IsExpired</c>.</summary>
    public required Func<Guid, Task<IReadOnlyList<NoReceiptLot>>> Lots { get; init; }

    /// <summary>Opens the customer picker and hands back the chosen contact.</summary>
    public Action<Action<CounterCustomerViewModel>>? PickCustomer { get; init; }

    /// <summary>Navigates to the full sale form for a received no-receipt sale.</summary>
    public Action<Guid>? OpenSale { get; init; }

    /// <summary>Opens the buy-back page.</summary>
    public Action? OpenBuyback { get; init; }

    /// <summary>The unit's short name for a pack level's display.</summary>
    public Func<string, string>? UnitShortName { get; init; }
}
