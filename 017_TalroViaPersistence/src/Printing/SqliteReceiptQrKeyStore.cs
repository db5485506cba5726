using System.Security.Cryptography;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Printing;

/// <summary>
/// The database's receipt QR signing keys, in <c>receipt_qr_key</c>. The current key is read on
/// every call, so a rotation takes effect in a running program; the first call on a database that
/// holds none generates generation 1 from the operating system's generator and stores it.
/// </summary>
public sealed class SqliteReceiptQrKeyStore : IReceiptQrKeyStore
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;

    public SqliteReceiptQrKeyStore(DatastoreWriter writer, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
    }

    /// <inheritdoc />
    public ReceiptQrKey Current()
    {
        var held = All();
        if (held.FirstOrDefault(key => key.IsCurrent) is { } current)
        {
            return current;
        }

        var material = RandomNumberGenerator.GetBytes(ReceiptQrKey.MaterialBytes);
        var uid = Guid.CreateVersion7(clock.Effective);
        var occurred = SecurityRowStamp.ToMicroseconds(clock.Effective);
        var system = SecurityRowStamp.ToMicroseconds(clock.SystemUtc);
        writer.Submit(connection =>
        {
            // A key written meanwhile (another till's grant, a second caller) wins: the insert
            // only lands when no current key is held and the generation is free.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO receipt_qr_key (uid, generation, material, is_current, occurred_at_utc, sys_clock_utc)
                SELECT ?1, (SELECT coalesce(max(generation), 0) + 1 FROM receipt_qr_key), ?2, 1, ?3, ?4
                WHERE NOT EXISTS (SELECT 1 FROM receipt_qr_key WHERE is_current = 1)
                ON CONFLICT (generation) DO NOTHING;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    sqlite3_bind_blob(statement, 2, material);
                    sqlite3_bind_int64(statement, 3, occurred);
                    sqlite3_bind_int64(statement, 4, system);
                });
            return 0;
        }).GetAwaiter().GetResult();
        CryptographicOperations.ZeroMemory(material);

        return All().FirstOrDefault(key => key.IsCurrent)
            ?? throw new InvalidOperationException("The receipt QR key was stored and cannot be read back; no receipt is signed with a key no row holds.");
    }

    /// <summary>Every key held, the current one first, then the others newest generation first.</summary>
    public IReadOnlyList<ReceiptQrKey> All() => writer.Read(connection =>
        BranchSecretAccess.ReadReceiptQrKeys(connection).OrderByDescending(key => key.IsCurrent).ToList());
}
