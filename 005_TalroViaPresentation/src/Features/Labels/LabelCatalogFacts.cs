using System.Collections.Immutable;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>One lightweight row supporting the same category filter as item maintenance.</summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelCategoryChoice(Guid Uid, string Name, int ProductCount);

/// <summary>
/// A loaded label-relevant attribute definition.  Archived rows remain launchable only when an
/// existing product still assigns them; the presenter decides (1) whether a loaded product contains
/// that definition and (2) whether its value needs font plus normal/bold fit proof.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelSizeAttributeChoice(Guid Uid, string Name, string Code, bool IsArchived);

/// <summary>
/// Immutable source snapshot after saved designs migrate into the de-duplicated account store.  The
/// dictionary maps the bundled factory id to the user's published de-duplicated row.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record DesignsSnapshot(
    IReadOnlyList<LabelDesign> Designs,
    IReadOnlyList<LabelTemplate> OlderTemplates,
    IReadOnlyList<StoredLabelStock> CustomStocks,
    IReadOnlyDictionary<Guid, Guid> DesignAssignments,
    IReadOnlyDictionary<Guid, Guid> TemplateAssignments,
    IReadOnlyList<LabelCategoryChoice> Categories)
{
    /// <summary>
    /// Defaults to an empty array so snapshots built without size attributes still enumerate
    /// safely; callers set it with an init accessor after the positional constructor, and an
    /// explicit null would replace the default.
    /// </summary>
    public IReadOnlyList<LabelSizeAttributeChoice> SizeAttributes { get; init; } =
        Array.Empty<LabelSizeAttributeChoice>();
}

/// <summary>
/// Screen-local source row.  Existing products keep their real Guid and continue through
/// GatherPreview/LiveSubject; bundled samples deliberately use their own non-product sentinel and
/// must never be saved or coerced into preview history.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelPreviewProduct(Guid Uid, string Name, LabelSubject Subject, bool IsSample = false);
