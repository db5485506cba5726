namespace TalroVia.Persistence.Engine;

/// <summary>
/// The bundled engine is not the one the rest of the design has been decided
/// against, so the datastore will not be opened with it.
/// </summary>
public sealed class DatastoreEngineException : InvalidOperationException
{
    /// <summary>
    /// LoadedVersion is kept apart from the message so callers can log or compare the version
    /// without parsing text.
    /// </summary>
    private DatastoreEngineException(string message, string loadedVersion)
        : base(message)
    {
        LoadedVersion = loadedVersion;
    }

    /// <summary>The <c>sqlite3_libversion()</c> value of the engine that was loaded.</summary>
    public string LoadedVersion { get; }

    /// <summary>The loaded engine predates the WAL-reset fix, which is a durability defect, so opening with it is refused.</summary>
    public static DatastoreEngineException BelowFloor(string loadedVersion, int loadedVersionNumber) =>
        new(
            FormattableString.Invariant(
                $"SQLite {loadedVersion} ({loadedVersionNumber}) is below the mandatory floor 3.51.3 ")
                + FormattableString.Invariant($"({SqliteEngine.MinimumVersionNumber}). Versions below the floor carry a WAL-reset defect that can lose ")
                + $"committed transactions, so durable-write-before-acknowledge cannot be honoured on this library and the "
                + $"datastore is not opened (ADR-0002 section 1, PC-03, NFR-REL-001).",
            loadedVersion);

    /// <summary>The randomised-kill evidence is evidence about one engine build, so the pin is exact rather than a floating range.</summary>
    public static DatastoreEngineException NotPinned(string loadedVersion) =>
        new(
            FormattableString.Invariant(
                $"SQLite {loadedVersion} was loaded where {SqliteEngine.PinnedVersion} is pinned. NFR-REL-003's ")
                + "randomised-kill evidence is evidence about one engine build, so a machine running a different one is "
                + "untested however new that build is; the pin is exact rather than a floating range for that reason. "
                + "Check for a native e_sqlite3 library beside the executable or already loaded by another component "
                + $"(ADR-0002 section 1, NFR-MNT-010).",
            loadedVersion);
}

/// <summary>
/// A connection was opened without the setting the rest of the design depends on,
/// and SQLite said nothing.
/// </summary>
/// <remarks>
/// SQLite accepts an unsupported or misspelled pragma <i>silently</i> and returns
/// no error, so the value read back is the only evidence that a durability
/// setting is actually in force.
/// </remarks>
public sealed class DatastorePragmaException : InvalidOperationException
{
    private DatastorePragmaException(string message, string pragma, string expected, string actual)
        : base(message)
    {
        Pragma = pragma;
        Expected = expected;
        Actual = actual;
    }

    /// <summary>The pragma whose effect was not confirmed.</summary>
    public string Pragma { get; }

    /// <summary>The value the design requires.</summary>
    public string Expected { get; }

    /// <summary>The value SQLite reported back.</summary>
    public string Actual { get; }

    /// <summary>Builds the fault-class message, naming the discipline rule by its ADR-0002 section.</summary>
    public static DatastorePragmaException Mismatch(
        string pragma,
        string expected,
        string actual,
        string path,
        DatastoreRole role) =>
        new(
            FormattableString.Invariant(
                $"PRAGMA {pragma} reads '{actual}' where '{expected}' is required, on the {role} connection to '{path}'. ")
                + "SQLite accepts an unsupported or misspelled pragma silently and returns no error, so the value read "
                + "back is the only evidence a setting is in force; the datastore is not opened without it "
                + "(ADR-0002 section 2, PC-03).",
            pragma,
            expected,
            actual);
}
