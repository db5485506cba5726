using System.Net.Sockets;
using System.Runtime.InteropServices;
using TalroVia.Application.Printing;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// What the machine's radio reported on one look: whether it is on at all and the devices it
/// has already bonded with.
/// </summary>
/// <param name="RadioOn">False when the machine has no radio, or it is switched off.</param>
/// <param name="Paired">The pairings found.</param>
public readonly record struct BluetoothSurvey(bool RadioOn, IReadOnlyList<PairedBluetoothDevice> Paired)
{
    /// <summary>A machine with no working radio - an empty survey.</summary>
    public static BluetoothSurvey Off => new(RadioOn: false, Paired: []);
}

/// <summary>
/// The outcome of one attempt to reach a printer's bytes by Bluetooth: the open channel, or the
/// socket error that turned the pairing down.
/// </summary>
/// <param name="Channel">The open channel, or <see langword="null"/> when it never came up.</param>
/// <param name="Error">The reason it was turned down - <see cref="SocketError.Success"/> on an open channel.</param>
public readonly record struct BluetoothConnect(IPrinterChannel? Channel, SocketError Error);

/// <summary>
/// Windows's bonded-device register, read through the native API.
/// </summary>
public sealed class WindowsBluetoothDirectory : IBluetoothDirectory
{
    /// <summary>
    /// The socket error an RFCOMM service lookup answers when the bonded device publishes no
    /// serial-port service.
    /// </summary>
    public const SocketError ServiceNotFound = (SocketError)10108;

    /// <summary>Looks at the bonded-device register.</summary>
    public BluetoothSurvey Survey()
    {
        if (!OperatingSystem.IsWindows()) return BluetoothSurvey.Off;
        try
        {
            if (!BluetoothInterop.RadioOn()) return BluetoothSurvey.Off;
            // Devices remembered but not paired are left out.
            return new BluetoothSurvey(
                RadioOn: true,
                Paired: [.. BluetoothInterop.Remembered()
                    .Where(static device => device.Paired)
                    .Select(device => new PairedBluetoothDevice(
                        new BluetoothPrinterAddress(device.Address, device.Name),
                        device.ClassOfDevice))]);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // Any fault reading the register, other than running out of memory, reads as no radio
            // rather than reaching the caller.
            Faults.ReportOnce(fault, "BluetoothDevices.Survey");
            return BluetoothSurvey.Off;
        }
    }

    /// <summary>
    /// Opens an RFCOMM channel to a paired printer, trying its serial-port service first and
    /// channel 1 when that attempt is turned down with <see cref="SocketError.AddressNotAvailable"/>
    /// or <see cref="ServiceNotFound"/>; every other answer is returned as it is.
    /// <paramref name="cancellationToken"/> bounds the wait on each attempt.
    /// </summary>
    public static async Task<BluetoothConnect> ConnectAsync(ulong address, CancellationToken cancellationToken)
    {
        var attempt = await AttemptAsync(
                new BluetoothEndPoint(address, BluetoothEndPoint.SerialPort, 0), cancellationToken)
            .ConfigureAwait(false);
        // Only these two refusals fall through to channel 1; success and every other error return
        // from the first attempt.
        if (attempt.Error is not (SocketError.AddressNotAvailable or ServiceNotFound))
            return attempt;
        // The second attempt uses an empty service id and names channel 1 directly.
        return await AttemptAsync(
                new BluetoothEndPoint(address, Guid.Empty, 1), cancellationToken)
            .ConfigureAwait(false);
    }

    // The connect is synchronous and cannot be interrupted once started, so it runs on the pool:
    // the caller's token only abandons the wait, closing the socket and observing any later fault.
    private static async Task<BluetoothConnect> AttemptAsync(BluetoothEndPoint endPoint, CancellationToken cancellationToken)
    {
        Socket socket;
        // RFCOMM shares its protocol number (3) with ProtocolType.Ggp.
        try { socket = new Socket(BluetoothEndPoint.Family, SocketType.Stream, ProtocolType.Ggp); }
        catch (SocketException fault) { return new BluetoothConnect(null, fault.SocketErrorCode); }
        // The connect is started with no token, so it always begins; cancellation can only stop
        // the wait below, never the connect itself.
        var connecting = Task.Run(() => socket.Connect(endPoint), CancellationToken.None);
        try
        {
            await connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
            // From here the channel owns the socket and closes it on dispose.
            return new BluetoothConnect(new SocketChannel(socket), SocketError.Success);
        }
        catch (OperationCanceledException)
        {
            socket.Dispose();
            // Disposing the socket makes the abandoned connect fault later; reading its Exception
            // keeps that fault from surfacing as an unobserved task exception.
            _ = connecting.ContinueWith(static abandoned => _ = abandoned.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Cancellation reaches the caller as an exception, never as a BluetoothConnect.
            throw;
        }
        catch (SocketException fault)
        {
            // On failure the socket is released here, so a returned error never holds a socket.
            socket.Dispose();
            return new BluetoothConnect(null, fault.SocketErrorCode);
        }
    }

    /// <summary>
    /// An open RFCOMM stream: both directions carry raw printer bytes. Closing releases the
    /// write side first and then lets <see cref="Socket.Close(int)"/> cap whatever is still
    /// undelivered at <see cref="LingerSeconds"/>.
    /// </summary>
    private sealed class SocketChannel(Socket socket) : IPrinterChannel
    {
        // The cap, in seconds, on delivering what is still unsent when the channel closes.
        private const int LingerSeconds = 2;
        private readonly Socket socket = socket;

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
        {
            // A send may take fewer bytes than offered, so the sent count is sliced off and the
            // rest sent again: 100 bytes with 60 sent leaves 40 for the next send. Empty input
            // sends nothing.
            while (!bytes.IsEmpty)
                bytes = bytes[await socket.SendAsync(bytes, SocketFlags.None, cancellationToken).ConfigureAwait(false)..];
        }

        /// <summary>
        /// As with Socket.ReceiveAsync, a result of zero means the printer closed its side.
        /// </summary>
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken);

        public ValueTask DisposeAsync()
        {
            // A brief best effort to let what is already out reach the printer, then a bounded stop.
            try { socket.Shutdown(SocketShutdown.Send); }
            catch (SocketException) { }
            // Close runs even when the shutdown failed, so the socket is always released.
            socket.Close(LingerSeconds);
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>One device the registry remembers, stripped to what printer discovery needs.</summary>
/// <param name="Address">The Bluetooth address the registry names the device by.</param>
/// <param name="ClassOfDevice">The device's declared class of device.</param>
/// <param name="Name">The device's name as the registry reports it, or <see cref="string.Empty"/> when it withholds one.</param>
/// <param name="Paired">True when the registry remembers the device as paired.</param>
internal readonly record struct ReportedBluetoothDevice(ulong Address, uint ClassOfDevice, string Name, bool Paired);
