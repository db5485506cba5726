/*
 * The six outcomes an expense void can report, numbered one to six.
 */
namespace TalroVia.Domain.Finance;

public enum ExpenseVoidVerdict
{
    Voided = 1,
    ReasonRequired = 2,
    NotFound = 3,
    AlreadyVoided = 4,
    UnknownAccount = 5,
    NotCoordinator = 6,
}
