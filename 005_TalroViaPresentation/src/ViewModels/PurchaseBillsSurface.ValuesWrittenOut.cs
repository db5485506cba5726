/*
 * Five purchase bill surfaces numbered from one; default zero matches none.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Purchasing)]
public enum PurchaseBillsSurface
{
    List = 1,
    Waiting = 2,
    ToPay = 3,
    Bill = 4,
    Enter = 5,
}
