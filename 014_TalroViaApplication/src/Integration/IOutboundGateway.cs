namespace TalroVia.Application.Integration;

/// <summary>Sends submissions to an outside channel.</summary>
public interface IOutboundGateway
{
    /// <summary>
    /// The outcome carries the status and, when refused, the reason.
    /// </summary>
    Task<OutboundOutcome> SubmitAsync(OutboundSubmission submission, CancellationToken cancellationToken);

    Task<OutboundOutcome> TestConnectionAsync(string channel, CancellationToken cancellationToken);
}

/// <summary>Why a submission was refused before it was sent.</summary>
public enum OutboundRefusalReason
{
    /// <summary>
    /// None is 0, so a refusal reason read from an accepted outcome stays None.
    /// </summary>
    None = 0,
    TrainingModeForbidsSubmission,
    NotConfigured,
}

/// <summary>What became of a submission.</summary>
public enum OutboundStatus
{
    Accepted = 1,
    Refused,
    /// <summary>
    /// Unknown means the channel's answer was not learned, so the submission may or may not have
    /// landed.
    /// </summary>
    Unknown,
}
