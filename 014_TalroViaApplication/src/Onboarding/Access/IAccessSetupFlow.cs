/*
 * Drives access setup by events; FinishAdministrator takes the password and PIN as Memory<char>,
 * with PasswordMinimumLength exposed alongside.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessSetupFlow
{
    AccessSetupState Current { get; }

    int PasswordMinimumLength { get; }

    AccessStep Apply(AccessFlowEvent accessEvent);

    AccessStep ChooseSetUpThisComputer();

    AccessAdministratorOutcome FinishAdministrator(string username, Memory<char> password, Memory<char> pin, bool pinAsDefault, string? computerName = null);
}
