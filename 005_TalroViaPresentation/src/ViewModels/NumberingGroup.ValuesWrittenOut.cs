/*
 * Four groups that document numbering is gathered into, from selling to staff and till.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.DocumentNumbering)]
public enum NumberingGroup
{
    Selling = 0,
    Buying = 1,
    MoneyAndStock = 2,
    StaffAndTill = 3,
}
