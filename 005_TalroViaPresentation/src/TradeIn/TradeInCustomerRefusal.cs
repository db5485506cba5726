/*
 * None is 0 and so the default; Denied through Failed follow as 1 to 4.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.TradeIn;

[EditionFeature(Feature.IntakeDetails)]
public enum TradeInCustomerRefusal
{
    None = 0,

    Denied,

    PhoneTaken,

    Incomplete,

    Failed
}
