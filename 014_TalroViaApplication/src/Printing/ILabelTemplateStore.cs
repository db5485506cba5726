using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Storage for label templates and the category-to-template assignment. Written from the desktop
/// shell after the application endpoints have validated the request; the printing side reads it back
/// through a cached port.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelTemplateStore
{
    /// <summary>Every template, shared and archived - the templates screen lists them all.</summary>
    IReadOnlyList<LabelTemplate> All();

    /// <summary>A template by its revision identifier, or null.</summary>
    LabelTemplate? ByUid(Guid uid);

    /// <summary>
    /// Inserts the template, or replaces its content where the uid already exists. A uid this machine
    /// has never seen is accepted as is, which is exactly how a synchronised shop arrives everywhere
    /// else in this host.
    /// </summary>
    LabelTemplateSaveOutcome Save(LabelTemplate design);
}
