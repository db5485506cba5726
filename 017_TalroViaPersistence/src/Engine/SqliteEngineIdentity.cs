namespace TalroVia.Persistence.Engine;

/// <summary>
/// The SQLite engine a store was opened on, as the engine reports it.
/// </summary>
/// <param name="Version">The engine's version string.</param>
/// <param name="VersionNumber">The engine's numeric version.</param>
public sealed record SqliteEngineIdentity(string Version, int VersionNumber);
