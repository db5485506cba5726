namespace TalroVia.Persistence.Migrations;

/// <summary>
/// One forward-only schema migration: a store-side database change with no down
/// path. The declared shape is version, name, classification, and the SQL to
/// apply. The SQL lives as an embedded resource -
/// one file per migration named NNNN_snake_case.sql - so it is reviewable text
/// rather than a string buried in code.
/// </summary>
/// <param name="Version">The migration number: its position in the schema history.</param>
/// <param name="Name">The stable snake_case name, used in the resource and the log.</param>
/// <param name="Classification">The declared delivery class; never unknown.</param>
/// <param name="Sql">The SQL the migration applies, read from its resource.</param>
/// <param name="Preflight">An optional check run against the open datastore before
/// the SQL, inside no transaction of its own (the runner's whole-step rollback
/// covers it): the refusal detail to report when the datastore holds data this
/// migration's constraints or shape changes could not accept, or <c>null</c> to
/// let it run. Most migrations carry none.</param>
public sealed record Migration(
    int Version,
    string Name,
    MigrationClassification Classification,
    string Sql,
    System.Func<TalroVia.Persistence.Engine.DatastoreConnection, string?>? Preflight = null);
