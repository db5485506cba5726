using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The sub PC's side of the connection itself: finding the master PC on the
/// network, and joining it when a code is entered.
///
/// The rest of the system calls the master PC a coordinator, and inside pairing
/// the protocol says those words are not interchangeable: the coordinator holds
/// the shared key, and the peer, us, that was not the coordinator.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IMasterPcConnector
{
    /// <summary>
    /// Listens until the cancellation fires, because the list found so far is
    /// shown while looking and a client that only answered once could not say
    /// who is there now. Servers refusing to be listed is reported rather than
    /// thrown, for the reason <see cref="IPeerDiscovery.StartAsync"/> gives.
    /// </summary>
    Task<DiscoveryStartVerdict> ListenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// What listening has found so far, read while listening is still running.
    /// </summary>
    IReadOnlyList<MasterPcFound> Found();

    /// <summary>
    /// Asks a named computer directly, for when one has been found already.
    /// </summary>
    Task<ManualAddressResult> FindAtAddressAsync(string address, CancellationToken cancellationToken = default);

    /// <summary>
    /// Connects to a master PC and sets this one up from it.
    ///
    /// Against one computer this is one connection, with the code as its
    /// credential. Against two it reports AlreadyPaired rather than deciding
    /// for the operator which master PC is the right one, because they came
    /// here themselves and know which shop they are standing in.
    ///
    /// A connection sets up once from hands this computer's operator typed.
    /// Called again with no code it either says why the last attempt ended,
    /// sets up from the licence the master PC offered back, to a computer that
    /// is back within its grace, or asks for a code again. Trusting the
    /// remembered master PC quietly forever was the alternative, and it looked
    /// exactly like going on working, which is what a silent unlicensed mode
    /// always looks like.
    ///
    /// The code is in a parameter, not in <see cref="MasterPcFound"/>: once it
    /// is on that record the debugger's watch window prints it, and a master
    /// PC's address changes.
    /// </summary>
    Task<MasterPcConnectOutcome> ConnectAsync(MasterPcFound master, string? typedCode, IProgress<MasterPcConnectStage>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops listening without waiting, for when the dialogue closes while a
    /// master PC is still being asked.
    ///
    /// Synchronous, because the screen reaches it through a runtime that is
    /// already shutting down: asynchronous teardown there has no continuation,
    /// and a half-finished answer left behind would be offered to this
    /// computer's next scan as a live place. Disposing the discovery releases
    /// the ports here once there is no owner any more.
    /// </summary>
    ValueTask StopListeningAsync();
}
