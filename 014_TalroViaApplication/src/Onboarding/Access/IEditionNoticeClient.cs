/*
 * Declares sending an edition notice to the server, returning the wrapped call result.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IEditionNoticeClient
{
    Task<AccessCallResult<EditionNoticeAccepted>> SendEditionNoticeAsync(EditionNoticeRequest request, CancellationToken cancellationToken = default);
}
