using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Which template each product category uses - the per-category assignment screen. Held beside the
/// templates rather than on them, so a template can be shared by any number of categories and a
/// category reassigned or cleared without touching a template.
/// </summary>
/// <remarks>
/// Caching is the reads' business, not the editor's: saving each tick through here keeps the
/// cross-process write signal firing the instant the screen covers the work, and a separate cache
/// invalidate after every tick would be a seam that could be forgotten on one of them.
/// </remarks>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelTemplateAssignmentStore
{
    /// <summary>Every category assignment, for the screen that renders them all at once. The key is the category; the value is the template.</summary>
    IReadOnlyDictionary<Guid, Guid> All();

    /// <summary>
    /// Points the category at the template, replacing its current assignment. Writing the same template
    /// again still fires the cross-process signal - a wake spent before the relation changed must not
    /// leave the printing side working from the moment it last saw.
    /// </summary>
    void Assign(Guid categoryUid, Guid templateUid);

    /// <summary>Takes the category off the board; nothing for an empty board is a wake the drift test must still see.</summary>
    void Clear(Guid categoryUid);
}
