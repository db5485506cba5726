using TalroVia.Application.Inventory;

namespace TalroVia.Persistence.Procurement;
/// <summary>
/// Validates device lines for a receipt before anything is written.
/// </summary>
public interface IPurchasedDevices
{
    /// <summary>
    /// fromCustomer defaults to false; pass true for goods coming back from a customer.
    /// </summary>
    PreparedDevices Prepare(
        IReadOnlyList<DeviceLineInput> lines,
        IReadOnlyList<StockedProduct> products,
        Guid locationUid,
        Guid supplierUid,
        Guid receiptUid,
        string country,
        bool fromCustomer = false);

    /// <summary>
    /// Tells a concurrent-write race apart from other failures, so the caller can choose a retry
    /// over a refusal.
    /// </summary>
    bool IsRace(Exception failure);
}
