namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

/// <summary>
/// The view model's data-derived choice lists for the creating tab, read
/// from the catalog giving the tab its showing, not from a fixed catalog.
/// Each list is the bulk editing tab's own
/// shape for the same field, so the tab offers the same choices without
/// redefining any of them.
/// </summary>
/// <param name="Categories">Every active category, the ungrouped sentinel
/// first - the bulk editing Categories picker's list.</param>
/// <param name="Brands">Every active brand, the clear-choice sentinel
/// first.</param>
/// <param name="Units">Every active unit.</param>
/// <param name="DosageForms">Every dosage-form choice - the standard
/// statuses, a user's added one, and the current catalog's own values.
/// </param>
/// <param name="StorageConditions">Every storage-condition choice, as
/// <paramref name="DosageForms"/>.</param>
[EditionFeature(Feature.BulkImportGrid)]
public sealed record BulkCreateChoiceLists(
    IReadOnlyList<BulkEditChoice> Categories,
    IReadOnlyList<BulkEditChoice> Brands,
    IReadOnlyList<BulkEditChoice> Units,
    IReadOnlyList<string> DosageForms,
    IReadOnlyList<string> StorageConditions)
{
    // The empty carrier the stale-reply / failed-load paths work from,
    // mirroring BulkCreatePurchaseLists.None
    public static BulkCreateChoiceLists None { get; } = new(
        [],
        [],
        [],
        [],
        []);
}
