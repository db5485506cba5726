/*
 * Keeps register sessions: the open or latest one for a register, recent ones up to a limit,
 * filtered matches, and opening and closing a session.
 */
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

public interface IRegisterSessionStore
{
    RegisterSession OpenFor(Guid registerUid);

    RegisterSession LatestFor(Guid registerUid);

    RegisterSession Find(Guid uid);

    IReadOnlyList<RegisterSession> RecentFor(Guid registerUid, int limit);

    IReadOnlyList<RegisterSession> Matching(RegisterSessionFilter filter);

    void Open(RegisterSession session);

    void Close(RegisterSession session);
}
