/*
 * States run from 1 to 8; the first seven match DeviceRowState in name and number, and the eighth
 * is TwoDevices.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DeviceCaptureRowState
{
    Incomplete = 1,

    Unchecked,

    Ready,

    Held,

    Left,

    ReceivedAgain,

    Repeated,

    TwoDevices
}
