using System;
using TalroVia.Core.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The credential material one user reaches sign-in with (¬ß4.12.6).
///
/// <para>Carried apart from <see cref="TalroVia.Domain.Security.User"/> so that
/// representations of a user do not reach a UI model that could hold or log this
/// material.</para>
///
/// <para>The verifier is one blob so the algorithm, parameters and salt cannot drift
/// apart.</para>
/// </summary>
public sealed record StoredCredential
{
    public required Guid UserUid { get; init; }

    public required CredentialMethod Method { get; init; }

    /// <summary>
    /// Algorithm, parameters and salt travel inside this one verifier value.
    /// </summary>
    public required CredentialVerifier Verifier { get; init; }

    public bool MustChange { get; init; }

    public DateTimeOffset? ExpiresAtEffectiveUtc { get; init; }

    /// <summary>
    /// Starts at 1 for a newly built credential unless set otherwise.
    /// </summary>
    public long Version { get; init; } = 1;

    /// <returns>
    /// The pepper that stretched <see cref="Verifier"/> (¬ß4.12.8).
    ///
    /// <para>A handle into the server's pepper archive rather than the pepper itself:
    /// naming a pepper is not disclosing one. Empty means the current pepper.</para>
    /// </returns>
    public ReadOnlyMemory<byte> PepperId { get; init; }

    /// <returns>
    /// When the credential's material became current, in effective time (¬ß6.5).
    /// Null where it has not been set.
    /// </returns>
    public DateTimeOffset? SetAtEffectiveUtc { get; init; }
}
