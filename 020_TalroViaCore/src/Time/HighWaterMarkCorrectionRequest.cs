namespace TalroVia.Core.Time;

/// <summary>
/// What <see cref="HighWaterMarkCorrection"/> asks an <see cref="IClockCorrectionAuthoriser"/> to allow.
/// </summary>
/// <param name="Permission">The permission that governs the change — <see cref="HighWaterMarkCorrection.RequiredPermission"/>.</param>
/// <param name="DeviceOrdinal">Which device's mark would move.</param>
/// <param name="MarkBefore">The mark as it stands.</param>
/// <param name="MarkAfter">The mark the correction would leave.</param>
/// <param name="Reason">Why, in the operator's own words.</param>
/// <param name="Evidence">The timestamps the correction is grounded in.</param>
public sealed record HighWaterMarkCorrectionRequest(
    string Permission,
    int DeviceOrdinal,
    HighWaterMark MarkBefore,
    HighWaterMark MarkAfter,
    string Reason,
    DocumentTimestamps Evidence);
