/*
 * Names whether an issued licence was accepted, refused, or meant for another business.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum IssuedLicenceVerdict
{
    Accepted = 1,
    Refused = 2,
    ForAnotherBusiness = 3,
}
