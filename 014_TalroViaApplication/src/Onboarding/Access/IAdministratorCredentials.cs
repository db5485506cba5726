/*
 * Prepares the administrator's password and PIN, and exposes the minimum password length.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAdministratorCredentials
{
    int PasswordMinimumLength { get; }

    AccessCredentialOutcome Prepare(Memory<char> password, Memory<char> pin);
}
