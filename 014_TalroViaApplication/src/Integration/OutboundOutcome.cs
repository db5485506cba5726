namespace TalroVia.Application.Integration;

/// <summary>
/// What became of a submission and, when it was refused, why.
/// </summary>
/// <param name="Status">Whether the channel took it, refused it, or its answer was not learned.</param>
/// <param name="RefusalReason">Why it was refused; None for any other status.</param>
public readonly record struct OutboundOutcome(
    OutboundStatus Status,
    OutboundRefusalReason RefusalReason = OutboundRefusalReason.None);
