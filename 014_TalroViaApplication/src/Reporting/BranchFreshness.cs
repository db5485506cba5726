using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Freshness read from the branch topology — the count of branches and
/// how many of them are out of date. When the clock and confidence sources are
/// wired, the read carries the report's AS-OF stamp and confidence.
/// </summary>
public sealed class BranchFreshness : IDataFreshnessSource
{
    private readonly IBranchTopologyQuery _directory;
    private readonly IBranchSeedingSource? _seeding;
    private readonly IClock? _clock;
    private readonly Func<TimeConfidence>? _confidence;

    public BranchFreshness(IBranchTopologyQuery directory)
        : this(directory, null) { }

    public BranchFreshness(IBranchTopologyQuery directory, IBranchSeedingSource? seeding)
        : this(directory, seeding, clock: null, confidence: null) { }

    public BranchFreshness(
        IBranchTopologyQuery directory,
        IBranchSeedingSource? seeding,
        IClock? clock,
        Func<TimeConfidence>? confidence)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _directory = directory;
        _seeding = seeding;
        _clock = clock;
        _confidence = confidence;
    }

    public DataFreshness Read()
    {
        var branches = 0;
        var outOfDate = 0;

        // Every entry counts as a branch. Only Behind and NeverSynced count as out of date.
        foreach (var device in _directory.Read())
        {
            branches++;
            if (device.SyncState is DeviceSyncState.Behind or DeviceSyncState.NeverSynced)
                outOfDate++;
        }

        // When no seeding source is wired, seeding reads as complete.
        var seeding = _seeding?.Read() ?? BranchSeeding.Complete;
        // The stamp and the confidence need both the clock and the confidence source. With either
        // one missing, the stamp stays default and the confidence is Untrusted, so a time is never
        // shown with confidence it lacks.
        var asOfUtc = _clock is not null && _confidence is not null
            ? _clock.Effective
            : default;
        var confidence = _clock is not null && _confidence is not null
            ? _confidence()
            : TimeConfidence.Untrusted;

        // An empty topology is reported as the single-terminal case rather than as zero branches.
        // It still carries the same seeding and as-of fields.
        return branches == 0
            ? DataFreshness.SingleTerminal with { Seeding = seeding, AsOfUtc = asOfUtc, AsOfConfidence = confidence }
            : new DataFreshness(branches, outOfDate)
            {
                Seeding = seeding,
                AsOfUtc = asOfUtc,
                AsOfConfidence = confidence,
            };
    }
}
