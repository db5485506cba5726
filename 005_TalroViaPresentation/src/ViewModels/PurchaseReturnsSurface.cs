using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What an entry point opens on: a blank form, this bill done, or only the record.</summary>
[EditionFeature(Feature.Procurement)]
public enum PurchaseReturnsSurface
{
    /// <summary>
    /// Starts at one, so an unset zero names no surface. List is the plain landing.
    /// </summary>
    List = 1,

    /// <remarks>
    /// Open issuing a return, with the page's own bill starting pane -- the Bills store's bill for a return against
    /// what was bought is not accepted, and one for anything else is.
    /// </remarks>
    Editor = 2,

    /// <remarks>
    /// Open issuing a return only, with its named document as the open one -- forward by this document's workflow, and
    /// nothing back: one landed by document cannot put a new one in its place.
    /// </remarks>
    Document = 3
}
