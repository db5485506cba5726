using TalroVia.Application.Numbering;
using TalroVia.Core.Numbering;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Gives application code numbering-counter access without handing it a live SQLite
/// connection. It also answers the numbering screens' read of a series' saved counter
/// (<see cref="INumberingCounterQuery"/>): null where none is saved yet.
/// </summary>
public sealed class SqliteNumberingCounterAccess : INumberingCounterStore, INumberingCounterQuery
{
    private readonly DatastoreWriter _writer;
    private readonly int _deviceOrdinal;

    public SqliteNumberingCounterAccess(DatastoreWriter writer, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _writer = writer;
        _deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    public NumberingCounter? Read(NumberingSeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A fresh store per call wraps whichever connection the writer lends, so no connection
        // outlives the delegate.
        return _writer.Read(connection =>
            new SqliteNumberingCounterStore(connection, _deviceOrdinal).Read(key));
    }

    /// <inheritdoc />
    public void Write(NumberingCounter counter)
    {
        ArgumentNullException.ThrowIfNull(counter);
        // Blocks until the queued write completes, so a caller reading straight after sees the new
        // counter.
        _writer.Submit(connection =>
            new SqliteNumberingCounterStore(connection, _deviceOrdinal).Write(counter))
            .GetAwaiter().GetResult();
    }
}
