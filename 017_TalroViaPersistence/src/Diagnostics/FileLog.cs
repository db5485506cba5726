using System.IO;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Persistence.Diagnostics;

/// <summary>
/// The program's <see cref="ILog"/>: each record at or above the minimum level becomes one line in
/// the <see cref="LogFile"/>, formatted by <see cref="LogRecordFormatter"/> with a per-log sequence,
/// both clocks and the device ordinal. A log that cannot be written never fails its caller.
/// </summary>
public sealed class FileLog : ILog, IDisposable
{
    private readonly LogFile file;
    private readonly IClock clock;
    private readonly int deviceOrdinal;
    private readonly LogLevel minimum;
    private readonly Func<long> nextSequence;
    private bool disposed;

    /// <summary>A log writing <paramref name="file"/> from <paramref name="minimum"/> upwards.</summary>
    public FileLog(LogFile file, IClock clock, int deviceOrdinal, LogLevel minimum)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(clock);
        this.file = file;
        this.clock = clock;
        this.deviceOrdinal = deviceOrdinal;
        this.minimum = minimum;
        long sequence = 0;
        nextSequence = () => Interlocked.Increment(ref sequence);
    }

    private FileLog(FileLog parent, CorrelationId correlation)
    {
        file = parent.file;
        clock = parent.clock;
        deviceOrdinal = parent.deviceOrdinal;
        minimum = parent.minimum;
        nextSequence = parent.nextSequence;
        Correlation = correlation;
    }

    /// <inheritdoc />
    public CorrelationId Correlation { get; }

    /// <inheritdoc />
    public bool IsEnabled(LogLevel level) => !disposed && level >= minimum;

    /// <inheritdoc />
    public ILog Correlate(CorrelationId correlation) => new FileLog(this, correlation);

    /// <inheritdoc />
    public void Write(LogLevel level, string area, string name, params ReadOnlySpan<LogField> fields)
    {
        if (!IsEnabled(level))
        {
            return;
        }

        var record = new LogRecord(
            nextSequence(),
            clock.Monotonic.Session,
            clock.Effective,
            clock.SystemUtc,
            level,
            Correlation,
            deviceOrdinal,
            area ?? string.Empty,
            name ?? string.Empty,
            fields.ToArray());
        try
        {
            file.Append(LogRecordFormatter.Format(record));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // The log is a witness, not a participant: a full disk or a locked file loses the line.
        }
    }

    /// <summary>Stops writing; later records are dropped.</summary>
    public void Dispose() => disposed = true;
}
