/*
 * Purchase return surfaces: list, editor, document, numbered from one.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Purchasing)]
public enum PurchaseReturnsSurface
{
    List = 1,
    Editor = 2,
    Document = 3,
}
