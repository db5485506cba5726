/*
 * Lists money accounts, with archived ones optional, reads one account's movements over an
 * optional date range, and returns one Money total.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>Lists the shop's money accounts and their movements.</summary>
public interface IMoneyAccounts
{
    Task<IReadOnlyList<MoneyAccountRow>> ListAsync(bool includeArchived, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AccountMovement>> MovementsAsync(Guid accountUid, DateRange? range, CancellationToken cancellationToken = default);

    Task<Money> TotalAsync(CancellationToken cancellationToken = default);
}
