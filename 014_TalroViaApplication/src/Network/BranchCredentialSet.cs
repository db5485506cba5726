using TalroVia.Core.Editions;
using TalroVia.Core.Security;

namespace TalroVia.Application.Network;

/// <summary>
/// The credential material a branch's sync snapshot carries: credential verifiers — never the
/// plaintext — and the shop's pepper set.
/// </summary>
/// <param name="Peppers">The shop's pepper set.</param>
[EditionFeature(Feature.Network)]
public sealed record BranchCredentialSet(
    Guid BranchUid,
    IReadOnlyList<DevicePepper> Peppers,
    IReadOnlyList<ReplicatedCredential> Credentials);

/// <summary>One credential row as the snapshot carries it.</summary>
[EditionFeature(Feature.Network)]
public sealed record ReplicatedCredential(
    Guid UserUid,
    CredentialMethod Method,
    long Version,
    CredentialVerifier Verifier,
    bool MustChange,
    DateTimeOffset? ExpiresAtEffectiveUtc,
    byte[] PepperId);
