using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Variants;

/// <summary>
/// A product's standing stock taken out of the building as a whole. Every place it stands at (the main
/// store, a shop) has reported what stood there and which pieces could and could not be moved. The operator
/// names a reason, and one signed adjustment per place is put through the spine.
/// </summary>
/// <remarks>
/// There is one document for each place, not one for the product, because a document is filed where the
/// stock it removes was. No person is supplied into an outcome after the fact. The approvals are
/// the operator's own decision, asked once and answered out loud.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public sealed class AdjustMainStockOut
{
    private readonly CreateAdjustmentOperation create;
    private readonly IApprovalBroker approvals;
    private readonly IActorSource actors;
    private readonly Currency currency;
    private readonly Func<NewAdjustment, long> valueOf;

    public AdjustMainStockOut(CreateAdjustmentOperation create, IApprovalBroker approvals, IActorSource actors,
        Currency currency, Func<NewAdjustment, long> valueOf)
    {
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(approvals);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(valueOf);
        this.create = create;
        this.approvals = approvals;
        this.actors = actors;
        this.currency = currency;
        this.valueOf = valueOf;
    }

    /// <summary>Gets the dictionary the operator names its reason out of. It lists every reason that takes
    /// stock off the shelf and does not add any.</summary>
    public static IReadOnlyList<MovementReason> Reasons { get; } =
    [
        .. from reason in AdjustmentReasons.Selectable
           where MovementReasons.DirectionOf(reason) is not MovementDirection.Increase
           select reason,
    ];

    /// <summary>Makes one adjustment per place that still holds stock, each taking away everything movable
    /// there: the plain count in one line, every lot in its own line, and every available unit in one more.
    /// Pure: nothing touches the spine.
    /// </summary>
    public static IReadOnlyList<NewAdjustment> Build(ParentStockBreakdown stock, MovementReason reason, string? note, Guid clientKey)
    {
        ArgumentNullException.ThrowIfNull(stock);

        var adjustments = new List<NewAdjustment>();
        foreach (var place in stock.Places)
        {
            var lines = new List<AdjustmentLineRequest>();
            if (place.Plain.ScaledUnits > 0)
            {
                // Each line subtracts the held quantity from zero, so a plain count of 5 becomes a
                // line of -5. The adjustment only takes stock away.
                lines.Add(new AdjustmentLineRequest(stock.ProductUid, Quantity.Zero(stock.BaseUnit) - place.Plain));
            }

            foreach (var lot in place.Lots.Where(lot => lot.Quantity.ScaledUnits > 0))
            {
                lines.Add(new AdjustmentLineRequest(stock.ProductUid,
                    Quantity.Zero(stock.BaseUnit) - lot.Quantity, BatchUid: lot.BatchUid));
            }

            // Only units in the InStock state that can be moved are counted; a unit that cannot be
            // taken off the shelf stays. Three such serials make one line of -3 that carries those
            // three serial ids.
            var units = place.Units.Where(unit => unit.State is SerialState.InStock && unit.CanMove).Select(unit => unit.SerialUid).ToArray();
            if (units.Length > 0)
            {
                lines.Add(new AdjustmentLineRequest(stock.ProductUid,
                    Quantity.Zero(stock.BaseUnit) - Quantity.FromDecimal(units.Length, stock.BaseUnit),
                    SerialUids: units));
            }

            // A place with nothing left in any form gets no document at all, so the result can be
            // empty even when stock.Places is not.
            if (lines.Count > 0)
            {
                // A null note is stored as an empty string, and any note is trimmed.
                adjustments.Add(new NewAdjustment(place.LocationUid, reason, (note ?? string.Empty).Trim(),
                    lines, ClientKey: KeyFor(clientKey, place.LocationUid)));
            }
        }

        return adjustments;
    }

    /// <summary>Posts every place's adjustment as the operator decides, and reports how far it got. If the
    /// spine will not make a document, the result says why and the document is not retried. The documents
    /// before it stand and the ones after it are not made. Each place's document carries a key derived
    /// from the client key and the place.</summary>
    public async Task<AdjustMainStockOutResult> RunAsync(ParentStockBreakdown stock, MovementReason reason, string? note,
        Guid clientKey, string reasonName, string subject, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stock);

        var adjustments = Build(stock, reason, note, clientKey);
        var numbers = new List<string>();
        // An empty list of documents is reported as NothingLeft before any actor is begun or any
        // call is made.
        if (adjustments.Count is 0)
        {
            return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.NothingLeft, numbers, null);
        }

        foreach (var adjustment in adjustments)
        {
            // A fresh actor is begun for each document, and that same actor is used for its
            // approval request and any second attempt.
            var actor = actors.BeginActionAs();
            var outcome = await create.InvokeAsync(actor, adjustment, cancellationToken).ConfigureAwait(false);
            ApprovalRequest? approval = null;
            // An approval can be asked for at two points. The guard may refuse to run without one,
            // and its request is sized from the requested scaled units. Or the adjustment may run
            // and report that it needs one, and its loss-or-theft request is valued by valueOf.
            if (outcome.Verdict is GuardVerdict.ApprovalRequired)
            {
                approval = StockApprovalRequests.Adjustment(actor, outcome.RequestedScaledUnits, currency, subject);
            }
            else
            {
                if (outcome.Verdict is not GuardVerdict.Executed)
                {
                    return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.NotPermitted, numbers, null);
                }

                // When the guard verdict is Executed, Result is assumed to be present.
                var took = outcome.Result!;
                if (took.Verdict is AdjustmentVerdict.RefusedSecondPersonRequired)
                {
                    approval = StockApprovalRequests.LossOrTheft(actor, valueOf(adjustment), currency, subject);
                }
            }

            if (approval is not null)
            {
                // The operator's own decision, asked out loud and answered out loud.
                var prompts = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["reason"] = reasonName,
                    ["products"] = subject,
                };
                var approved = await approvals.RequestAsync(actor, approval.Value with { PromptValues = prompts },
                    cancellationToken).ConfigureAwait(false);
                // Proceeding needs both permission and an approver id. Only a Cancelled verdict
                // counts as ApprovalRefused, and any other blocked answer is reported as
                // NotPermitted.
                if (!approved.MayProceed || approved.ApproverUid is not { } approverUid)
                {
                    return new AdjustMainStockOutResult(
                        approved.Verdict is ApprovalVerdict.Cancelled
                            ? AdjustMainStockOutVerdict.ApprovalRefused
                            : AdjustMainStockOutVerdict.NotPermitted,
                        numbers, null);
                }

                // The same adjustment is sent again with the approver set. Because the ClientKey
                // is unchanged, the second call refers to the same document as the first.
                outcome = await create.InvokeAsync(actor, adjustment with { ApprovedBy = approverUid },
                    cancellationToken).ConfigureAwait(false);
                if (outcome.Verdict is not GuardVerdict.Executed)
                {
                    return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.NotPermitted, numbers, null);
                }

                if (outcome.Result!.Verdict is AdjustmentVerdict.RefusedApproverNotEntitled)
                {
                    return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.ApprovalRefused, numbers, null);
                }
            }

            var taken = outcome.Result!;
            if (!taken.Applied)
            {
                // The run stops at the first document that is not applied. Documents posted before
                // it stay in numbers, and the ones after it are never attempted.
                return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.Refused, numbers, taken.Verdict);
            }

            // Numbers are kept in the same order as stock.Places, and only documents that were
            // applied are added.
            numbers.Add(taken.DocumentNumber);
        }

        return new AdjustMainStockOutResult(AdjustMainStockOutVerdict.Posted, numbers, null);
    }

    // Combines the client key and the place into one key per document, so that a second press finds
    // THIS document.
    private static Guid KeyFor(Guid clientKey, Guid locationUid)
    {
        // Both GUIDs are packed into 32 bytes and hashed, and the first 16 bytes of the SHA-256
        // digest become the key. The same client key and place always give the same key, so a
        // repeated run asks the spine for the same document again instead of a new one. Different
        // places under one client key get different keys.
        Span<byte> both = stackalloc byte[32];
        clientKey.TryWriteBytes(both[..16]);
        locationUid.TryWriteBytes(both[16..]);
        return new Guid(System.Security.Cryptography.SHA256.HashData(both)[..16]);
    }
}

/// <summary>One lot's remainder: the quantity held under one batch, with its expiry.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record ParentStockLot(Guid BatchUid, string BatchNo, DateOnly? ExpiresOn, Quantity Quantity);

/// <summary>One piece that is physically here. <see cref="CanMove"/> is whether it can be taken off the
/// shelf.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record ParentStockUnit(Guid SerialUid, string SerialNo, SerialState State, bool CanMove);
