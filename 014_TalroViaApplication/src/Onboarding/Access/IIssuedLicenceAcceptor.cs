/*
 * Accepts an issued licence for a business and reports which business it holds.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IIssuedLicenceAcceptor
{
    IssuedLicenceVerdict Accept(IssuedLicenceToken token, Guid businessId);

    void RecordManagedWithoutLicence();

    Guid? HeldBusinessId();
}
