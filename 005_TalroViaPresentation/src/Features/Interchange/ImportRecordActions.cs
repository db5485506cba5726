using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// What may be done with the products a recorded import (or bulk create) made, each present only
/// where its own screen is: show them on the products page, fix them in bulk edit, print their labels.
/// </summary>
/// <param name="ShowProducts">Opens the products page on the record's products; false when it can't.</param>
/// <param name="EditInBulk">Opens bulk edit on the record; null where bulk edit can't open here.</param>
/// <param name="PrintLabels">Sends the record's products to the labels tab; null where labels can't print here.</param>
[EditionFeature(Feature.CatalogInterchange)]
public sealed record ImportRecordActions(
    Func<Guid, bool> ShowProducts,
    Func<Guid, bool>? EditInBulk,
    Func<Guid, CancellationToken, Task<bool>>? PrintLabels);
