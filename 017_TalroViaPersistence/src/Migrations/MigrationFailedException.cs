namespace TalroVia.Persistence.Migrations;

/// <summary>
/// Raised when a migration's SQL fails and the runner rolls it back whole - the
/// datastore is left exactly as it was at the migration's start, the previous
/// version stays usable, and the failure is reversible by recovery and never by a
/// down-migration, which does not exist (failure is a supported shipped state). Carries the
/// migration that failed as audit context for the caller and the log, so the host
/// can name the failure honestly rather than only a detail string.
/// </summary>
/// <remarks>
/// This is an exception for the host to match on, not the IOperationResult
/// boundary shape: migration failure never crosses the boundary to client
/// UI - feature code against a pending or failed migration hits the runner's gate
/// first, never a partially-migrated datastore.
/// </remarks>
public sealed class MigrationFailedException : System.Exception
{
    /// <param name="migration">The migration that was rolled back: its version and
    /// name are the audit context.</param>
    /// <param name="innerException">The underlying failure ending the migration's
    /// transaction. A <see cref="MigrationRefusedException"/> means the migration
    /// checked its own precondition and wrote nothing; any other means the SQL
    /// itself failed mid-way. Either way the migration ran no SQL past its
    /// rollback boundary, so the datastore is exactly as it was at that version's
    /// start and the refusal names the recovery - never a down-path.</param>
    public MigrationFailedException(Migration migration, System.Exception innerException)
        : base(BuildMessage(migration, innerException), innerException)
    {
        // Kept so a host catching this can read the version and name without parsing the message.
        Migration = migration;
    }

    /// <summary>The migration that failed, for the audit record and the log.</summary>
    public Migration Migration { get; }

    private static string BuildMessage(Migration migration)
    {
        // Throws before the message is built, so a null migration fails in the constructor chain
        // instead of producing a message with empty fields.
        System.ArgumentNullException.ThrowIfNull(migration);
        return System.FormattableString.Invariant(
            $"Migration {migration.Version:0000} '{migration.Name}' failed and was rolled back. The datastore is ") +
            "unchanged and the previous version remains usable; migrations are forward-only, so recovery is by " +
            "fixing the migration or restoring a backup, never by a down-migration (NFR-MNT-009, SYN-UPG-002).";
    }

    private static string BuildMessage(Migration migration, System.Exception inner)
    {
        // Only a refusal appends its own text, because it was written for an operator; any other
        // failure's detail stays on the inner exception and out of this message.
        return inner is MigrationRefusedException refused
            ? BuildMessage(migration) + " " + refused.Message
            : BuildMessage(migration);
    }
}
