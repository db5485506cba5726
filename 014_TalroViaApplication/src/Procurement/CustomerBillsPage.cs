using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One purchase bill with its lines, as shown on a supplier's bill list.
/// </summary>
/// <param name="Bill">The bill's identity, total and paid state.</param>
/// <param name="Items">The bill's lines; an empty set when none were found for the bill.</param>
[EditionFeature(Feature.PurchasesAndStock)]
public sealed record CustomerBillRow(PurchaseBillRow Bill, PurchaseBillItems Items);

/// <summary>
/// One page of a supplier's purchase bills, in the repository's order, with the total behind the "of N" caption.
/// </summary>
/// <param name="Rows">The page, the repository's order preserved.</param>
/// <param name="TotalCount">Every matching row, regardless of the limit.</param>
[EditionFeature(Feature.PurchasesAndStock)]
public sealed record CustomerBillsPage(IReadOnlyList<CustomerBillRow> Rows, int TotalCount)
{
    /// <summary>
    /// The empty page — one shared instance over <see cref="System.Array.Empty{T}"/>.
    /// </summary>
    public static CustomerBillsPage Empty { get; } = new(Array.Empty<CustomerBillRow>(), 0);
}
