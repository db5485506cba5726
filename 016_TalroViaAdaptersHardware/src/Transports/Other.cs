/*
 * Implements two receipt printers behind one interface. The network printer opens a fresh TCP
 * connection for each job or drawer kick and writes the bytes unchanged. The file fallback writes
 * the payload to a .pdf file in a folder. Each operation links the caller's token with a timeout.
 * Expiry of that timeout, and socket or file errors, become a failed PrintOutcome, while
 * cancellation by the caller is rethrown.
 */
using System;

namespace TalroVia.Adapters.Hardware.Transports;

public sealed class NetworkReceiptPrinter : TalroVia.Application.Printing.IReceiptPrinter
{
    public const int DefaultPort = 9100;

    private readonly string host;
    private readonly int port;
    private readonly TalroVia.Application.Printing.PrinterProfile profile;

    public NetworkReceiptPrinter(
        string name,
        string host,
        int port,
        TalroVia.Application.Printing.PrinterProfile profile)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(name);
        System.ArgumentException.ThrowIfNullOrEmpty(host);
        System.ArgumentNullException.ThrowIfNull(profile);

        Name = name;
        this.host = host;
        this.port = port;
        this.profile = profile;
    }

    public string Name { get; }

    public TalroVia.Application.Printing.PrintTargetKind Target =>
        TalroVia.Application.Printing.PrintTargetKind.EscPosNetwork;

    public async System.Threading.Tasks.Task<TalroVia.Application.Printing.PrintOutcome> SendAsync(
        System.ReadOnlyMemory<byte> payload,
        System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The payload is sent exactly as given; any rendering into printer bytes has to happen
        // before this call.
        return await AttemptAsync(payload, timeout, cancellationToken).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task<TalroVia.Application.Printing.PrintOutcome> KickDrawerAsync(
        System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Returns DeviceFault without opening a connection when the profile has no drawer
        // attached.
        if (!profile.DrawerAttached)
        {
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.DeviceFault,
                "No drawer is wired to this printer's kick port.");
        }

        // The pulse length comes from the profile, so every kick through this printer uses the
        // same configured duration.
        var pulse = TalroVia.Adapters.Hardware.EscPos.EscPosRenderer.DrawerKick(
            profile.DrawerKickPulseMilliseconds);

        return await AttemptAsync(pulse, timeout, cancellationToken).ConfigureAwait(false);
    }

    private async System.Threading.Tasks.Task<TalroVia.Application.Printing.PrintOutcome> AttemptAsync(
        System.ReadOnlyMemory<byte> payload,
        System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken)
    {
        // The linked source fires when either the caller cancels or the timeout elapses. It covers
        // connect and send together, so a 3 s timeout is the whole budget and not 3 s per step.
        using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(timeout);

        using var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp);

        // Turning off Nagle batching lets small writes such as a drawer pulse leave at once
        // instead of waiting to be coalesced.
        socket.NoDelay = true;

        try
        {
            await socket.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            await socket.SendAsync(payload, System.Net.Sockets.SocketFlags.None, deadline.Token).ConfigureAwait(false);

            // Closing the send direction tells the printer the job is complete before the socket
            // is disposed.
            socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            return TalroVia.Application.Printing.PrintOutcome.Success;
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter rethrows only when the caller's own token fired, so the next handler sees
            // only deadline expiry.
            throw;
        }
        catch (System.OperationCanceledException)
        {
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.TimedOut,
                Detail("the printer did not respond within", timeout));
        }
        catch (System.Net.Sockets.SocketException fault)
        {
            // The failure reason is derived from the socket error code, not the exception message;
            // the message is kept only as detail text.
            var reason = SocketFaultClassifier.Classify(fault.SocketErrorCode);
            return TalroVia.Application.Printing.PrintOutcome.Failed(reason, fault.Message);
        }
        catch (System.ObjectDisposedException fault)
        {
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.Unreachable,
                fault.Message);
        }
    }

    /// <summary>
    /// Invariant formatting keeps the number free of culture-specific separators, and F0 rounds to
    /// whole milliseconds, so 2500.4 ms prints as 2500.
    /// </summary>
    private string Detail(string what, System.TimeSpan timeout) =>
        System.FormattableString.Invariant(
            $"{host}:{port} {what} {timeout.TotalMilliseconds:F0} ms.");
}

public sealed class PdfFileReceiptPrinter : TalroVia.Application.Printing.IReceiptPrinter
{
    private readonly string folder;

    public PdfFileReceiptPrinter(string name, string folder)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(name);
        System.ArgumentException.ThrowIfNullOrEmpty(folder);

        Name = name;
        this.folder = folder;
    }

    public string Name { get; }

    public TalroVia.Application.Printing.PrintTargetKind Target =>
        TalroVia.Application.Printing.PrintTargetKind.PdfFile;

    /// <summary>
    /// Every send with the same stem writes to the same path, and WriteAllBytesAsync overwrites any
    /// existing file there.
    /// </summary>
    public string FileStem { get; set; } = "receipt";

    public async System.Threading.Tasks.Task<TalroVia.Application.Printing.PrintOutcome> SendAsync(
        System.ReadOnlyMemory<byte> payload,
        System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken = default)
    {
        using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(timeout);

        try
        {
            // This does nothing when the folder already exists; a failure here is caught below
            // like a write failure.
            System.IO.Directory.CreateDirectory(folder);

            var target = System.IO.Path.Combine(folder, Sanitise(FileStem) + ".pdf");

            // The deadline token limits only the write, so the timeout runs from this call, not
            // from when the receipt was produced.
            await System.IO.File.WriteAllBytesAsync(target, payload, deadline.Token).ConfigureAwait(false);
            return TalroVia.Application.Printing.PrintOutcome.Success;
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (System.OperationCanceledException)
        {
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.TimedOut,
                System.FormattableString.Invariant(
                    $"Writing to '{folder}' did not finish within {timeout.TotalMilliseconds:F0} ms."));
        }
        catch (System.IO.IOException fault)
        {
            // IOException and access denial both map to FallbackWriteFailed, so callers cannot
            // tell these two causes apart by reason alone.
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.FallbackWriteFailed,
                fault.Message);
        }
        catch (System.UnauthorizedAccessException fault)
        {
            return TalroVia.Application.Printing.PrintOutcome.Failed(
                TalroVia.Application.Printing.PrintFailureReason.FallbackWriteFailed,
                fault.Message);
        }
    }

    public System.Threading.Tasks.Task<TalroVia.Application.Printing.PrintOutcome> KickDrawerAsync(
        System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // This printer always fails a kick, synchronously, because a file target has no drawer.
        return System.Threading.Tasks.Task.FromResult(TalroVia.Application.Printing.PrintOutcome.Failed(
            TalroVia.Application.Printing.PrintFailureReason.DeviceFault,
            "The PDF fallback has no drawer."));
    }

    private static string Sanitise(string stem)
    {
        // Each character the platform rejects in file names becomes '_'. On Windows, "order:12"
        // becomes "order_12". An empty stem yields an empty name, so the file is just ".pdf".
        Span<char> buffer = stackalloc char[stem.Length];

        for (var i = 0; i < stem.Length; i++)
        {
            buffer[i] = System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), stem[i]) >= 0
                ? '_'
                : stem[i];
        }

        return new string(buffer);
    }
}
