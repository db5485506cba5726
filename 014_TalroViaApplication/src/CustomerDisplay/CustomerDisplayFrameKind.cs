/*
 * Four customer display frame kinds; Idle is zero, so it is the default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public enum CustomerDisplayFrameKind
{
    Idle = 0,
    Cart = 1,
    Tender = 2,
    Completed = 3,
}
