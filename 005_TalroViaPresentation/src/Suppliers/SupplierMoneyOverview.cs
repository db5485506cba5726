using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// What a supplier is owed, as a cell of the table. The two lines are the two things a shopkeeper
/// reads from it: the amount, and how long it has been waiting. <see cref="ShopOwes" /> is kept apart
/// from the text so the sign is never the customer's problem.
/// </summary>
public readonly record struct SupplierOwedCell(string Amount, string Late, bool ShopOwes);

/// <summary>
/// Everything the header and the footer need to know about what is owed, worked out once for the
/// whole list.
/// </summary>
public sealed record SupplierMoneyOverview(
    IReadOnlyList<SummaryTileItem> Tiles,
    IReadOnlyDictionary<Guid, SupplierOwedCell> Owed,
    int Owing);
