using System.Runtime.InteropServices;

using SQLitePCL;

using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Security;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

using static TalroVia.Persistence.Engine.SqliteCall;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Reading and writing the two per-Branch secrets a Branch must already share before the
/// two things that depend on them can be good.
///
/// <para>The <b>PIN salt</b> derives every credential the Branch verifies.
/// On a Branch with more than one device a Client needing its PIN checked before it has
/// opened a Shift must check it as well as the Server does, against the same salt. Without
/// this a second device still has 0028's <i>unset => B1</i> default, and "a credential
/// enrolled on one device does not verify on its Branch's other devices".</para>
///
/// <para>The <b>receipt QR keys</b> are how a Branch's money documents get signed.
/// A data row that syncs between two devices of one Branch but whose keys do
/// not is worse than not syncing it: the other device's own receipts still hash to the
/// same root it printed, and every customer question is about <i>that</i> receipt.
/// Migration 029 already reserved the row shape and the B2 default.</para>
///
/// <para>Neither secret is a protocol document and neither crosses
/// <c>PullCommandLine</c> or <c>DeviceWire</c>: the authenticated transport carries the
/// one credential information web already shares, on a deployment choice the
/// LAN the customer chose has already authenticated.</para>
/// </summary>
public static class BranchSecretAccess
{
    /// <summary>
    /// The PIN salt enrolment persisted for a Branch, or null where it never has: a
    /// Client that opened no Shift before sync was switched on has no row for its
    /// Branch yet, and reporting that honestly is what lets the Engine tell a gap apart
    /// from B1.
    /// </summary>
    public static byte[] ReadPinSalt(DatastoreConnection connection, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var statement = PrepareForRead(
            connection.Handle,
            "SELECT salt FROM pin_salt WHERE branch_uid = ?1;");

        try
        {
            SecurityRowStamp.BindUid(statement, 1, branchUid);
            // The blob is copied before finalize runs in the finally block. After that the span
            // SQLite handed back no longer points at valid memory.
            return Step(statement, connection.Handle) ? raw.sqlite3_column_blob(statement, 0).ToArray() : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// The Branch's PIN salt, created where it does not yet exist.
    ///
    /// <para>The Server is where a Branch's salt comes into being, because the Server is
    /// the device whose clients need it and the device that can hand the bytes
    /// onwards before anyone has logged in. A device that already holds one is never
    /// overwritten: two salts for one Branch would make the credential one device enrolled
    /// stop opening on the device that generated a second one.</para>
    ///
    /// <para>Created here rather than by the first enrolment, because a Server with no PIN
    /// policy would otherwise hand a freshly enrolled Client nothing to stop it opening a
    /// Shift instantiating another salt of its own -- and a Branch with more than one of
    /// its devices on B2, which is most of them, is exactly the deployment that cannot
    /// open a second Shift before syncing.</para>
    /// </summary>
    public static byte[] CreatePinSalt(DatastoreConnection connection, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // An existing salt is returned before any new one is generated, so calling this again
        // never replaces a salt already held.
        var existing = ReadPinSalt(connection, branchUid);
        if (existing is not null)
        {
            return existing;
        }

        var salt = CredentialDerivation.GenerateSalt();
        SecurityRowStamp.Execute(
            connection,
            // A unique violation with different bytes means another writer holds this
            // Branch's salt; the device that did is still authoritative, exactly as
            // AdoptPinSalt below treats the row inside an exchange.
            "INSERT INTO pin_salt (branch_uid, salt) VALUES (?1, ?2) ON CONFLICT DO NOTHING;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branchUid);
                raw.sqlite3_bind_blob(statement, 2, salt);
            });

        // Reading back rather than returning `salt` is what makes a racing second writer
        // at this device harmless: whichever bytes won are the ones every caller hands on.
        return ReadPinSalt(connection, branchUid)
            ?? throw new InvalidOperationException("The branch PIN salt could not be read back immediately after being written.");
    }

    /// <summary>
    /// Adopts the salt a pin-salt exchange handed this device, exactly once.
    ///
    /// <para>It is <i>never</i> overwritten: any two holders resolve
    /// to the one the Server sent. So the conflict cases are instructive, not exceptional:</para>
    /// <list type="bullet">
    /// <item>no row yet -- the common case, and the only one a device is ever meant to see;</item>
    /// <item>a <b>different salt is already held</b> -- this device had already opened a Shift
    ///   under B2 when its first exchange arrived. Those credentials were never verifiable on
    ///   the Server, because the Server could not compute them; the credential that <i>is</i>
    ///   verifiable is the one re-derived from the granted salt at the next login, and lands
    ///   here the way any re-enrolment does;</item>
    /// <item>the <b>same salt is already held</b> -- a second response for a Branch this
    ///   device reported twice, which the Server is entitled to repeat (whole-file transport).
    ///   Treating it as a conflict would turn a crash-loop into an alarm.</item>
    /// </list>
    /// </summary>
    public static BranchSecretAdoption AdoptPinSalt(DatastoreConnection connection, Guid branchUid, byte[] granted)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(granted);

        // An empty grant is read as "nothing sent", not as a salt. It writes nothing and leaves
        // any existing row untouched.
        if (granted.Length == 0)
        {
            return BranchSecretAdoption.NotGranted;
        }

        var existing = ReadPinSalt(connection, branchUid);
        if (existing is not null)
        {
            // Bytes are compared in full, so a repeated grant with the same salt reports
            // AlreadyHeld, not Diverged.
            return existing.AsSpan().SequenceEqual(granted)
                ? BranchSecretAdoption.AlreadyHeld
                : BranchSecretAdoption.Diverged;
        }

        // ON CONFLICT DO NOTHING lets a row written between the read above and this insert win.
        // This method still returns Adopted in that case, without reading the row back.
        SecurityRowStamp.Execute(
            connection,
            "INSERT INTO pin_salt (branch_uid, salt) VALUES (?1, ?2) ON CONFLICT DO NOTHING;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branchUid);
                raw.sqlite3_bind_blob(statement, 2, granted);
            });

