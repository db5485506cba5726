namespace TalroVia.Presentation.DeviceCapture;

/// <summary>What is already known about a scanned device: on the shelf, held on a document, or sold before.</summary>
public enum KnownDeviceKind
{
    OnShelf,
    Held,
    SoldBefore,
}
