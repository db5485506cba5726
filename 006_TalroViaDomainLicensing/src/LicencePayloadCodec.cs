namespace TalroVia.Domain.Licensing;

/// <summary>Whether a licence is a trial or paid.</summary>
public enum LicenceKind : byte
{
    /// <summary>
    /// Zero is not a defined kind.
    /// </summary>
    Trial = 1,
    Paid = 2,

    /// <summary>
    /// The time-limited kind under the name its callers use: the licence whose subscription expiry
    /// ends it. The same value as <see cref="Trial"/>, so no new kind decodes.
    /// </summary>
    Subscription = Trial,
}

public enum LicenceTokenDecodeError
{
    /// <summary>
    /// Only UnsupportedVersion and UnsupportedAlgorithm keep their own reason when the validator
    /// maps these errors.
    /// </summary>
    Malformed,
    UnsupportedVersion,
    UnsupportedAlgorithm,
    InvalidClaim,
}
