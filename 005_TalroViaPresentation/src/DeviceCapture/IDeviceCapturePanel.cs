namespace TalroVia.Presentation.DeviceCapture;

/// <summary>The device capture panel a purchase page opens over a device line.</summary>
public interface IDeviceCapturePanel
{
    /// <summary>True while the panel is open.</summary>
    bool IsOpen { get; }

    /// <summary>The panel's heading.</summary>
    string Title { get; }

    /// <summary>Lets go of the document the panel was begun on.</summary>
    void Release();

    /// <summary>Asks the panel to close; false when it stays open.</summary>
    bool Dismiss();
}
