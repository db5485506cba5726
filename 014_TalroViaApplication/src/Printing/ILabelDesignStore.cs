using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Storage for label designs and the category-to-design assignment. Written from the desktop shell
/// after the application endpoints have validated the request; the labelling side reads it back
/// through a cached port.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelDesignStore
{
    /// <summary>Every design, shared and archived - the designs screen lists them all, newest first only as the caller chooses.</summary>
    IReadOnlyList<LabelDesign> All();

    /// <summary>A design by its revision identifier, or null.</summary>
    LabelDesign? ByUid(Guid uid);

    /// <summary>
    /// Inserts the design, or replaces its content where the uid already exists. A uid this machine
    /// has never seen is accepted as is, which is exactly how a synchronised shop arrives everywhere
    /// else in this host.
    /// </summary>
    LabelSaveOutcome Save(LabelDesign design);
}
