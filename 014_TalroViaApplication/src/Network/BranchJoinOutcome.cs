using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
///     Everything a joiner needs to schedule the verifier's work: how the
///     presentation was read, and why.
/// </summary>
/// <param name="Verdict">Which way the presentation was read.</param>
/// <param name="Refusal">The pairing check's verdict.</param>
/// <param name="Ordinal">The candidate ordinal.</param>
/// <param name="SecretsDiverged">
///     <c>true</c> when a live pairing's verifier differs from the one the
///     join was scheduled from.
/// </param>
[EditionFeature(Feature.BranchConfiguration)]
public readonly record struct BranchJoinOutcome(
    BranchJoinVerdict Verdict,
    PairingVerdict Refusal,
    int Ordinal,
    bool SecretsDiverged = false);
