using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Receives an OAuth redirect on the IPv4 loopback interface only. It listens on a port that the
/// operating system assigns, at the <c>/callback</c> path.
/// </summary>
/// <remarks>
/// <see cref="TryStart"/> returns <c>null</c> instead of throwing when listening fails, so the caller
/// can fall back to another way of finishing the sign-in.
/// </remarks>
public sealed class LoopbackRedirectListener : IDisposable
{
    /// <summary>
    /// Upper bound on the bytes read while looking for the end of the request line. A longer line is
    /// treated as no request.
    /// </summary>
    private const int MaximumRequestLineBytes = 8192;

    private readonly TcpListener listener;
    private readonly string responsePage;

    private LoopbackRedirectListener(TcpListener listener, int port, string responsePage)
    {
        this.listener = listener;
        this.responsePage = responsePage;
        Port = port;
        RedirectUri = new Uri(string.Create(CultureInfo.InvariantCulture, $"http://127.0.0.1:{port}/callback"));
    }

    /// <summary>The OS-assigned loopback port the listener is bound to.</summary>
    public int Port { get; }

    /// <summary>The exact redirect URI to register for this listener: <c>http://127.0.0.1:&lt;port&gt;/callback</c>.</summary>
    public Uri RedirectUri { get; }

    /// <summary>
    /// Binds a loopback port chosen by the operating system and returns the listener. It returns
    /// <c>null</c> when listening fails. The browser tab shows <paramref name="pageTitle"/> and
    /// <paramref name="pageMessage"/> once the callback has been received.
    /// </summary>
    public static LoopbackRedirectListener? TryStart(string pageTitle, string pageMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pageTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(pageMessage);

        // Port 0 lets the operating system pick a free port; binding to Loopback keeps the
        // listener unreachable from other machines.
        var tcpListener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            tcpListener.Start();
        }
        catch (SocketException)
        {
            // Listening failed: the caller falls back on the null return.
            tcpListener.Dispose();
            return null;
        }

        // The real port is known only after Start, and the redirect URI is built from it.
        var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
        return new LoopbackRedirectListener(tcpListener, port, BuildPage(pageTitle, pageMessage));
    }

    /// <summary>
    /// Accepts connections until one GETs the <c>/callback</c> path carrying
    /// <paramref name="expectedState"/>. A request with the wrong path, or with a wrong or missing
    /// <c>state</c>, gets a 400 answer and is otherwise ignored. Returns <c>null</c> on cancellation or
    /// a connection failure.
    /// </summary>
    public async Task<LoopbackCallback?> WaitForCallbackAsync(
        string expectedState,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedState);

        try
        {
            // One connection is handled at a time; each client and stream is disposed before the
            // next accept.
            while (!cancellationToken.IsCancellationRequested)
            {
                using TcpClient acceptedClient = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                using NetworkStream stream = acceptedClient.GetStream();

                // Only the request line is read; headers and any body are ignored, since the
                // answer closes the connection.
                var requestLine = await ReadRequestLineAsync(stream, cancellationToken).ConfigureAwait(false);

                var callback = MatchCallback(requestLine, expectedState);
                if (callback is null)
                {
                    // A stray request, such as a browser's favicon fetch, is answered and skipped
                    // without ending the wait.
                    await RespondAsync(stream, "400 Bad Request", body: null, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The page is sent before returning, so the browser tab shows the message even
                // when the caller stops the listener at once.
                await RespondAsync(stream, "200 OK", responsePage, cancellationToken).ConfigureAwait(false);
                return callback;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled: no callback.
        }
        catch (SocketException)
        {
            // The connection failed: no callback.
        }
        catch (IOException)
        {
            // The connection failed: no callback.
        }

        return null;
    }

    public void Dispose() => listener.Dispose();

    private static LoopbackCallback? MatchCallback(string? requestLine, string expectedState)
    {
        if (requestLine is null)
        {
            return null;
        }

        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Split on spaces: for "GET /callback?code=a&state=b HTTP/1.1", parts[1] is the target
        // "/callback?code=a&state=b".
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.Ordinal))
        {
            return null;
        }

        var target = parts[1];
        var questionMark = target.IndexOf('?');
        var path = questionMark < 0 ? target : target[..questionMark];
        // A bare "/callback" with no query is refused, because it can carry no state.
        if (!string.Equals(path, "/callback", StringComparison.Ordinal) || questionMark < 0)
        {
            return null;
        }

        string? code = null;
        string? state = null;
        string? error = null;
        var query = target[(questionMark + 1)..];
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // Pairs without a name, such as "=x" or a lone "flag", are skipped.
            if (separator <= 0)
            {
                continue;
            }

            var name = pair[..separator];
            // Plus signs become spaces before unescaping, so "a+b%2B" decodes to "a b+"; decoding
            // in the other order would turn the escaped plus into a space.
            var value = Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
            // Only the last value of a repeated name is kept; unknown names are ignored.
            switch (name)
            {
                case "code":
                    code = value;
                    break;
                case "state":
                    state = value;
                    break;
                case "error":
                    error = value;
                    break;
            }
        }

        // The state is compared in constant time.
        if (!OAuthSingleUseValue.EqualsInConstantTime(expectedState, state))
        {
            return null;
        }

        // An error callback with the right state still ends the wait, so the caller sees the
        // refusal instead of waiting for a timeout.
        return new LoopbackCallback(code, error);
    }

    private static string BuildPage(string title, string message)
    {
        // Title and message are HTML-encoded, so markup in them is shown as text.
        var encodedTitle = WebUtility.HtmlEncode(title);
        var encodedMessage = WebUtility.HtmlEncode(message);
        return $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{encodedTitle}</title></head>" +
            $"<body style=\"font-family:sans-serif;padding:2rem\"><p>{encodedMessage}</p></body></html>";
    }

    /// <summary>
    /// Reads up to the first line feed and returns the request line without its line ending. Returns
    /// <c>null</c> when the peer closes first or no line ends within <see cref="MaximumRequestLineBytes"/>.
    /// </summary>
    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaximumRequestLineBytes];
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(filled, buffer.Length - filled), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // Only the newly read bytes are searched, so earlier chunks are not scanned again.
            var lineFeed = Array.IndexOf(buffer, (byte)'\n', filled, read);
            filled += read;
            if (lineFeed >= 0)
            {
                // Only bytes before the line feed are decoded; a trailing carriage return is
                // dropped, so "GET / HTTP/1.1\r\n" yields "GET / HTTP/1.1".
                return Encoding.ASCII.GetString(buffer, 0, lineFeed).TrimEnd('\r');
            }
        }

        return null;
    }

    private static async Task RespondAsync(NetworkStream stream, string status, string? body, CancellationToken cancellationToken)
    {
        // A 400 answer has an empty body and sends a Content-Length of 0.
        var bodyBytes = body is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(body);
        var header = string.Create(
            CultureInfo.InvariantCulture,
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n");

        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cancellationToken).ConfigureAwait(false);
        if (bodyBytes.Length != 0)
        {
            await stream.WriteAsync(bodyBytes, cancellationToken).ConfigureAwait(false);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The outcome of the redirect: the <c>code</c> and <c>error</c> query values, as received.
/// </summary>
/// <param name="Code">The <c>code</c> value from the redirect query, if any.</param>
/// <param name="Error">The <c>error</c> value from the redirect query, if any.</param>
public sealed record LoopbackCallback(string? Code, string? Error)
{
    /// <summary>True when a non-empty code arrived and no error did.</summary>
    public bool HasCode => !string.IsNullOrEmpty(Code) && Error == null;
}
