namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

// Buying suppliers, the one list HYBRID reads out of the view model
// (the buying header's Supplier column)
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The one set of lists the view model lends to
/// <see cref="BulkCreateRun"/>: the buying suppliers and the buying
/// header's payment method and account choices. They are needed to
/// validate the supplier column and the header cells, so they cross the
/// boundary once rather than travelling per row.
/// </summary>
/// <param name="Suppliers">The buying candidates, in picker order.</param>
/// <param name="Methods">The buying header's methods, in picker order.</param>
/// <param name="Accounts">The buying header's account choices.</param>
[EditionFeature(Feature.BulkImportGrid)]
public sealed record BulkCreatePurchaseLists(
    IReadOnlyList<QuickSupplier> Suppliers,
    IReadOnlyList<PayMethod> Methods,
    IReadOnlyList<PayAccount> Accounts)
{
    // No buyable catalog was read (a store with no products yet) and the
    // empty tab opened
    public static BulkCreatePurchaseLists None { get; } = new(
        [],
        [],
        []);
}
