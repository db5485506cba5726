namespace TalroVia.Application.Inventory;

using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

/// <summary>
/// One serial receiving, whatever that receiving is: the API's serial-intake path or a supplier delivery.
/// Both run the same rules (client-key check, reason and product checks, the conflict retry) so they cannot
/// drift. The audit echo is sealed into the same transaction as the receiving where the writer can, or
/// written after it otherwise.
/// </summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.SerialTracking)]
/// <remarks>
/// Internal, as <see cref="DeviceIntakePlanner"/> is, and edition-gated like the serial features it serves.
/// </remarks>
internal sealed class SerialIntakeEngine(
    ISerialStore serials,
    IStockedProductQuery products,
    IAdjustmentWriter intake,
    IIdGenerator ids,
    Func<string>? country = null,
    DeviceWarrantyContext? warranty = null,
    Func<Guid, DevicePriceCeiling>? priceCeilingOf = null)
{
    private readonly IStockedProductQuery products = products;
    private readonly IAdjustmentWriter intake = intake;
    private readonly DeviceIntakePlanner planner = new(serials, ids, country, warranty, priceCeilingOf);

    /// <summary>
    /// The movement reasons a serial intake may carry: opening stock or a supplier delivery.
    /// </summary>
    internal static global::System.Collections.Generic.IReadOnlyList<MovementReason> Reasons { get; } =
        [MovementReason.OpeningStock, MovementReason.PurchaseReceipt];

    /// <summary>
    /// Validates a request up front and only then asks the writer to persist it. A write that reports a
    /// conflict committed nothing, so the request is planned again and retried, at most twice in all.
    /// </summary>
    internal async Task<SerialIntakeOutcome> RunAsync(
        Guid actorUid, Guid? registerUid, SerialIntake request,
        SerialAuditWriter audit, global::System.Func<AuditAction, Guid, AuditValue, AuditValue, string, AuditEvent> auditEventOf,
        CancellationToken cancellationToken)
    {
        if (request.ClientKey == Guid.Empty)
        {
            return SerialIntakeOutcome.Refused(SerialIntakeVerdict.ClientKeyRequired);
        }

        var rows = request.Rows;
        // A missing list and an empty list give the same refusal.
        if (rows is null || rows.Count <= 0)
        {
            return SerialIntakeOutcome.Refused(SerialIntakeVerdict.NoLines);
        }

        // Reason first: the value is the caller's word until the allowed set says otherwise. Then every
        // product must exist and must be serial-tracked.
        if (!Reasons.Contains(request.Reason))
        {
            return SerialIntakeOutcome.Refused(SerialIntakeVerdict.ReasonNotAllowed);
        }

        // Filled only when every distinct product passes, so the planner never sees a product that
        // is unknown or not serial-tracked.
        var facts = new global::System.Collections.Generic.Dictionary<Guid, StockedProduct>();
        // Distinct so each product is looked up once however many rows name it; the first failing
        // product decides the verdict.
        foreach (var productUid in rows.Select(static row => row.ProductUid).Distinct())
        {
            if (products.Find(productUid) is not { } product)
            {
                return SerialIntakeOutcome.Refused(SerialIntakeVerdict.UnknownProduct);
            }

            if (product.SerialCaptureMode == SerialCaptureMode.Off)
            {
                return SerialIntakeOutcome.Refused(SerialIntakeVerdict.NotSerialTracked);
            }

            facts[productUid] = product;
        }

        // A request whose key already wrote a document is answered from that write, with no new
        // plan, write or audit echo; the checks above still run first, so a replay of a request
        // that would now be refused is refused.
        var replayed = intake.FindIntake(request.ClientKey);
        if (replayed is not null)
        {
            return Answer(replayed);
        }

        // Two attempts in all. Each one plans afresh, because a conflict means the serial store
        // changed between planning and writing.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var planned = planner.Plan(request.LocationUid, request.SupplierUid, request.ReceivedCost, rows, facts);
            if (!planned.IsGood)
            {
                // A failing plan returns its own per-line results with no document, so the caller
                // can tell which rows were refused.
                return new SerialIntakeOutcome(
                    SerialIntakeVerdict.LinesRefused, planned.Results, Guid.Empty, string.Empty, false);
            }

            var units = planned.Units.ToList();
            // Copied into a dictionary so the entries and the plan share one lookup; an empty set
            // goes to the plan as null rather than as an empty map.
            var readmit = planned.Readmissions.ToDictionary(
                readmission => readmission.Key, readmission => readmission.Value);

            var entries = EntriesOf(planned, units, readmit);
            var writer = intake as IWritesAuditWithinTransaction;
            // Decided once per attempt and used twice: to seal the echo into the plan and to skip
            // the later echo loop, so a unit is never echoed both ways.
            var writtenWithin = writer is { AuditsWithinTransaction: true };
            var written = await intake.RegisterSerialsAsync(
                actorUid,
                registerUid,
                new SerialIntakePlan(
                    request.ClientKey,
                    request.LocationUid,
                    request.Reason,
                    request.ReceivedCost,
                    request.SupplierUid,
                    request.Note ?? string.Empty,
                    units,
                    readmit.Count == 0 ? null : readmit)
                {
                    // Sealed only where the echo can ride the claiming transaction; otherwise it is written
                    // after the call below
                    AuditWithin = writtenWithin
                        ? number => [.. entries.Select(entry => auditEventOf(entry.Action, entry.SerialUid, entry.Before, entry.After, number))]
                        : null,
                },
                cancellationToken).ConfigureAwait(false);

            if (written.Conflicted)
            {
                // Nothing was committed, so no echo is written and the loop plans again; after the
                // second conflict control falls through to the fresh plan below.
                continue; // nothing was committed: plan and ask again
            }

            if (!written.Outcome.Applied)
            {
                return SerialIntakeOutcome.Refused(
                    written.Outcome.Verdict == AdjustmentVerdict.RefusedStockShort
                        ? SerialIntakeVerdict.UnitReserved // a unit a document holds cannot just be put away
                        : SerialIntakeVerdict.MutationRefused);
            }

            // One echo per unit, carrying the document number that moved it, and only when this call wrote
            // the document: a replay's units were echoed by the transaction that first wrote them. Where the
            // store sealed the echo into its transaction it is already written
            if (!written.Outcome.Replayed && !writtenWithin)
            {
                foreach (var entry in entries)
                {
                    await audit(entry.Action, entry.SerialUid, entry.Before, entry.After, written.Outcome.DocumentNumber, cancellationToken).ConfigureAwait(false);
                }
            }

            return Answer(written);
        }

        // Both attempts conflicted: answer with the line results of a fresh plan
        var again = planner.Plan(request.LocationUid, request.SupplierUid, request.ReceivedCost, rows, facts);
        // The answer is LinesRefused even when the fresh plan comes back good, since nothing was
        // written.
        return new SerialIntakeOutcome(
            SerialIntakeVerdict.LinesRefused, again.Results, Guid.Empty, string.Empty, false);
    }

    /// <summary>
    /// The audit for a call, one entry per unit. A unit with a prior row is re-registered: before is the
    /// prior's description, after is the unit's, with any readmitted codes appended to its own. A unit
    /// without one is received: before is absent, after is the unit's description.
    /// </summary>
    private static List<UnitEntry> EntriesOf(
        PlannedDeviceIntake planned,
        List<Serial> units,
        global::System.Collections.Generic.Dictionary<Guid, global::System.Collections.Generic.IReadOnlyList<DeviceCode>> readmissions)
    {
        var entries = new List<UnitEntry>(units.Count);
        for (var i = 0; i < units.Count; i++)
        {
            // Before is read by index, so it must line up one to one with the planned units.
            var unit = units[i];
            entries.Add(planned.Before[i] is { } prior
                ? new UnitEntry(
                    AuditAction.SerialReadmitted,
                    unit.Uid,
                    AuditValue.FromText(RegisterSerialOperation.Describe(prior)),
                    AuditValue.FromText(RegisterSerialOperation.Describe(
                        readmissions.TryGetValue(unit.Uid, out var rehomed) && rehomed.Count > 0
                            ? unit with { Codes = [.. unit.Codes, .. rehomed] }
                            : unit)))
                : new UnitEntry(
                    AuditAction.PurchaseReceived,
                    unit.Uid,
                    AuditValue.Absent,
                    AuditValue.FromText(RegisterSerialOperation.Describe(unit))));
        }

        return entries;
    }

    /// <summary>
    /// The registered set's line answers: one Ok line per unit the write registered.
    /// </summary>
    private static SerialIntakeOutcome Answer(SerialIntakeWrite written)
    {
        // Lines follow the write's unit order, indexed from zero, so line i answers unit i rather
        // than request row i.
        var lines = new SerialLineResult[written.UnitUids.Count];
        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = new SerialLineResult(
                i,
                SerialLineVerdict.Ok,
                written.UnitUids[i],
                string.Empty,
                Guid.Empty,
                Guid.Empty);
        }

        return new SerialIntakeOutcome(
            SerialIntakeVerdict.Registered,
            lines,
            written.Outcome.DocumentUid,
            written.Outcome.DocumentNumber,
            written.Outcome.Replayed);
    }

    /// <summary>
    /// One unit's echo: what to record, for which serial, and its description before and after.
    /// </summary>
    private readonly record struct UnitEntry(AuditAction Action, Guid SerialUid, AuditValue Before, AuditValue After);
}
