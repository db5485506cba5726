/*
 * Declares device-capture enums, all marked with the Devices edition feature: row states, drawer
 * modes, the focused box, paste-check states and row change kinds.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Devices)]
public enum DeviceCaptureRowState
{
    Incomplete = 1,
    Unchecked = 2,
    Ready = 3,
    Held = 4,
    Left = 5,
    ReceivedAgain = 6,
    Repeated = 7,
    TwoDevices = 8,
}

[EditionFeature(Feature.Devices)]
public enum DeviceDrawerMode
{
    Edit = 1,
    Check = 2,
}

[EditionFeature(Feature.Devices)]
public enum DeviceFocusBox
{
    Scan = 0,
    Serial = 1,
    Second = 2,
}

[EditionFeature(Feature.Devices)]
public enum DevicePasteState
{
    Unchecked = 0,
    Ready = 1,
    Decide = 2,
    Fix = 3,
}

[EditionFeature(Feature.Devices)]
public enum DeviceRowChange
{
    Code = 1,
    Value = 2,
    Fact = 3,
}

[EditionFeature(Feature.Devices)]
public enum DeviceRowState
{
    Incomplete = 1,
    Unchecked = 2,
    Ready = 3,
    Held = 4,
    Left = 5,
    ReceivedAgain = 6,
    Repeated = 7,
    /// <summary>
    /// DeviceRowState matches the first seven names and numbers of DeviceCaptureRowState. Its
    /// eighth value is Refused, where the capture enum has TwoDevices.
    /// </summary>
    Refused = 8,
}
