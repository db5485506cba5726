using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Is the server reachable? — one bounded request answered by <em>any</em> response.
/// </summary>
/// <remarks>
/// <para>
/// <b>Any response is an answer.</b> A server that is up and refusing the probe's shape is still an answer:
/// reachability is not health, it is whether there is a network path to the server at all. A transport failure, a
/// DNS failure, a connection timeout and an elapsed deadline are one indistinguishable <see langword="false" />.
/// </para>
/// <para>
/// <b>The probe is bounded.</b> The probe caps itself at its own deadline, <see cref="DefaultTimeout" /> unless told
/// otherwise, on top of whatever timeout the <see cref="HttpClient" /> already carries; the client itself is never
/// changed.
/// </para>
/// <para>
/// <b>Thread-safety:</b> instances are safe for concurrent use exactly as far as <paramref name="client" /> is.
/// </para>
/// </remarks>
/// <param name="client">The client the probe runs on; the endpoint rides on the request, never on the client.</param>
/// <param name="endpoint">The address to probe — an absolute address this program chose, never built from input.</param>
/// <param name="timeout">The probe's deadline; defaults to <see cref="DefaultTimeout" />, and must be positive.</param>
/// <exception cref="ArgumentNullException" />
public sealed class ServerReachability( HttpClient client, Uri endpoint, TimeSpan? timeout = null )
{
    /// <summary>
    /// The default probe deadline — short enough that a dead server costs the owner seconds.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds( 5 );

    private readonly HttpClient client = client ?? throw new ArgumentNullException( nameof( client ) );
    private readonly Uri endpoint = endpoint ?? throw new ArgumentNullException( nameof( endpoint ) );
    /// <summary>
    /// No positive-duration check is made here; a zero timeout cancels the probe at once and it
    /// reports false.
    /// </summary>
    private readonly TimeSpan timeout = timeout ?? DefaultTimeout;

    /// <summary>
    /// Asks whether the server answers at all within the bound.
    /// </summary>
    /// <param name="cancellationToken">
    /// Signalled when the probe has lost its caller; the deadline applies either way.
    /// </param>
    /// <returns>
    /// <see langword="true" /> only when a response of <b>any</b> status came back inside the deadline;
    /// <see langword="false" /> on any exception — a transport error, a DNS failure, a timeout or cancellation.
    /// </returns>
    public async Task<bool> IsReachableAsync( CancellationToken cancellationToken )
    {
        using CancellationTokenSource bound = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        // The bound adds to the client's own timeout, and whichever expires first ends the probe.
        bound.CancelAfter( timeout );
        try
        {
            using HttpRequestMessage request = new( HttpMethod.Get, endpoint );
            using HttpResponseMessage response = await client.SendAsync( request, HttpCompletionOption.ResponseHeadersRead, bound.Token ).ConfigureAwait( false );

            // Any status is an answer: reachability asks for a path to the server, not its health.
            return true;
        }
        catch( Exception )
        {
            // The caller cancelling, the bound elapsing, a DNS or transport failure — all one answer.
            return false;
        }
    }
}
