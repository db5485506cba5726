/*
 * None is 0 and so the default; the last refusal, NotATradeInDevice, is 5.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.TradeIn;

[EditionFeature(Feature.IntakeDetails)]
public enum TradeInProductRefusal
{
    None = 0,

    Denied,

    NameRequired,

    NoUnit,

    Failed,

    NotATradeInDevice
}
