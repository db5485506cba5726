using System.Threading;
using TalroVia.Application.Licensing;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Wraps another <see cref="ISystemBrowser" /> and remembers the address last handed to it, as the pending sign-in
/// link.
/// </summary>
/// <remarks>
/// <b>Why this wrapper:</b> <see cref="GoogleSignIn" /> builds the consent address itself and discards it; a second
/// component constructing the same consent address would have to produce it <i>identically</i> (the same escaping,
/// the same parameter order). Recording the one address the consent path itself hands over is the only construction
/// with no second opinion about what it built.
/// </remarks>
public sealed class SignInLinkRecordingBrowser( ISystemBrowser inner ) : ISystemBrowser, IPendingSignInLink
{
    private readonly ISystemBrowser inner = inner ?? throw new ArgumentNullException( nameof( inner ) );

    /// <summary>One slot read by another thread while the window's thread stores a consent address.</summary>
    private Uri? current;

    /// <inheritdoc />
    public Uri? Current => Volatile.Read( ref current );

    /// <inheritdoc />
    public bool TryOpen( Uri authorisationUri )
    {
        ArgumentNullException.ThrowIfNull( authorisationUri );
        // The address is recorded before the inner browser is tried, so it stays available even
        // when the browser will not open. This is the case a composition that keeps waiting relies
        // on.
        Volatile.Write( ref current, authorisationUri );
        return inner.TryOpen( authorisationUri );
    }

    /// <inheritdoc />
    public void Forget() => Volatile.Write( ref current, null );
}
