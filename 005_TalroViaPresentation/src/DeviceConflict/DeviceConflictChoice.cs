namespace TalroVia.Presentation.DeviceConflict;

/// <summary>What the cashier chose to do about a device code that is already taken.</summary>
public enum DeviceConflictChoice
{
    /// <summary>Take the line that carries the code off the document.</summary>
    RemoveLine,

    /// <summary>Open the device that already holds the code.</summary>
    OpenDevice,

    /// <summary>Receive the device again under the same code.</summary>
    ReceiveAgain,
}
