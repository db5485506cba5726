using TalroVia.Application.Security;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The branch's credential set as a coordinator serves it to its tills: every credential that is
/// not retired, read on the caller's connection with the credential store's own row reader.
/// </summary>
public static class BranchCredentialAccess
{
    /// <summary>Every standing credential, by user and method; a row whose verifier can't be decoded is left out.</summary>
    public static IReadOnlyList<StoredCredential> Read(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return CatalogRead.Many(
                connection,
                "SELECT " + SqliteCredentialStore.Columns + " FROM user_credential WHERE is_retired = 0 ORDER BY user_uid, method;",
                SqliteCredentialStore.ReadRow)
            .OfType<StoredCredential>()
            .ToList();
    }
}
