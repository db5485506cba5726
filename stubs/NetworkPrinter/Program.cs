// Stand-in for a network receipt printer: listens on 127.0.0.1:<port> and appends every byte any
// connection sends to <file>, in the order connections are accepted. Nothing is ever sent back.
// Usage: NetworkPrinter <port> <file>   (port 0 picks a free port; the bound port is printed first)
using System.Net;
using System.Net.Sockets;

if (args.Length != 2 || !int.TryParse(args[0], out var port) || port is < 0 or > 65535)
{
    Console.Error.WriteLine("usage: NetworkPrinter <port> <file>");
    return 2;
}

var file = Path.GetFullPath(args[1]);
Directory.CreateDirectory(Path.GetDirectoryName(file)!);
using var stopping = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopping.Cancel();
};

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine(FormattableString.Invariant($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, writing to {file}"));

// One connection at a time: a printer prints one job before the next, so jobs never interleave.
try
{
    while (!stopping.IsCancellationRequested)
    {
        using var client = await listener.AcceptTcpClientAsync(stopping.Token);
        await using var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
        var received = 0L;
        var buffer = new byte[8192];
        var stream = client.GetStream();
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, stopping.Token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), stopping.Token);
                received += read;
            }
        }
        catch (IOException)
        {
            // The sender dropped the connection; what arrived before that is kept.
        }

        await output.FlushAsync(CancellationToken.None);
        Console.WriteLine(FormattableString.Invariant($"job of {received} bytes from {client.Client.RemoteEndPoint}"));
    }
}
catch (OperationCanceledException)
{
    // Stopped with Ctrl+C.
}
finally
{
    listener.Stop();
}

return 0;
