namespace TalroVia.Persistence.Recovery;

/// <summary>One option the corruption screen may offer, and whether it is actually usable.</summary>
/// <param name="Response">The response.</param>
/// <param name="Available">
/// Whether it is available <em>now</em>. <c>RestoreFromVerifiedBackup</c> is the only one
/// that can be missing, and then <em>must</em> explain why rather than be hidden or greyed
/// without comment.
/// </param>
/// <param name="UnavailableReason">Plain language, empty when <paramref name="Available"/> is true.</param>
public sealed record CorruptionOffer(
    CorruptionResponse Response,
    bool Available,
    string UnavailableReason);
