/*
 * Names what sending an edition notice came to, from sent to busy.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum EditionNoticeResult
{
    Sent = 1,
    NotDue = 2,
    NotRegistered = 3,
    Failed = 4,
    Busy = 5,
}
