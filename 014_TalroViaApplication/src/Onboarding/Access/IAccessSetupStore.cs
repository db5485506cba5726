/*
 * Reads the stored access setup, saves it with a UTC time, and marks it complete.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessSetupStore
{
    StoredAccessSetup Read();

    void Save(AccessSetupState state, DateTimeOffset atUtc);

    void Complete(DateTimeOffset atUtc);
}
