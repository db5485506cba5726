/*
 * Immutable reply to business onboarding: identifiers, ordinal, standing, optional licence and
 * support contact.
 */
using System.Text.Json.Serialization;
namespace TelmeZo.Contracts
{
 public sealed record OnboardingBusinessResponse(int SchemaVersion,string BusinessId,string DeviceId,int Ordinal,string OnboardedAt,LicenceStanding Standing,IssuedLicence? Licence,SupportContact Support);
}
