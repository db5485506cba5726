using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Security;
namespace TalroVia.Application.Security;

/// <summary>
/// The peppers the server knows, indexed by their identifier (¬ß4.12.8).
///
/// <para>A stored verifier remembers which pepper produced it. <see cref="For"/> answers
/// the only question sign-in has ‚Äî <b>whose pepper produced this verifier?</b> ‚Äî by
/// identifier rather than by assuming the verifier is the server's own. That is what lets a
/// verifier made on another phone survive this phone's rotation.</para>
///
/// <para>The server's own pepper is always first, so <see cref="All"/> never has to reshape
/// the archive to keep every verifier the server ever made matchable.</para>
/// </summary>
public sealed class CredentialPeppers
{
    private readonly IReceivedPepperStore? received;

    /// <param name="received">
    /// The archive of peppers rotated away from, in rotation order. Omitted, the server
    /// knows only its own.
    /// </param>
    public CredentialPeppers(DevicePepper own, IReceivedPepperStore? received = null)
    {
        System.ArgumentNullException.ThrowIfNull(own);
        Own = own;
        this.received = received;
    }

    public DevicePepper Own { get; }

    /// <returns>
    /// The held pepper that produced <paramref name="credential"/>'s verifier, or
    /// <c>null</c> when the server does not know it ‚Äî which leaves sign-in no way to check
    /// the secret (¬ß4.12.8).
    /// </returns>
    public DevicePepper? For(StoredCredential credential)
    {
        System.ArgumentNullException.ThrowIfNull(credential);
        var named = credential.PepperId.Span;
        // An empty identifier means the current pepper, so credentials stored before identifiers
        // were recorded still match the server's own pepper.
        if (named.IsEmpty || Own.IsNamedBy(named)) return Own;
        // Without an archive only the own pepper is known, so any other named pepper leaves the
        // credential unverifiable.
        if (received is null) return null;
        // The archive is read again on every lookup, so a pepper archived since construction is
        // found without rebuilding this object.
        foreach (var pepper in received.Read())
        {
            if (pepper.IsNamedBy(named)) return pepper;
        }
        return null;
    }

    /// <returns>
    /// The peppers the server still holds, the server's own first. Built fresh on each
    /// call from the archive.
    /// </returns>
    public IReadOnlyList<DevicePepper> All()
    {
        // Without an archive the answer is the own pepper alone.
        if (received is null) return [Own];

        var all = new List<DevicePepper> { Own };
        foreach (var pepper in received.Read())
        {
            // An archived pepper sharing an identifier with one already held is skipped, so the
            // own pepper wins over an archived copy and each identifier appears once.
            if (!all.Any(held => held.IsNamedBy(pepper.Identifier))) all.Add(pepper);
        }
        return all;
    }
}
