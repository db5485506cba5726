/*
 * States run from 1 to 8; the first seven match DeviceCaptureRowState in name and number, and the
 * eighth is Refused.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DeviceRowState
{
    Incomplete = 1,

    Unchecked,

    Ready,

    Held,

    Left,

    ReceivedAgain,

    Repeated,

    Refused
}
