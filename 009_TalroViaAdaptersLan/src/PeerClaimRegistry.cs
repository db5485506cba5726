using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// Held-order claims asked of another branch over the LAN: each ask opens a fresh connection, asks its one question,
/// and disposes the connection again.
/// </summary>
/// <param name="connect">Open a fresh, ALREADY-TRUST-JUDGED connection to whoever owns this ask; a null means none is reachable.</param>
public sealed class PeerClaimRegistry(Func<CancellationToken, Task<PeerConnection?>> connect) : IClaimRegistry
{
    public ClaimOutcome Claim(ClaimRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The seam is synchronous: the ask has to finish in-call.
        return AskAsync(request, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// There is no release conversation over the network; this always answers false.
    /// </summary>
    public bool Release(Guid heldOrderUid, int deviceOrdinal) => false;

    private async Task<ClaimOutcome> AskAsync(ClaimRequest request, CancellationToken cancellationToken)
    {
        PeerConnection? connection = null;
        try
        {
            connection = await connect(cancellationToken).ConfigureAwait(false);
            return connection is null
                ? new ClaimOutcome(ClaimVerdict.CoordinatorUnreachable, null, null, 0, 0)
                : await ReplicationExchange.ClaimHeldOrderAsync(connection, request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or OperationCanceledException
            or InvalidOperationException)
        {
            // Reported once per site so a down peer does not flood diagnostics on every ask.
            Core.Diagnostics.Faults.ReportOnce(e, "PeerClaimRegistry.Ask");
            return new ClaimOutcome(ClaimVerdict.CoordinatorUnreachable, null, null, 0, 0);
        }
        finally
        {
            // Disposed on every path, including failures after connecting; a null from connect
            // means nothing was opened.
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}
