/*
 * How tax appears on the customer display; Total is the zero default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public enum CustomerDisplayTaxMode
{
    Total = 0,
    Line = 1,
    Off = 2,
}
