namespace TalroVia.Domain.Catalog;

/// <summary>How serial codes are taken at the sale.</summary>
public enum SerialCaptureMode
{
    /// <summary>
    /// Off is zero, so an unset mode means no serials are captured.
    /// </summary>
    Off = 0,
    OneCode,
    DualOptional,
    DualRequired,
}
