using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One chooser row: the category / brand / supplier / option-value <see cref="Uid"/> the operator picks
/// and the <see cref="Title"/> / optional <see cref="Detail"/> labels.</summary>
[EditionFeature(Feature.BulkInventoryEdit)]
public sealed record BulkEditChooserItem(Guid Uid, string Title, string? Detail = null);

/// <summary>The four chooser sets the bulk edit screen picks from: categories, brands, suppliers and option values.</summary>
[EditionFeature(Feature.BulkInventoryEdit)]
public sealed record BulkEditChooserLists(
    IReadOnlyList<BulkEditChooserItem> Categories,
    IReadOnlyList<BulkEditChooserItem> Brands,
    IReadOnlyList<BulkEditChooserItem> Suppliers,
    IReadOnlyList<BulkEditChooserItem> Options)
{
    /// <summary>All four lists are empty.</summary>
    public static BulkEditChooserLists Empty { get; } = new(
        Array.Empty<BulkEditChooserItem>(),
        Array.Empty<BulkEditChooserItem>(),
        Array.Empty<BulkEditChooserItem>(),
        Array.Empty<BulkEditChooserItem>());
}

/// <summary>The shape a preview/save call returns to the screen: the guard <see cref="Verdict"/>
/// plus the <see cref="SaveBulkEditOutcome"/>.</summary>
[EditionFeature(Feature.BulkInventoryEdit)]
public sealed record BulkEditCall(GuardVerdict Verdict, SaveBulkEditOutcome Outcome);

/// <summary>The shape an imports listing call returns to the screen: the guard <see cref="Verdict"/>
/// plus the <see cref="ImportRecordsPage"/>.</summary>
[EditionFeature(Feature.BulkInventoryEdit)]
public sealed record BulkEditImportsCall(GuardVerdict Verdict, ImportRecordsPage Page);
