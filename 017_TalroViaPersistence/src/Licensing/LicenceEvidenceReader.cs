/*
 * Gathers licence evidence from three places: token and binding files in the keyring folder, one
 * probe query against the datastore, and a caller-supplied check for the memory copy. Refresh does
 * all the reading outside the lock and takes it only to merge the result into the cached value, so
 * Current never waits on disk or SQLite. Each refresh is folded into the previous value with Or
 * rather than replacing it.
 */
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;

using static SQLitePCL.raw;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// What history outside the binding table already shows: proofs in files beside the
/// datastore and in the datastore itself. Once seen, a proof stays seen.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class LicenceEvidenceReader : ILicenceEvidenceSource
{
    private readonly DatastoreWriter writer;
    private readonly string keyringFolder;
    private readonly Func<bool> memoryCopyPresent;
    private readonly Lock gate = new();

    private LicenceEvidence current = LicenceEvidence.None;

    public LicenceEvidenceReader(
        DatastoreWriter writer,
        string keyringFolder,
        Func<bool> memoryCopyPresent)
    {
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        this.keyringFolder = keyringFolder;
        this.memoryCopyPresent = memoryCopyPresent 
            ?? throw new ArgumentNullException(nameof(memoryCopyPresent));
    }

    public LicenceEvidence Current
    {
        get
        {
            using (gate.EnterScope())
            {
                return current;
            }
        }
    }

    public void Refresh()
    {
        // Each source fills its own positions among the ten flags and leaves the rest false: the
        // files fill the third to fifth, the datastore the first, second and sixth to tenth, and
        // the callback the tenth, which the licence_memory column also feeds.
        var gathered = ReadFiles()
            .Or(ReadDatastore())
            .Or(new LicenceEvidence(
                false, 
                false,
                false, 
                false,
                false, 
                false,
                false, 
                false,
                false,
                memoryCopyPresent.Invoke()));

        using (gate.EnterScope())
        {
            // Combined with the earlier value rather than assigned over it.
            current = current.Or(gathered);
        }
    }

    /// <summary>The proofs beside the datastore, read without opening it.</summary>
    private LicenceEvidence ReadFiles() => new(
        false,
        false,
        File.Exists(
            Path.Combine(keyringFolder, "licence.token")),
        File.Exists(
            Path.Combine(keyringFolder, "licence.aside.token")),
        File.Exists(
            Path.Combine(keyringFolder, "licence.device-binding")),
        false,
        false,
        false,
        false,
        false);

    /// <summary>The proofs inside it, one statement; a closed datastore proves nothing this way.</summary>
    private LicenceEvidence ReadDatastore()
    {
        try
        {
            return writer.Read(connection =>
            {
                // Every column is an EXISTS or a COALESCE, so even on empty tables the query
                // yields one row of zeros and ones.
                const string Probe = 
                    """
                    SELECT
                      EXISTS (SELECT 1 FROM licence_binding WHERE id = 0),
                      COALESCE((SELECT business_uid IS NOT NULL FROM licence_binding WHERE id = 0), 0),
                      EXISTS (SELECT 1 FROM telephone_grant) OR EXISTS (SELECT 1 FROM telephone_challenge),
                      EXISTS (SELECT 1 FROM device_checkin),
                      EXISTS (SELECT 1 FROM audit WHERE action IN (1301, 1302, 1303, 1304, 1305, 1309, 1311)),
                      EXISTS (SELECT 1 FROM datastore_seal WHERE source = 'MasterPc'),
                      EXISTS (SELECT 1 FROM licence_memory);
                    """;
                var statement = SqliteCall.PrepareForRead(connection.Handle, Probe);
                
                try
                {
                    // No row leaves every datastore flag false.
                    if (!SqliteCall.Step(statement, connection.Handle))
                    {
                        return LicenceEvidence.None;
                    }

                    return new LicenceEvidence(
                        sqlite3_column_int(statement, 0) != 0,
                        sqlite3_column_int(statement, 1) != 0,
                        false,
                        false,
                        false,
                        sqlite3_column_int(statement, 2) != 0,
                        sqlite3_column_int(statement, 3) != 0,
                        sqlite3_column_int(statement, 4) != 0,
                        sqlite3_column_int(statement, 5) != 0,
                        sqlite3_column_int(statement, 6) != 0);
                }
                finally
                {
                    // Finalized on every path, including a throw from Step, so the prepared
                    // statement is not left open on the connection.
                    sqlite3_finalize(statement);
                }
            });
        }
        catch (SqliteOperationException)
        {
            // A failed datastore read counts as no evidence from that source, and the file and
            // callback results still go through.
            return LicenceEvidence.None;
        }
    }
}
