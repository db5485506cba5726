using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>One opening-to-closing session at a physical register (the reference calls it a
/// terminal). Cash sales are attributed to the session by the sale's own date and register,
/// not by a link from session to invoice: a sale left to finish overnight still belongs to the
/// day it began, so a link would split it across two sessions or leave it to whichever one
/// happened to be open when its last line committed.</summary>
public sealed record RegisterSession
{
    /// <summary>Stable identifier.</summary>
    public required Guid Uid { get; init; }

    /// <summary>Owning branch.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The physical register.</summary>
    public required Guid RegisterUid { get; init; }

    /// <summary>Who opened it.</summary>
    public required Guid OpenedByUid { get; init; }

    /// <summary>When it opened.</summary>
    public required DateTimeOffset OpenedAtUtc { get; init; }

    /// <summary>What was put into the drawer.</summary>
    public required Money OpeningFloat { get; init; }

    /// <summary>The last closed session's counted close, the figure opening difference
    /// compares against; the invoice store keeps no cash movements, so this is not derived.
    /// Zero when this is the first session at the register.</summary>
    public required Money PreviousClose { get; init; }

    /// <summary>The opening float minus the previous close: what the shift started with that
    /// the last shift did not leave behind. It is diagnostic and never used to change, net, or
    /// correct any sale.</summary>
    public Money OpeningVariance => OpeningFloat - PreviousClose;

    /// <summary>Why the opening float differs from the previous close.</summary>
    public string OpeningReason { get; init; } = string.Empty;

    /// <summary>A free note kept with the opening float and its reason.</summary>
    public string OpeningNote { get; init; } = string.Empty;

    /// <summary>Who closed it; null while it is open.</summary>
    public Guid? ClosedByUid { get; init; }

    /// <summary>When the counted close was confirmed. Once set it is never updated.</summary>
    public DateTimeOffset? ClosedAtUtc { get; init; }

    /// <summary>What the cashier counted.</summary>
    public Money? Counted { get; init; }

    /// <summary>Opening float, plus cash takings, less change and cash refunds, plus
    /// movements.</summary>
    public Money? Expected { get; init; }

    /// <summary>Counted minus expected: negative for short, positive for over.</summary>
    public Money? Variance { get; init; }

    /// <summary>Why the counted close differs from what was expected.</summary>
    public string ClosingReason { get; init; } = string.Empty;

    /// <summary>A free note kept with the counted close and its reason.</summary>
    public string ClosingNote { get; init; } = string.Empty;

    /// <summary>How many times a closed session has been brought back to be counted again.
    /// Zero for a session that was never reopened. The close fields above always keep the
    /// most recent close.</summary>
    public int ReopenCount { get; init; }

    /// <summary>Who approved a close whose variance exceeds the configured limit; someone
    /// other than the closer. Null otherwise.</summary>
    public Guid? CloseApprovedByUid { get; init; }

    /// <summary>When <see cref="CloseApprovedByUid"/> was recorded.</summary>
    public DateTimeOffset? CloseApprovedAtUtc { get; init; }

    /// <summary>Whether the session has not yet been confirmed closed.</summary>
    public bool IsOpen => ClosedAtUtc is null;
}
