using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>A category to add to the local catalog so an edit plan's moves go through.</summary>
/// <remarks>
/// <para>
/// Why new categories are offered weaker than everything else in the proposal:
/// an edit moving products into a new category is
/// the single place this proposal invents catalog content rather than reassigning it. A
/// plan that means to invent a category should say so in the preview rather than silently
/// creating it.
/// </para>
/// <para>
/// The row's identity vs. the text that named it is the same distinction as everywhere
/// else in the bulk edit: <see cref="ProvisionalUid"/> is a claim, and when the import
/// commits it the database mints the real one — the proposal text alone is never persisted
/// as the category's identity, because a second proposal of the same file would mint a
/// second uid and buy a duplicate category.
/// </para>
/// </remarks>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditNewCategory(
    Guid ProvisionalUid,
    string? Name,
    string? ParentName,
    Guid? ExistingParentUid,
    string Path,
    int ProductCount);

/// <summary>The categories to add so an edit plan's moves go through, and what of the plan could not be honoured.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditNewCategoryPlan(
    IReadOnlyList<BulkEditNewCategory> Categories,
    IReadOnlyList<BulkEditRefusal> Refusals);
