namespace TalroVia.Presentation.DeviceCapture;

/// <summary>How device capture opens: a capture sheet, a form, a table of units, or resuming units already held.</summary>
public enum DeviceCaptureShape
{
    Capture,
    Form,
    Table,
    Resume,
}
