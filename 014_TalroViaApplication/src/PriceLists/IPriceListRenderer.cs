using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>Renders a resolved price list. The renderer makes no decision of its own - what to print and what is refused were decided before it was asked.</summary>
[EditionFeature(Feature.PriceLists)]
public interface IPriceListRenderer
{
    /// <summary>
    /// What this renderer cannot draw, named as the document states it. Asked before anyone has to
    /// ask for the file, so the operator learns the shop's currency will not print before a manager
    /// is sent to confirm a refusal - and so an electronic document sheds those groups rather than
    /// looking official with a blank column.
    /// </summary>
    IReadOnlyList<PriceListUnsupported> Unsupported(PriceListDocument document);

    /// <summary>
    /// Lays the pages out and draws them. Throws when there is nothing to draw - the caller checks
    /// the document's own completeness before asking, and a throw here names that a check was
    /// missed rather than printing an empty list.
    /// </summary>
    byte[] Render(PriceListDocument document);
}
