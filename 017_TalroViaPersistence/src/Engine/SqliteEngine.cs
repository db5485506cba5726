using System.Runtime.CompilerServices;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// Binds the bundled engine and enforces its version pin before any connection
/// is opened.
/// </summary>
public static class SqliteEngine
{
    /// <summary>
    /// SQLite 3.51.3, the version that contains the WAL-reset durability fix.
    /// A lower build is refused because it carries a known data-loss defect.
    /// </summary>
    public const int MinimumVersionNumber = 3_051_003;

    /// <summary>
    /// ExecutionAndPublication makes one thread run Register; a thrown refusal is cached and
    /// rethrown for every later Ensure.
    /// </summary>
    private static readonly Lazy<SqliteEngineIdentity> Registration = new(Register, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Resolves the engine and enforces the floor and the exact pin.
    /// Evaluated once for the process.
    /// </summary>
    public static SqliteEngineIdentity Ensure() => Registration.Value;

    private static SqliteEngineIdentity Register()
    {
        // The native library is loaded only when something actually touches it,
        // so doing so here rather than at host construction keeps every test
        // that never opens a datastore independent of native code it cannot use.
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        // Freezing makes any later SetProvider by another component a no-op, so the version
        // checked here is the one used.
        SQLitePCL.raw.FreezeProvider(true);

        var versionNumber = SQLitePCL.raw.sqlite3_libversion_number();
        var version = SQLitePCL.raw.sqlite3_libversion().utf8_to_string();

        // The floor is checked first so that a build below it gets the more serious durability
        // refusal, not the pin message.
        if (versionNumber < MinimumVersionNumber)
        {
            // A durability defect, distinct from a feature mismatch: this
            // refuses rather than warns.
            throw DatastoreEngineException.BelowFloor(version, versionNumber);
        }

        // The version string is compared exactly, so any build other than the pinned one fails,
        // older or newer.
        if (!string.Equals(version, PinnedVersion, StringComparison.Ordinal))
        {
            // A newer build is a durability improvement, but the
            // randomised-kill evidence is evidence about one build, so a machine
            // running a different one is untested however new that build is.
            throw DatastoreEngineException.NotPinned(version);
        }

        return new SqliteEngineIdentity(version, versionNumber);
    }

    /// <summary>The exact engine release the verification suite ran against, and the only one the datastore will be opened with.</summary>
    public const string PinnedVersion = "3.53.3";
}
