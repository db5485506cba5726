namespace TalroVia.Application.Integration;

/// <summary>One document handed to an outside channel.</summary>
/// <param name="Channel">The channel the submission is sent through.</param>
/// <param name="Payload">The document as the channel takes it.</param>
public sealed record OutboundSubmission(string Channel, string Payload);
