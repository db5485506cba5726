using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>One filtered page of cash movements, oldest-first, with the filtered total.</summary>
public readonly record struct CashMovementPage(IReadOnlyList<CashMovement> Rows, int Total)
{
    public static CashMovementPage Empty { get; } = new([], 0);

    /// <summary>Whether the total is more than the page carries — the honest "+N more" signal.</summary>
    public bool IsTruncated => Total > Rows.Count;

    internal static CashMovementPage Read(ICashMovementStore movements, CashMovementFilter filter)
    {
        ArgumentNullException.ThrowIfNull(movements);
        var rows = movements.Matching(filter);
        // The limit is clamped to 1..5000 only for this comparison; a full page may mean more rows
        // exist, so only then is the store asked for a separate count.
        return rows.Count >= Math.Clamp(filter.Limit, 1, 5000)
            ? new CashMovementPage(rows, movements.CountMatching(filter))
            : new CashMovementPage(rows, rows.Count);
    }
}
