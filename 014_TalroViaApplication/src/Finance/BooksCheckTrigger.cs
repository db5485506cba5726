/*
 * What started a books check; same members and numbers as KhataCheckTrigger.
 */
namespace TalroVia.Application.Finance;

public enum BooksCheckTrigger
{
    AfterRestore = 1,
    AfterSyncCatchUp = 2,
    Scheduled = 3,
    OnDemand = 4,
}
