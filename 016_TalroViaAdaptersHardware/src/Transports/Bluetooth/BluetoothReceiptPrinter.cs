/*
 * Delivers a queued payload or a drawer pulse to one paired Bluetooth printer and reports device
 * trouble as a PrintOutcome rather than throwing. Each attempt first surveys the radio and the
 * pairings. It then opens a new channel through the injected connect delegate, under a deadline
 * linked to the caller's token, writes the bytes and disposes the channel. Only cancellation by
 * the caller, and exceptions other than IO or socket errors, escape. A lapsed deadline, a connect
 * with no channel and an IO or socket error each map to a failure reason.
 */
using System.Globalization;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports.Bluetooth;

/// <summary>
/// Sends raw bytes to a paired Bluetooth receipt printer over RFCOMM, a fresh channel each
/// attempt, telling apart a radio that is off, a printer no longer paired and one out of reach.
/// </summary>
public sealed class BluetoothReceiptPrinter : IReceiptPrinter
{
    private readonly BluetoothPrinterAddress address;
    private readonly PrinterProfile profile;
    private readonly IBluetoothDirectory directory;
    private readonly Func<ulong, CancellationToken, Task<BluetoothConnect>> connect;

    public BluetoothReceiptPrinter(string name, BluetoothPrinterAddress address, PrinterProfile profile, IBluetoothDirectory directory,
        Func<ulong, CancellationToken, Task<BluetoothConnect>> connect)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(connect);
        Name = name;
        this.address = address;
        this.profile = profile;
        this.directory = directory;
        this.connect = connect;
    }

    public string Name { get; }

    public PrintTargetKind Target => PrintTargetKind.EscPosBluetooth;

    public Task<PrintOutcome> SendAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        AttemptAsync(payload, timeout, cancellationToken);

    /// <summary>
    /// With no drawer on the profile, this fails at once as a device fault, without surveying or
    /// connecting.
    /// </summary>
    public Task<PrintOutcome> KickDrawerAsync(TimeSpan timeout, CancellationToken cancellationToken = default) =>
        profile.DrawerAttached
            ? AttemptAsync(EscPosRenderer.DrawerKick(profile.DrawerKickPulseMilliseconds), timeout, cancellationToken)
            : Task.FromResult(PrintOutcome.Failed(PrintFailureReason.DeviceFault, "No drawer is wired to this printer's kick port."));

    private async Task<PrintOutcome> AttemptAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The survey is taken again on every attempt, so switching the radio on or pairing again
        // takes effect on the next try.
        var survey = directory.Survey();
        if (!survey.RadioOn)
        {
            return PrintOutcome.Failed(PrintFailureReason.BluetoothOff, "Bluetooth is off on this computer.");
        }

        // Pairing is matched on the numeric address alone, so a bonded device that reports a
        // different name still counts.
        if (!survey.Paired.Any(device => device.Address.Address == address.Address))
        {
            return PrintOutcome.Failed(PrintFailureReason.BluetoothNotPaired,
                string.Create(CultureInfo.InvariantCulture, $"{address.AddressText} is no longer paired with this computer."));
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on either the caller's cancellation or the timeout, and both the
        // connect and the write observe it.
        deadline.CancelAfter(timeout);
        try
        {
            var connected = await connect(address.Address, deadline.Token).ConfigureAwait(false);
            // A connect that comes back without a channel counts as out of reach, and its error
            // text goes into the message.
            if (connected.Channel is not { } channel)
            {
                return PrintOutcome.Failed(PrintFailureReason.BluetoothNotReached,
                    string.Create(CultureInfo.InvariantCulture, $"{address.AddressText} did not answer ({connected.Error})."));
            }

            await using (channel.ConfigureAwait(false))
            {
                await channel.WriteAsync(payload, deadline.Token).ConfigureAwait(false);
            }

            return PrintOutcome.Success;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation asked for by the caller is rethrown unchanged rather than turned into
            // an outcome.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation can only come from the deadline, so it is reported as a
            // timeout. For example, a 5 s timeout reads "within 5000 ms".
            return PrintOutcome.Failed(PrintFailureReason.TimedOut,
                string.Create(CultureInfo.InvariantCulture, $"{address.AddressText} did not take the job within {timeout.TotalMilliseconds:F0} ms."));
        }
        catch (Exception fault) when (fault is IOException or System.Net.Sockets.SocketException)
        {
            // IO and socket failures from the connect or the write read as unreachable.
            return PrintOutcome.Failed(PrintFailureReason.BluetoothNotReached, fault.Message);
        }
    }
}
