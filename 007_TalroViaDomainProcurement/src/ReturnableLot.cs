using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>A lot a supplier bill received, with what is still on the shelf.
/// <see cref="Remaining"/> is what the lot can still send back.</summary>
public readonly record struct ReturnableLot(
    Guid ProductUid,
    Guid BatchUid,
    string BatchNo,
    DateOnly? ExpiresOn,
    Quantity Remaining);
