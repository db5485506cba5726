/*
 * Delivers bytes to one USB receipt printer. On each attempt it looks the printer up again among
 * the attached devices and opens a raw channel through the injected open delegate. Before a
 * receipt it checks the printer's status, then writes under a deadline linked to the caller's
 * token. Device trouble comes back as a PrintOutcome. Only the caller's cancellation, and
 * exceptions other than IO or access errors, escape. Classify turns the error behind a failed open
 * or write into a reason: the device is missing, in use by another program, or held by Windows.
 */
using System.Globalization;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports.Usb;

/// <summary>
/// Sends raw bytes straight to a USB receipt printer, found again among the attached devices on
/// every attempt (by model, serial and port, as <see cref="UsbPrinterResolver"/> decides), with
/// failures reported as outcomes rather than exceptions.
/// </summary>
public sealed class UsbDirectReceiptPrinter : IReceiptPrinter
{
    private readonly UsbPrinterAddress address;
    private readonly PrinterProfile profile;
    private readonly IUsbPrinterEnumerator usb;
    private readonly Func<AttachedUsbPrinter, IPrinterChannel> open;

    public UsbDirectReceiptPrinter(string name, UsbPrinterAddress address, PrinterProfile profile, IUsbPrinterEnumerator usb,
        Func<AttachedUsbPrinter, IPrinterChannel> open)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(usb);
        ArgumentNullException.ThrowIfNull(open);
        Name = name;
        this.address = address;
        this.profile = profile;
        this.usb = usb;
        this.open = open;
    }

    public string Name { get; }

    public PrintTargetKind Target => PrintTargetKind.EscPosUsb;

    public Task<PrintOutcome> SendAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        AttemptAsync(payload, timeout, cancellationToken);

    public Task<PrintOutcome> KickDrawerAsync(TimeSpan timeout, CancellationToken cancellationToken = default) =>
        profile.DrawerAttached
            ? AttemptAsync(EscPosRenderer.DrawerKick(profile.DrawerKickPulseMilliseconds), timeout, cancellationToken)
            : Task.FromResult(PrintOutcome.Failed(PrintFailureReason.DeviceFault, "No drawer is wired to this printer's kick port."));

    private async Task<PrintOutcome> AttemptAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The resolver gets the live device list and a way to read each device's address. Any
        // resolution other than NotConnected or Ambiguous falls through with a device to open.
        var match = UsbPrinterResolver.Resolve(address, usb.Attached(), device => device.Address);
        switch (match.Resolution)
        {
            case UsbPrinterResolution.NotConnected:
                return PrintOutcome.Failed(PrintFailureReason.Unreachable,
                    string.Create(CultureInfo.InvariantCulture, $"No {address.ProductName} ({address.VendorId:X4}:{address.ProductId:X4}) is plugged in."));
            case UsbPrinterResolution.Ambiguous:
                return PrintOutcome.Failed(PrintFailureReason.AmbiguousPrinter,
                    string.Create(CultureInfo.InvariantCulture, $"More than one {address.ProductName} is plugged in and none is the configured one."));
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline starts before the open, but the open takes no token, so in practice it
        // bounds the status read and the write.
        deadline.CancelAfter(timeout);
        IPrinterChannel channel;
        try
        {
            // A failed open returns before any channel exists, so nothing needs disposing on that
            // path.
            channel = open(match.Device);
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            // UnauthorizedAccessException reads as held by Windows. For an IOException, Classify
            // masks HResult to its low 16 bits to get the Win32 code, so an HResult of 0x80070005
            // is compared as 5.
            return PrintOutcome.Failed(Classify(fault), fault.Message);
        }

        // The channel is disposed on every path below, including the early fault return and a
        // rethrown cancellation.
        await using (channel.ConfigureAwait(false))
        {
            try
            {
                // A printer that says it is out of paper or open is not sent a receipt it would lose;
                // a drawer pulse still goes, since paper has nothing to do with the drawer.
                if (!EscPosStatus.IsDrawerKickOnly(payload.Span)
                    && await EscPosStatus.ReadBlockingFaultAsync(channel, deadline.Token).ConfigureAwait(false) is { } fault)
                {
                    // The outcome from the status read is returned as it is, and the receipt is
                    // not written.
                    return fault;
                }

                await channel.WriteAsync(payload, deadline.Token).ConfigureAwait(false);
                return PrintOutcome.Success;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation by the caller is rethrown rather than reported.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation here comes from the deadline, during either the status
                // read or the write.
                return PrintOutcome.Failed(PrintFailureReason.TimedOut,
                    string.Create(CultureInfo.InvariantCulture, $"The printer did not take the job within {timeout.TotalMilliseconds:F0} ms."));
            }
            catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
            {
                // Write failures map the same way as a failed open.
                return PrintOutcome.Failed(Classify(fault), fault.Message);
            }
        }
    }

    // The Win32 error behind a failed open or write names who has the printer.
    private static PrintFailureReason Classify(Exception fault) => fault is UnauthorizedAccessException
        ? PrintFailureReason.HeldByWindows
        : (fault.HResult & 0xFFFF) switch
        {
            Win32Errors.SharingViolation => PrintFailureReason.InUseByAnotherProgram,
            Win32Errors.AccessDenied => PrintFailureReason.HeldByWindows,
            Win32Errors.FileNotFound or Win32Errors.PathNotFound or Win32Errors.DeviceNotConnected => PrintFailureReason.Unreachable,
            _ => PrintFailureReason.DeviceFault,
        };
}
