namespace TalroVia.Persistence.Migrations;

/// <summary>
/// One forward-only schema migration: a store-side database change with no down
/// path. The declared shape is version, name, classification, and the SQL to
/// apply. The SQL lives as an embedded resource -
/// one file per migration named NNNN_snake_case.sql - so it is reviewable text
/// rather than a string buried in code (migrations.md - migration SQL is embedded
/// resources, not inline strings).
/// </summary>
/// <param name="Version">The migration number: its position in the schema history.</param>
/// <param name="Name">The stable snake_case name, used in the resource and the log.</param>
/// <param name="Classification">The declared delivery class; never unknown.</param>
/// <param name="Sql">The SQL the migration applies, read from its resource.</param>
/// <param name="Preflight">An optional check run against the open datastore before
/// the SQL, inside no transaction of its own (the runner's whole-step rollback
/// covers it): the refusal detail to report when the datastore holds data this
/// migration's constraints or shape changes could not accept, or <c>null</c> to
/// let it run (migrations.md section 8; NFR-MNT-009). Most migrations carry none.</param>
public sealed record Migration(
    int Version,
    string Name,
    MigrationClassification Classification,
    string Sql,
    System.Func<TalroVia.Persistence.Engine.DatastoreConnection, string?>? Preflight = null);

/// <summary>The declared, checkable delivery class of a migration - FR-MNT-012:
/// every migration declares its class; the three staging classes exist because
/// large or slow migrations must never run on the disposable path
/// (migrations.md hard rule 8; SYN-UPG-002; section 3).</summary>
public enum MigrationClassification
{
    /// <summary>Ordinary, online-safe: small enough and lock-clean that the runner
    /// applies it inline - the path a launch-admitted migration takes
    /// (migrations.md section 4).</summary>
    Ordinary,

    /// <summary>Expensive: large-data, longer-running, or heavier maintenance
    /// activity; applied only through its staged module, never back on the
    /// disposable path (migrations.md sections 3, 6).</summary>
    Expensive,

    /// <summary>Destructive: removes data, makes concurrent writes unsafe, or
    /// carries recovery or rebuild risk; applied only through its staged module
    /// with its recovery path proven before it is admitted (migrations.md
    /// sections 3, 6).</summary>
    Destructive,

    /// <summary>Cross-domain corrective work - truly cross-domain only, a narrow
    /// bucket, not a catch-all for inconvenient corrections (migrations.md
    /// section 3); same staging posture as the other two staged classes.</summary>
    CrossDomainCorrective,
}
