using System.Net.NetworkInformation;
using System.Threading;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// <see cref="IConnectivityMonitor" /> over the operating system's network-availability broadcasts: the read is
/// <see cref="NetworkInterface.GetIsNetworkAvailable" /> at call time, the event is the system's own
/// <see cref="NetworkChange.NetworkAvailabilityChanged" /> forwarded verbatim.
/// </summary>
/// <remarks>
/// <b>Thread-safety:</b> subscribers are registered and removed under <see cref="gate" />; the broadcast itself may
/// arrive on any thread, and every subscriber receives it. Disposal is terminal and idempotent.
/// </remarks>
public sealed class NetworkChangeConnectivityMonitor : IConnectivityMonitor, IDisposable
{
    private readonly Lock gate = new();
    private EventHandler? changed;
    private bool subscribed;
    private bool disposed;

    /// <inheritdoc />
    public bool IsOnline => NetworkInterface.GetIsNetworkAvailable();

    /// <inheritdoc />
    public event EventHandler? Changed
    {
        add
        {
            using Lock.Scope scope = gate.EnterScope();
            changed += value;
            // The system event is attached only on the first subscription, and never after
            // disposal.
            if( !subscribed && !disposed )
            {
                NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                subscribed = true;
            }
        }

        remove
        {
            using Lock.Scope scope = gate.EnterScope();
            // Removing the last handler does not detach the system event; that happens only on
            // Dispose.
            changed -= value;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        using Lock.Scope scope = gate.EnterScope();
        disposed = true;
        if( subscribed )
        {
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            subscribed = false;
        }
    }

    private void OnAvailabilityChanged( object? sender, NetworkAvailabilityEventArgs e )
    {
        EventHandler? relay;
        using( Lock.Scope scope = gate.EnterScope() )
        {
            // The delegate is copied under the lock and invoked outside it, so a handler that
            // subscribes or unsubscribes cannot deadlock against the gate.
            relay = changed;
        }

        relay?.Invoke( this, EventArgs.Empty );
    }
}
