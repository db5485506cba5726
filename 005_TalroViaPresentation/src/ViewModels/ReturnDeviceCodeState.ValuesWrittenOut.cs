/*
 * Device code check on a return: waiting, matched or mismatch.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SerialTracking)]
internal enum ReturnDeviceCodeState
{
    Waiting = 0,
    Matched = 1,
    Mismatch = 2,
}
