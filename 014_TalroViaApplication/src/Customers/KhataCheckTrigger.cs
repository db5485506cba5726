/*
 * What started a khata check; same members and numbers as BooksCheckTrigger.
 */
namespace TalroVia.Application.Customers;

public enum KhataCheckTrigger
{
    AfterRestore = 1,
    AfterSyncCatchUp = 2,
    Scheduled = 3,
    OnDemand = 4,
}