        return BranchSecretAdoption.Adopted;
    }

    /// <summary>
    /// The Branch's receipt QR keys, newest generation first -- the one to sign with, then
    /// the ones to verify against.
    ///
    /// <para>All of them, not only current: a receipt printed before a rotation still
    /// carries an argument that would verify here if its key were absent, so dropping a
    /// superseded generation would make an honest receipt forgeable looking.</para>
    /// </summary>
    public static IReadOnlyList<ReceiptQrKey> ReadReceiptQrKeys(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var statement = PrepareForRead(
            connection.Handle,
            "SELECT uid, generation, material, is_current FROM receipt_qr_key ORDER BY generation DESC;");

        try
        {
            // Rows are added in generation DESC order, so keys[0] is the highest generation,
            // whatever its is_current flag says.
            var keys = new List<ReceiptQrKey>();
            while (Step(statement, connection.Handle))
            {
                keys.Add(new ReceiptQrKey(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_blob(statement, 2),
                    raw.sqlite3_column_int(statement, 3) == 1));
            }

            return keys;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Generates and stores a Branch's receipt key where one does not yet exist: generation 1,
    /// current. Idempotent for the same reason <see cref="CreatePinSalt"/> is -- a row that is
    /// already there is what every caller must sign with.
    ///
    /// <para>This is what <c>ReceiptSigner</c> meant by "a deployment composition's business":
    /// the signer never creates a key it cannot name, because a generation that did not
    /// survive would sign a root nothing can ever verify again.</para>
    /// </summary>
    public static ReceiptQrKey CreateReceiptQrKey(
        DatastoreConnection connection,
        IIdGenerator ids,
        IKeyMaterialSource material,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(confidence);

        var stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);

        // An existing current key is returned before any bytes are drawn, so key material is only
        // generated when no current row is held.
        if (Current(connection) is { } existing)
        {
            return existing;
        }

        // 32 bytes of material, filled on the stack and copied to the heap only when Insert
        // persists them.
        Span<byte> bytes = stackalloc byte[32];
        material.Fill(bytes);

        // A fresh key is always generation 1 and current. The insert ignores a generation that
        // already exists, so a key written by another writer stays in place.
        var key = new ReceiptQrKey(ids.NewId(), 1, bytes, true);
        Insert(connection, key, stamp);

        // The row that is read back is what gets returned, so the caller signs with whatever row
        // actually won, not necessarily the bytes generated above.
        return Current(connection)
            ?? throw new InvalidOperationException("The receipt QR key was inserted and cannot be read back. Signing a receipt with a key no row holds would produce a square nothing can ever verify (ADR-0005).");
    }

    /// <summary>
    /// Adopts the receipt QR keys a pin-salt exchange handed this device.
    ///
    /// <para>Unlike the PIN salt there can be <i>more than one to adopt</i>, and unlike it
    /// every one is worth keeping forever: an old generation is what makes a receipt
    /// printed before a rotation still verifiable. A generation already held under different
    /// bytes is a divergence -- the device signed with whatever it had before the adoption,
    /// and reports it rather than quietly overwriting the row.</para>
    /// </summary>
    public static BranchSecretAdoption AdoptReceiptQrKeys(
        DatastoreConnection connection,
        IReadOnlyList<ReceiptQrKey> granted,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(granted);
        ArgumentNullException.ThrowIfNull(confidence);

        // The stamp is built before the empty check, so a null clock or a bad ordinal can throw
        // even when the grant is empty.
        var stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);

        if (granted.Count == 0)
        {
            return BranchSecretAdoption.NotGranted;
        }

        var held = ReadReceiptQrKeys(connection);

        // Every granted generation is checked before any row is written. A single mismatch returns
        // Diverged with nothing inserted, so a partly adopted set is never left behind.
        foreach (var key in granted)
        {
            var existing = held.FirstOrDefault(row => row.Generation == key.Generation);
            if (existing is not null && !existing.Material.Span.SequenceEqual(key.Material.Span))
            {
                return BranchSecretAdoption.Diverged;
            }
        }

        var added = 0;
        foreach (var key in granted)
        {
            // This checks against the set held before the loop started. If the grant lists the
            // same generation twice, the second copy reaches Insert, where ON CONFLICT
            // (generation) drops it, but it is still counted as added.
            if (held.Any(row => row.Generation == key.Generation))
            {
                continue;
            }

            // A granted current key supersedes any other row held as current, so only one
            // current row remains.
            if (key.IsCurrent)
            {
                SecurityRowStamp.Execute(
                    connection,
                    "UPDATE receipt_qr_key SET is_current = 0 WHERE is_current = 1 AND generation <> ?1;",
                    statement =>
                    {
                        raw.sqlite3_bind_int(statement, 1, key.Generation);
                    });
            }

            Insert(connection, key, stamp);
            added++;
        }

        // Example: held generations 1 and 2, granted 1, 2, 3 with matching bytes. Only 3 is
        // inserted, added = 1, and the result is Adopted. If 3 were not granted, the result would
        // be AlreadyHeld.
        return added > 0 ? BranchSecretAdoption.Adopted : BranchSecretAdoption.AlreadyHeld;
    }

    private static ReceiptQrKey Current(DatastoreConnection connection)
    {
        // `is_current` is 0/1; SQLitePCL's int32 read is checked, and a
        // boolean column holds exactly what the column constraint allows.
        var statement = PrepareForRead(
            connection.Handle,
            "SELECT uid, generation, material, is_current FROM receipt_qr_key WHERE is_current = 1;");

        try
        {
            // Only the first is_current = 1 row is read. If more than one current row exists,
            // which one comes back follows SQLite's row order.
            return Step(statement, connection.Handle)
                ? new ReceiptQrKey(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_blob(statement, 2),
                    raw.sqlite3_column_int(statement, 3) == 1)
                : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static void Insert(
        DatastoreConnection connection,
        ReceiptQrKey key,
        SecurityRowStamp stamp)
    {
        // One Take per inserted row, so each key row gets its own time reading.
        var timestamps = stamp.Take();
        // The material is copied to an array before binding, so the bound buffer does not depend
        // on what backs key.Material.
        var persisted = key.Material.ToArray();

        SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO receipt_qr_key (
              uid, generation, material, is_current,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10)
            ON CONFLICT (generation) DO NOTHING;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, key.Uid);
                raw.sqlite3_bind_int(statement, 2, key.Generation);
                raw.sqlite3_bind_blob(statement, 3, persisted);
                raw.sqlite3_bind_int(statement, 4, key.IsCurrent ? 1 : 0);
                stamp.BindDeviceAndTime(statement, 5, timestamps);
            });
    }
}
