namespace TalroVia.Application.Procurement;

/// <summary>
/// What is on order not yet received, by product, at one location.
/// <para>
/// A projection over an append-only fact rather than a column beside the store - a row that must agree with
/// its cause once was, and a receipt whose cause is deleted (its supplier closes cascade to the orders and
/// their receipts) would then have left a reservation nobody could see in any screen. Here there is nothing
/// to fall out of step, and there are not two reservations named one thing.
/// </para>
/// </summary>
public interface IOpenOrderQuantities
{
    /// <summary>Quantity on receivable orders, by product. Products with nothing on order are absent.</summary>
    IReadOnlyDictionary<Guid, long> OnOrderAt(Guid locationUid);
}
