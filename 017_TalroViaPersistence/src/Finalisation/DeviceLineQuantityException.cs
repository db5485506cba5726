namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// A device line whose quantity is not exactly 1.
/// </summary>
internal sealed class DeviceLineQuantityException : Exception
{
    public DeviceLineQuantityException(int lineIndex, string serialNo)
        : base("A line naming a device holds more or less than one piece (INV-SER-005).")
    {
        LineIndex = lineIndex;
        SerialNo = serialNo;
    }

    /// <summary>
    /// Without a line or serial, LineIndex is -1 and SerialNo is empty.
    /// </summary>
    public DeviceLineQuantityException()
        : this(-1, string.Empty)
    {
    }

    public DeviceLineQuantityException(string message)
        : base(message)
    {
        // Set to empty so SerialNo is never null, whichever constructor ran.
        SerialNo = string.Empty;
    }

    public DeviceLineQuantityException(string message, Exception innerException) : base(message, innerException)
    {
        SerialNo = string.Empty;
    }

    /// <summary>
    /// The line that broke the rule.
    /// </summary>
    public int LineIndex { get; }

    /// <summary>
    /// The serial the offending line named, or empty when none was given.
    /// </summary>
    public string SerialNo { get; }
}
