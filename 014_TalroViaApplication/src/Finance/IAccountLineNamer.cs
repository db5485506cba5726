/*
 * Resolves display names for account line references asynchronously, for a given user actor.
 */
using TalroVia.Application.Security;

namespace TalroVia.Application.Finance;

public interface IAccountLineNamer
{
    Task<IReadOnlyList<AccountLineName>> NameAsync(
        UserActor actor,
        IReadOnlyList<AccountLineRef> lines,
        CancellationToken cancellationToken);
}
