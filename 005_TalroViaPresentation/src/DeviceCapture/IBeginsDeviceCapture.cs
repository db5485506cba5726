namespace TalroVia.Presentation.DeviceCapture;

/// <summary>A device capture panel that can be begun on a document's device line.</summary>
public interface IBeginsDeviceCapture
{
    /// <summary>Opens capture for the line and document the host describes.</summary>
    void Begin(DeviceCaptureHost document);
}
