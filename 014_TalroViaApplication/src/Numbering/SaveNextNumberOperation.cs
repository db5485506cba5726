using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Sets the next number of a numbering series. Reads the floor this operation judges <see cref="SaveNextNumber" /> against —
/// the series' bounds with the larger of the two maxima behind them — answers an unknown or unresolvable series straight away,
/// judges the request, seeds the counter when the judgement is <see cref="NextNumberVerdict.Applied" />, and writes one audit
/// row when the seed took effect.
/// </summary>
public sealed class SaveNextNumberOperation : GuardedOperation<SaveNextNumber, NextNumberOutcome>
{
    private readonly NextNumberFloorReader reader;
    private readonly INumberingCounterSeeder seeder;

    /// <summary>The reason recorded on the audit row of an applied change.</summary>
    public const string AuditReason = "numbering.next-number";

    /// <summary>
    /// Initializes a new instance reading floors from <paramref name="series" />, <paramref name="counters" /> and
    /// <paramref name="occupancy" />, and seeding counters through <paramref name="seeder" />.
    /// </summary>
    /// <param name="series">The ledger's numbering-series rows.</param>
    /// <param name="counters">The counter report the floor is read from.</param>
    /// <param name="occupancy">The occupancy the floor's maxima are read from.</param>
    /// <param name="seeder">The write that holds the counter up against the same two maxima the floor judges with.</param>
    /// <param name="audit">Receives exactly one row when the counter is seeded.</param>
    /// <param name="branchUid">The branch every guard checks the actor against.</param>
    /// <param name="registerUid">The client's register UUID; <see langword="null" /> leaves the audit envelope unlinked to one.</param>
    public SaveNextNumberOperation(
        INumberingSeriesStore series,
        INumberingCounterQuery counters,
        TalroVia.Core.Numbering.INumberingOccupancyStore occupancy,
        INumberingCounterSeeder seeder,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(occupancy);
        ArgumentNullException.ThrowIfNull(seeder);
        reader = new NextNumberFloorReader(series, counters, occupancy);
        this.seeder = seeder;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsNumbering;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.NumberingSeries;

    /// <inheritdoc />
    /// <remarks>
    /// <see cref="INumberingCounterSeeder.TrySeed" /> follows only an <see cref="NextNumberVerdict.Applied" /> judgement; when
    /// the seed does not take effect the outcome reports the larger maximum and the number one step above it.
    /// </remarks>
    protected override async Task<NextNumberOutcome> ExecuteAsync(UserActor actor, SaveNextNumber request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (NumberingSeries Model, NumberingOccasion Occasion, NextNumberFloor Floor)? assessed = reader.Assess(request.SeriesUid, request.Instant, request.Calendar);
        // No assessment means no row for this UUIDv7, so there is no floor to report and the
        // outcome carries only the UUID.
        if (!assessed.HasValue)
        {
            return new NextNumberOutcome(NextNumberVerdict.UnknownSeries, request.SeriesUid);
        }

        (NumberingSeries model, NumberingOccasion occasion, NextNumberFloor floor) = assessed.Value;
        // The series row exists but its model or occasion did not resolve; the floor's fault says
        // why, and nothing is judged or written.
        if (model is null || occasion is null)
        {
            return new NextNumberOutcome(NextNumberVerdict.Invalid, request.SeriesUid, floor.Fault);
        }

        // Rendering comes before judging so refused outcomes also carry the document number the
        // request would have produced.
        string requested = Render(model, request.NextNumber, occasion);

        // Only Applied goes on to write; every other verdict returns with the floor's numbers and
        // leaves the ledger untouched.
        NextNumberVerdict verdict = floor.Judge(request.NextNumber);
        if (verdict != NextNumberVerdict.Applied)
        {
            return new NextNumberOutcome(verdict, floor.SeriesUid, NumberingSeriesFault.None, floor.HighestUsed, floor.LowestAllowed, requested);
        }

        // The counter holds the number one increment behind the next one it issues: asking for 100
        // with increment 1 seeds 99.
        CounterSeedOutcome seeded = seeder.TrySeed(NumberingCounter.For(model.Key, occasion.Period, request.NextNumber - model.Increment));
        if (!seeded.Applied)
        {
            // The seeder may have seen a maximum written after the floor was read, so the larger
            // of both is reported as the one the request fell under.
            long? stood = NextNumberFloorReader.Max(floor.HighestUsed, seeded.HighestUsed);
            // The lowest number still open is one step above that maximum; with neither maximum
            // present the floor's lower bound stands.
            long advanced = stood.HasValue ? model.Advance(stood.Value) : floor.LowestAllowed;
            return new NextNumberOutcome(NextNumberVerdict.NotAboveHighestUsed, floor.SeriesUid, NumberingSeriesFault.None, stood, advanced, requested);
        }

        // The audit row is written only after the seed took effect. The old value is the floor's
        // current next, read before the seed, not re-read afterwards.
        await AuditAsync(
                actor,
                AuditAction.SettingChanged,
                AuditEntityType.NumberingSeries,
                floor.SeriesUid,
                AuditValue.FromText(string.Create(CultureInfo.InvariantCulture, $"next={floor.CurrentNext.ToString(CultureInfo.InvariantCulture)}")),
                AuditValue.FromText(string.Create(CultureInfo.InvariantCulture, $"next={request.NextNumber.ToString(CultureInfo.InvariantCulture)}")),
                cancellationToken,
                reason: AuditReason)
            .ConfigureAwait(false);

        // The returned maxima and lower bound are those read before the seed, not after it.
        return new NextNumberOutcome(NextNumberVerdict.Applied, floor.SeriesUid, NumberingSeriesFault.None, floor.HighestUsed, floor.LowestAllowed, requested);
    }

    private static string Render(NumberingSeries model, long number, NumberingOccasion occasion)
    {
        try
        {
            return model.Render(number, occasion);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A number too wide for the designator's width renders as nothing; the outcome still carries the verdict.
            return string.Empty;
        }
    }
}
