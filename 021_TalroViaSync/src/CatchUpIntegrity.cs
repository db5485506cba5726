using System.Linq;

namespace TalroVia.Sync;

/// <summary>
/// The outcome of the optional catch-up integrity command.
/// </summary>
public sealed record CatchUpIntegrityReport(
    bool Ran,
    IReadOnlyDictionary<string, int> Findings)
{
    /// <summary>A report for the case where the command was not run.</summary>
    /// <remarks>
    /// The command is part of the handover, not a requirement of it, so a
    /// run that was not asked for is a first-class answer rather than an
    /// absence of one.
    /// </remarks>
    public static CatchUpIntegrityReport Skipped { get; } = new(
        false,
        new Dictionary<string, int>(StringComparer.Ordinal));

    /// <summary>
    /// An empty findings map, as in Skipped or with no checks, reports nothing found.
    /// </summary>
    public bool FoundAnything => Findings.Values.Any(static count => count > 0);
}

/// <summary>
/// Runs the read-only comparison operations once the automatic catch-up
/// has succeeded.
/// </summary>
/// <remarks>
/// This runs operations rather than implementing them. The arithmetic
/// the comparisons use, the store reads and the recomputation live
/// elsewhere, so it asks each operation through
/// <see cref="ICatchUpCheck"/> and the shell supplies the adapters.
/// </remarks>
public sealed class CatchUpIntegrity
{
    private readonly IReadOnlyList<ICatchUpCheck> checks;

    public CatchUpIntegrity(IReadOnlyList<ICatchUpCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        this.checks = checks;
    }

    /// <summary>Runs every check and reports their counts.</summary>
    /// <remarks>
    /// Each check's count is recorded under its name; a zero count is the
    /// only shape every check agrees on.
    /// </remarks>
    public CatchUpIntegrityReport RunAfter(CatchUpSummary summary)
    {
        // A run that applied nothing and met nothing is the common shape, and
        // the comparison queries are not free. Skip it rather than prove an
        // equality the application already established.
        if (!summary.ChangedAnything)
        {
            // Ran is false here even when checks exist, so a caller must tell "skipped" apart from
            // "ran and found zero".
            return CatchUpIntegrityReport.Skipped;
        }

        var findings = new Dictionary<string, int>(StringComparer.Ordinal);
        // Checks run in list order; an exception from any one escapes and discards the counts
        // already gathered.
        foreach (ICatchUpCheck check in checks)
        {
            // Indexer assignment, so two checks sharing a name leave only the later count.
            findings[check.Name] = check.Run();
        }

        return new CatchUpIntegrityReport(true, findings);
    }
}
