/*
 * The states a job is recorded in through IPrintJobStore.Record, numbered one to five. Zero names
 * none.
 */
namespace TalroVia.Application.Printing;

public enum PrintJobState
{
    Queued = 1,
    Printing = 2,
    Printed = 3,
    Failed = 4,
    Abandoned = 5,
}
