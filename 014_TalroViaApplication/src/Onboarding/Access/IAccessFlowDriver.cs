/*
 * Holds the current setup state; Reopen resumes it, and Apply advances it by one event.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessFlowDriver
{
    AccessSetupState Current { get; }

    AccessResume Reopen();

    AccessStep Apply(AccessFlowEvent accessEvent);
}
