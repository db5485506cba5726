namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>
/// One byte stream to a printer, in either direction.
/// </summary>
public interface IPrinterChannel : IAsyncDisposable
{
    /// <summary>
    /// The caller keeps ownership of the memory. Cancellation is taken from the token.
    /// </summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);

    /// <summary>Reads whatever has arrived and returns the number of bytes read.</summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
