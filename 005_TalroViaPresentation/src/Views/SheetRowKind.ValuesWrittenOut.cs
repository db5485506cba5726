/*
 * Sheet row kinds: plain, family head open or collapsed, option, last option.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetRowKind
{
    Plain = 0,
    FamilyHead = 1,
    FamilyHeadCollapsed = 2,
    FamilyOption = 3,
    FamilyOptionLast = 4,
}
