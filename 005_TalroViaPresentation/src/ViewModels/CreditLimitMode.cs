/*
 * Limit modes are Inherit 1, Fixed 2 and Unlimited 3, so zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerCredit)]
public enum CreditLimitMode
{
    Inherit = 1,

    Fixed,

    Unlimited
}
