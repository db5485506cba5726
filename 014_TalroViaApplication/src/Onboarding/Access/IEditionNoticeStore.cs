/*
 * Reads the last edition notice record and records an edition with its UTC time.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

public interface IEditionNoticeStore
{
    EditionNoticeRecord Read();

    void Record(ProductEdition edition, DateTimeOffset atUtc);
}
