using System;
using System.Collections.Generic;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The id→name resolvers the return-history drill-down needs: a customer search (for the
/// customer filter dropdown) and the loaded staff / location / register picker lists (for
/// labelling a return's actor, location, and original register on the kept receipt re-render).
/// The host page builds this over its cached records.
/// </summary>
/// <remarks>
/// <see cref="Names"/> is a lazy lookup, not a snapshot: the host page loads its pickers
/// asynchronously (cashiers, registers, locations), so an eager <see cref="ReturnHistoryNames"/>
/// built once at initialization would capture empty pickers. Resolving the names at each event
/// (when a return is activated / its receipt opens) picks up the pickers as they load.
/// </remarks>
/// <param name="Customers">Resolves a customer search text to the matching picker options for the customer-filter dropdown.</param>
/// <param name="Names">Lazily resolves the current staff/location/register id→name resolvers.</param>
public sealed record ReturnHistoryLookups(
    Func<string, IReadOnlyList<PickerOption>> Customers,
    Func<ReturnHistoryNames> Names);

/// <summary>
/// Resolves the original sale's cashier / location / register / branch ids to names, for the
/// kept receipt re-render from a return row.
/// </summary>
/// <param name="Staff">Cashier picker options (id → name), for the receipt's cashier line.</param>
/// <param name="LocationName">Resolves a location id to its name (the receipt's location line).</param>
/// <param name="RegisterName">Resolves a register id to its name (the receipt's original-register line).</param>
/// <param name="BranchName">
/// Resolves a branch id to its per-branch receipt-header name. Defaults to <see langword="null"/>
/// when no branch lookup is available.
/// </param>
public sealed record ReturnHistoryNames(
    IReadOnlyList<PickerOption> Staff,
    Func<Guid, string> LocationName,
    Func<Guid, string> RegisterName,
    Func<Guid, string>? BranchName = null)
{
    /// <summary>An empty resolver: every lookup yields <see cref="string.Empty"/> (no-lookup case).</summary>
    public static ReturnHistoryNames None { get; } = new(
        Array.Empty<PickerOption>(), _ => string.Empty, _ => string.Empty, _ => string.Empty);
}
