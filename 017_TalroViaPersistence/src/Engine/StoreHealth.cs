using System.IO;
using System.Threading;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// The register's own record of whether its datastore is healthy — one value, one home,
/// read by every surface that must refuse while the store is in trouble.
/// </summary>
/// <remarks>
/// <para>
/// <b>Classification is by result code, never by message.</b> The engine's message text is
/// not a stable contract; the primary result code is.
/// </para>
/// </remarks>
public sealed class StoreHealth
{
    // The primary result codes classified here.
    private const int SqliteBusy = 5; // SQLITE_BUSY
    private const int SqliteLocked = 6; // SQLITE_LOCKED
    private const int SqliteReadOnly = 8; // SQLITE_READONLY
    private const int SqliteIoError = 10; // SQLITE_IOERR
    private const int SqliteCorrupt = 11; // SQLITE_CORRUPT
    private const int SqliteFull = 13; // SQLITE_FULL
    private const int SqliteCantOpen = 14; // SQLITE_CANTOPEN
    private const int SqliteNotADatabase = 26; // SQLITE_NOTADB

    /// <summary><c>ERROR_DISK_FULL</c>.</summary>
    private const int Win32DiskFull = 0x70;

    /// <summary><c>ERROR_HANDLE_DISK_FULL</c>.</summary>
    private const int Win32HandleDiskFull = 0x27;

    /// <summary><c>ENOSPC</c>, the POSIX face of a full volume.</summary>
    private const int PosixNoSpace = 28;

    // Read and written with volatile semantics; each write replaces the whole value.
    private int fault;

    /// <summary>Why writes are currently refused, or <see cref="StoreFault.None"/>.</summary>
    public StoreFault Fault => (StoreFault)Volatile.Read(ref this.fault);

    /// <summary>
    /// Whether the store refuses new business: any recorded fault other than a transient
    /// <see cref="StoreFault.Busy"/>.
    /// </summary>
    public bool BlocksSelling => this.Fault is not StoreFault.None and not StoreFault.Busy;

    /// <summary>
    /// Maps an exception to the unhealthy-store fault it evidences, or
    /// <see cref="StoreFault.None"/> for anything that is not storage trouble.
    /// </summary>
    public static StoreFault Classify(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        if (failure is SqliteOperationException engine)
        {
            // The low eight bits of any code are its primary code, so an extended IOERR or CORRUPT
            // variant lands with its family; a code not listed maps to None.
            return (engine.ResultCode & 0xFF) switch
            {
                SqliteBusy or SqliteLocked => StoreFault.Busy,
                SqliteReadOnly => StoreFault.ReadOnly,
                SqliteIoError or SqliteCantOpen => StoreFault.Unreadable,
                SqliteCorrupt or SqliteNotADatabase => StoreFault.Corrupt,
                SqliteFull => StoreFault.DiskFull,
                _ => StoreFault.None,
            };
        }

        // Disk-full is tested before the general IOException rule, or it would be recorded as
        // Unreadable.
        if (failure is IOException io && IsDiskFull(io))
        {
            return StoreFault.DiskFull;
        }

        // Any other I/O or access failure counts as an unreadable store; all remaining exceptions
        // say nothing about storage.
        return failure is IOException or UnauthorizedAccessException
            ? StoreFault.Unreadable
            : StoreFault.None;
    }

    /// <summary>
    /// Records a failure of a store operation, unless the failure is one that says nothing
    /// about the store and unless it would erase a worse finding.
    /// </summary>
    /// <remarks>
    /// <see cref="StoreFault.Busy"/> never overwrites a fault other than itself.
    /// </remarks>
    public void RecordFailure(Exception failure)
    {
        var fault = Classify(failure);

        if (fault is StoreFault.None)
        {
            return;
        }

        // Busy may only replace None or Busy, so a worse fault survives later contention answers.
        if (fault is StoreFault.Busy && this.Fault is not (StoreFault.None or StoreFault.Busy))
        {
            // A transient contention answer never erases what was worse.
            return;
        }

        // The whole value is replaced in one write, so a reader never sees a mix of two faults.
        Volatile.Write(ref this.fault, (int)fault);
    }

    /// <summary>
    /// Records a successful store operation. Clears the one fault a success can disprove
    /// — <see cref="StoreFault.Busy"/> — and nothing else.
    /// </summary>
    public void RecordSuccess()
    {
        // Only Busy is cleared here, since one success does not disprove corruption, a read-only
        // store or a full disk.
        Interlocked.CompareExchange(ref this.fault, (int)StoreFault.None, (int)StoreFault.Busy);
    }

    /// <summary>Clears every fault.</summary>
    public void Clear() => Volatile.Write(ref this.fault, 0);

    // HResult's low 16 bits carry the platform error code.
    private static bool IsDiskFull(IOException io) => (io.HResult & 0xFFFF) is
        Win32DiskFull or Win32HandleDiskFull or PosixNoSpace;
}
