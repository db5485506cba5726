/*
 * Serves the idempotency table through one DatastoreWriter by mapping each IOperationStore call
 * onto the static SqliteOperationStore helpers with the connection the writer supplies. Writes are
 * submitted and waited on synchronously, and reads go through Read.
 */
namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;

/// <summary>
/// The idempotency table served by the single <see cref="DatastoreWriter"/>.
/// </summary>
public sealed class WriterOperationStore : IOperationStore
{
    private readonly DatastoreWriter writer;

    public WriterOperationStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public void RecordOpen(OpenOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Submit takes a job that returns a value, so this write returns a placeholder true, which
        // is discarded after the call blocks until the write completes.
        writer.Submit(connection =>
        {
            SqliteOperationStore.RecordOpen(connection, operation);
            return true;
        }).GetAwaiter().GetResult();
    }

    public OperationRecord? Read(OperationKey key) =>
        writer.Read(connection => SqliteOperationStore.Read(connection, key));

    public void RecordResolution(ResolvedOperation resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        writer.Submit(connection =>
        {
            SqliteOperationStore.RecordResolution(connection, resolution);
            return true;
        }).GetAwaiter().GetResult();
    }
}
