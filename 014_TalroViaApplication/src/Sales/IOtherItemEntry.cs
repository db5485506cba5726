namespace TalroVia.Application.Sales;

/// <summary>
/// Adding a line that is not a product but only ever was: a charge or a discount. Lives beside
/// the cart because finalising refuses once anything has resolved against the cart.
/// </summary>
public interface IOtherItemEntry
{
    /// <summary>
    /// Whether the till may offer an other-item add at all. When false the UI hides the button
    /// and refusal at the product boundary is a backstop for malformed traffic, not the only gate.
    /// </summary>
    bool IsOffered { get; }

    /// <summary>Whether the cashier may create a catalogue product inline (permission + edition).</summary>
    Task<bool> MayCreateProductAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers check IsOffered first; this call may still refuse, because it is the backstop for
    /// traffic that ignored that check.
    /// </summary>
    Task<OtherItemOutcome> AddAsync(
        OtherItemRequest request,
        CancellationToken cancellationToken = default);
}
