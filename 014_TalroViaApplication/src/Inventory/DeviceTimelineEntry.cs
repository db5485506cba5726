using System.Text.Json.Serialization;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One dot on a device timeline — a single remembered event. Every kind of event is carried
/// in this one shape: an entry holds the fields its kind displays and leaves the rest empty.
/// </summary>
/// <remarks>
/// The <see cref="string"/> members default to empty rather than null: every kind must read as
/// a whole entry, and a line written across a version gap may genuinely omit one of the fields.
/// </remarks>
[EditionFeature(Feature.Ledger)]
public sealed record DeviceTimelineEntry
{
    /// <summary>The id of the entry as it reached the log.</summary>
    public required Guid Uid { get; init; }

    /// <summary>What happened.</summary>
    public required DeviceEntryKind Kind { get; init; }

    /// <summary>When, local to the recording device (kept so the local-day groupings still work).</summary>
    public required DateTimeOffset At { get; init; }

    /// <summary>The owning location's business day of <see cref="At"/>.</summary>
    public required DateOnly BusinessDay { get; init; }

    /// <summary>The user who caused the entry.</summary>
    public required Guid ActorUid { get; init; }

    /// <remarks>
    /// Back-compatible addition; old lines simply lack it.
    /// </remarks>
    public string ActorName { get; init; } = string.Empty;

    /// <summary>
    /// Why the movement happened, when the entry is a stock movement; else absent.
    /// </summary>
    public MovementReason? Reason { get; init; }

    /// <summary>
    /// Author system/source of the movement (POS sale, procurement, transfer, correction, stocktake, etc.).
    /// </summary>
    public StockSourceType? SourceType { get; init; }

    /// <summary>Which document kind the event belongs to — see <see cref="DeviceDocumentKind"/>.</summary>
    public DeviceDocumentKind DocumentKind { get; init; }

    /// <summary>The document the event belongs to, when the event has a document.</summary>
    public Guid? DocumentUid { get; init; }

    /// <summary>The document's number, else empty.</summary>
    public string DocumentNumber { get; init; } = string.Empty;

    /// <summary>What kind of counterpart the movement had.</summary>
    public DevicePartyKind PartyKind { get; init; }

    /// <summary>The counterpart of the event, when there was one.</summary>
    public Guid? PartyUid { get; init; }

    /// <summary>How the counterpart was named when the event reached the log; it stays readable
    /// even when the person is later merged away.</summary>
    public string PartyName { get; init; } = string.Empty;

    /// <summary>Whether the counterpart carried a customer role at the moment the event was
    /// written; later edits do not change this remembered fact.</summary>
    public bool PartyIsAlsoCustomer { get; init; }

    /// <summary>Where the event happened.</summary>
    public Guid? LocationUid { get; init; }

    /// <summary>How the location was named at that moment; empty before names were logged.</summary>
    public string LocationName { get; init; } = string.Empty;

    /// <summary>The selling price, else absent.</summary>
    public Money? Price { get; init; }

    /// <summary>The permitted floor, else absent.</summary>
    public Money? MinPrice { get; init; }

    /// <summary>A price change's old figure, else absent.</summary>
    public Money? PreviousPrice { get; init; }

    /// <summary>A price change's old floor, else absent.</summary>
    public Money? PreviousMinPrice { get; init; }

    /// <summary>The cost, else absent.</summary>
    public Money? Cost { get; init; }

    /// <summary>What the carrying unit meant in goods when the event happened.</summary>
    public UnitFactsCopy? Facts { get; init; }

    /// <summary>The user's note, else empty.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>A move's source — what it came out of.</summary>
    public Guid? FromProductUid { get; init; }

    /// <summary>That source's name at the moment the move was written, for the same reason
    /// <see cref="LocationName"/> exists.</summary>
    public string FromProductName { get; init; } = string.Empty;

    /// <summary>A move's target — what it became.</summary>
    public Guid? ToProductUid { get; init; }

    /// <summary>That target's name at the same moment.</summary>
    public string ToProductName { get; init; } = string.Empty;
}
