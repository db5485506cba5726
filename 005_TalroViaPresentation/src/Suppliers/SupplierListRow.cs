namespace TalroVia.Presentation.Suppliers;

/// <summary>One row of the supplier list. Every cell is already-formatted display
/// text, with blanks as empty strings, so the screen only binds.
/// <see cref="Late"/> is <c>""</c> when there is nothing late to show;
/// <see cref="Owed"/> is <c>""</c> when there is nothing owed to show;
/// <see cref="ShopOwes"/> marks <c>Owed</c> as owed by the shop.
/// <see cref="IsArchived"/> marks a retired supplier.</summary>
public sealed record SupplierListRow(
    Guid Uid,
    string Name,
    string Detail,
    string Sells,
    string Terms,
    string Owed,
    string Late,
    string Last,
    bool IsArchived,
    string ArchivedText,
    bool ShopOwes)
{
    /// <summary>
    /// Empty text is the "nothing late" signal, so the late marker shows only when a formatter put
    /// text in Late; whitespace would still count as late.
    /// </summary>
    public bool HasLate => Late.Length > 0;

    /// <summary>
    /// The owed marker follows the same empty-string rule; ShopOwes only says which way the amount
    /// runs.
    /// </summary>
    public bool HasOwed => Owed.Length > 0;
}
